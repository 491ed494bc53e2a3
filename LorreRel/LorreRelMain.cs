#pragma warning disable CA1416
using log4net.Config;
using System;
using System.IO;
using System.Diagnostics;
using System.Net;
using System.Net.NetworkInformation;
using System.Linq;
using System.Collections.Generic;
using Titanium.Web.Proxy;
using Titanium.Web.Proxy.EventArguments;
using Titanium.Web.Proxy.Models;
using Titanium.Web.Proxy.StreamExtended.Network;
using Titanium.Web.Proxy.Http;
using System.Windows.Forms;
using System.Management;
using System.Threading;
using System.Threading.Tasks;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text.RegularExpressions;
using Microsoft.Win32;

namespace LorreRel
{
    static class LorreRelMain
    {
        private static readonly log4net.ILog log = log4net.LogManager.GetLogger(typeof(LorreRelMain));

	private static String BaseURL = "http://api.dorrolia.example/";
	
        private static System.Timers.Timer contentTimer = null;
        private static System.Timers.Timer proxyTimer = null;
        private static System.Timers.Timer heartbeatTimer = null;
        private static System.Timers.Timer pingTimer = null;

        private static Mutex portMutex = new Mutex(false, @"Global\PortScannerLock");

        private static string DefaultPacScript =
@"
function FindProxyForURL(url, host)
{
  [[PROXYEXCEPTIONS]]

  [[NETWORKEXCEPTIONS]]

  if (url.substring(0, 6) == ""https:"") {
    return ""PROXY 127.0.0.1:[[HTTPSPORT]]"";
  }
  
  if (url.substring(0, 5) == ""http:"") {
    return ""PROXY 127.0.0.1:[[HTTPPORT]]"";
  }

  // for all other protocols, skip proxy
  return ""DIRECT"";
}";

        // Test that the lorrerel is not already running

        private static Mutex m_Mutex;

	
        public static Dictionary<string, string> Data = new Dictionary<string, string>();

        private static ExplicitProxyEndPoint explicitHTTPEndPoint;
        private static ExplicitProxyEndPoint explicitHTTPSEndPoint;

        public static ProxyServer proxyServer;
        public static TcpForwarder tcpForwarder;
        private static SimpleWebServer webServer;

	public static String AgentVersion = "";

	private static bool APMEnabled = false;


        public static void main()
        {
            bool writeTokens = false;

	    // log4net
	    XmlConfigurator.Configure(new System.IO.FileInfo(AppDomain.CurrentDomain.BaseDirectory + "log4net.cfg.xml"));
            CallSkyHookHeartBeat();

	    checkForInstance();

            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);

	    int threadMax;
	    int portMax;
	    ThreadPool.GetMaxThreads(out threadMax, out portMax);
	
	    string domain = IPGlobalProperties.GetIPGlobalProperties().DomainName;

	    AgentVersion = String.Format("[{0}] [{1}]", System.Reflection.Assembly.GetExecutingAssembly().GetName().Version, BuildInfo.GetBuildDateTime(System.Reflection.Assembly.GetExecutingAssembly()).ToString("yyyy-MM-dd H:mm:ss"));
            log.InfoFormat("Dorrolia for Windows - build {0}", AgentVersion);
	    log.InfoFormat("domain [{0}] [{1}] runtime: {2}, os: {3} ({4}) HKLM-start threads-max: {5} ports-max: {6}", domain, Environment.MachineName, System.Reflection.Assembly.GetExecutingAssembly().ImageRuntimeVersion, Environment.OSVersion.VersionString, Environment.Is64BitOperatingSystem ? "64-bit" : "32-bit", threadMax, portMax);
            log.InfoFormat("tokens: [{0}] [{1}] [{2}]", DorroliaUtils.LocalInfo.DorroliaAccountToken(), DorroliaUtils.LocalInfo.UserIdentifier(), AutoStarter.IsAutoStartEnabled);
	    DorroliaUtils.ProcessProtection.ProtectCurrentProcess();

            APMEnabled = APMtracking.TrackAPM();
            APMEnabled = false;
	    AgentMain.ADComputerDomain = domain;

	    if (domain.Length > 0) {
	      AgentMain.JoinedToDomain = true;
	    } else {
	      AgentMain.JoinedToDomain = false;
	    }
	    
	    log.InfoFormat("Set Auto-Start");
            AutoStarter.SetAutoStart();

            // Attempt to get token from registry
            if (string.IsNullOrEmpty(DorroliaUtils.LocalInfo.DorroliaAccountToken()) || string.IsNullOrEmpty(DorroliaUtils.LocalInfo.UserIdentifier()))
            {
                writeTokens = true;
            }

            if (writeTokens)
            {
                String accttoken;

                accttoken = "";
                DialogResult result = DorroliaUtils.InputBox.Show("Dorrolia Account", "Enter the Account Identifier as shown in the Dorrolia Admin console", false, ref accttoken);
                if (result == DialogResult.Cancel)
                {
                    MessageBox.Show("Dorrolia needs the Account Identifier to work. Please re-run this application to enter the Account identifier.");
                    Environment.Exit(0);
                }

                DorroliaUtils.LocalInfo.RegWriteMachine("accttoken", accttoken);

                // reset flag back to read grabbed in next call
                writeTokens = false;
            }

	    CallSkyHookOnStart();
	    CallSkyHookHeartBeat();

	    log.Info("waiting to acquire port mutex...");
	    SetMutexSecurity();
	    portMutex.WaitOne();
	    log.Info("... mutex acquired");

	    int portnumber = 8080;
	    Boolean gotPort = DorroliaUtils.LocalInfo.GetPortNumber(ref portnumber);

	    if (!gotPort) {
              WindowCollector.RequestStop();
	      AutoStarter.SetAutoStart();
	     log.Info("Failed to obtain a valid port.");
	      portMutex.ReleaseMutex();
	      Environment.Exit(0);
	    }

	    int sslportnumber = portnumber + 1;

	    log.DebugFormat("acquired ports {0}/{1}", portnumber, sslportnumber);

            proxyServer = new ProxyServer(false, false, false);

	    // Include certificate path
            
	    DirectoryInfo info = Directory.CreateDirectory(Path.Combine(Environment.GetEnvironmentVariable("APPDATA"), @"Dorrolia\Agent"));
            String pfxfile = Path.Combine(info.FullName, @"rootcert.pfx");
	    
	    proxyServer.CertificateManager.PfxFilePath = pfxfile;

            explicitHTTPEndPoint = new ExplicitProxyEndPoint(IPAddress.Loopback, portnumber, false);
            explicitHTTPSEndPoint = new ExplicitProxyEndPoint(IPAddress.Loopback, sslportnumber, false);

	    proxyServer.AddEndPoint(explicitHTTPEndPoint);
	    proxyServer.AddEndPoint(explicitHTTPSEndPoint);

	    explicitHTTPSEndPoint.BeforeTunnelConnectRequest += ExplicitHTTPSEndPoint_BeforeTunnelConnectRequest;
	    explicitHTTPSEndPoint.BeforeTunnelConnectResponse += ExplicitHTTPSEndPoint_BeforeTunnelConnectResponse;

	    proxyServer.BeforeRequest += ProxyServer_BeforeRequest;
	    proxyServer.AfterResponse += ProxyServer_AfterResponse;

	    log.DebugFormat("supported SSL formats {0}", proxyServer.SupportedSslProtocols);
	    
	    proxyServer.ClientCertificateSelectionCallback += ProxyServer_ClientCertificateSelectionCallback;
	    proxyServer.ServerCertificateValidationCallback += ProxyServer_ServerCertificateValidationCallback;

	    proxyServer.OnServerConnectionCreate += ProxyServer_OnServerConnectionCreate;

	    PolicyExec.Init();

	    log.DebugFormat("starting tcpforwarder {0}", sslportnumber);

	    proxyServer.Start();

	    // Windows Collection - Start Timer Thread

	    Thread collectorThread = new Thread(new ThreadStart(WindowCollector.CollectTimer));
	    collectorThread.Start();

            LogCollector.InitBandwidth();
	    LogCollector.InitRemoteIP();

	    try {
		SetLoopBackExemptions();
	    } catch (Exception e) {
		log.ErrorFormat("Error on SetLoopBackExemptions [{0}]", e);
	    }
	    
	    bool forceProxy = true;
	    object val = DorroliaUtils.LocalInfo.RegReadMachine("forceproxy");
	    if (val != null) {
	      forceProxy = ((int)val) > 0;
	    }

	    bool servePac = false;
	    object val2 = DorroliaUtils.LocalInfo.RegReadMachine("servepac");
	    if (val2 != null) {
	      servePac = ((int)val2) > 0;
	    }

	    if (servePac) {
	      forceProxy = false;

	      int pacServerPort = 8999;
	      object valPort = DorroliaUtils.LocalInfo.RegReadMachine("pacserverport");
	      
  	      if (valPort != null) {
	        pacServerPort = (int)valPort;
	      }

	      Data["httpport"] = portnumber.ToString();
	      Data["httpsport"] = sslportnumber.ToString();
	      webServer = new SimpleWebServer(ServePacFile, new[] { @"http://localhost:" + @pacServerPort + "/" });
	      webServer.Run();
	    }
	    
	    if (forceProxy) {
	      // Override local proxy
	      DorroliaUtils.LocalInfo.LocalProxyOverride(false, portnumber, "");

	      string proxyexceptions = (string)DorroliaUtils.LocalInfo.RegReadMachine("proxy-exceptions");
	      String bypassList = "";
          
	      bypassList = proxyexceptions + bypassList;
	      log.InfoFormat("proxy exception list [{0}]", bypassList);
	    
              DorroliaUtils.LocalInfo.LocalProxyOverride(true, portnumber, bypassList);
              proxyServer.SetAsSystemHttpProxy(explicitHTTPEndPoint);
              proxyServer.SetAsSystemHttpsProxy(explicitHTTPSEndPoint);
	    } else {
	      log.Info("NOT setting local proxy");
	    }

	    portMutex.ReleaseMutex();
	    log.Info("port mutex released.");

	    // Setup Timers
            contentTimer = new System.Timers.Timer();
            contentTimer.Interval = 60 * 1000;
            contentTimer.Elapsed += new System.Timers.ElapsedEventHandler(APMTimer);
            contentTimer.Enabled = true;

	    heartbeatTimer = new System.Timers.Timer();
	    int oneHour = 60 * 60 * 1000;
            heartbeatTimer.Interval = 3 * oneHour; 
	    heartbeatTimer.Elapsed += new System.Timers.ElapsedEventHandler(HeartbeatTimer_Elapsed);
            heartbeatTimer.Enabled = true;
	    log.Info("heartbeat timer started");

	    // Setup Proxy Timer
	    proxyTimer = new System.Timers.Timer();
	    proxyTimer.Elapsed += new System.Timers.ElapsedEventHandler(ProxyTimer_Elapsed);

	    if (forceProxy) {
	      int proxyset = 120000;
	      object val3 = DorroliaUtils.LocalInfo.RegReadMachine("proxyset");
	      
  	      if (val3 != null) {
	        proxyset = (int)val3;
	      } else {
                proxyset = 0;
	      }

	      if (proxyset > 0) {
	        proxyTimer.Interval = proxyset * 1000; // convert from seconds to milliseconds
	        proxyTimer.Enabled = true;
	        proxyTimer.Start();
	        log.InfoFormat("proxy-set enabled. interval: {0} seconds", proxyset);
	      } else {
	        proxyTimer.Enabled = false;
		proxyTimer.Stop();
	        log.InfoFormat("proxy-set disabled. interval: {0}", proxyset);
	      }
	    }

	    log.Info("listening for network changed events");
	    NetworkChange.NetworkAddressChanged += new NetworkAddressChangedEventHandler(AddressChangedCallback);
	    NetworkChange.NetworkAvailabilityChanged += new NetworkAvailabilityChangedEventHandler(NetworkAvailabilityChangedCallBack);

	    AgentMain agentmain = new AgentMain(proxyServer);

	    // Wait here until main form is terminated (agent stop)
	    Application.Run();
	    ClearShutdownFlag();

	    // Stop Proxy server

	    log.Info("Shutting down...");

	    if (webServer != null) {
	      webServer.Stop();
	    }

	    if (forceProxy) {
              log.Info("Clearing Proxy settings");
              DorroliaUtils.LocalInfo.LocalProxyOverride(false, portnumber, "");
	      HttpProxy.useProxy(false);
              proxyServer.DisableAllSystemProxies();
	    }

            WindowCollector.RequestStop();
	    proxyServer.Stop();

	    PolicyExec.Done();
	    CallSkyHookOnStop();

	    collectorThread.Join();
            m_Mutex.ReleaseMutex();

	    AutoStarter.SetAutoStart();

	    log.Info("Exiting agent.");
	    
            Environment.Exit(0);
        }

        private static Task ProxyServer_BeforeRequest(object sender, SessionEventArgs e)
        {
            string host = e.HttpClient.Request.RequestUri.Host;

	    if (e.HttpClient.Request.RequestUri.HostNameType == UriHostNameType.IPv4 || e.HttpClient.Request.RequestUri.HostNameType == UriHostNameType.IPv6) {
	     log.InfoFormat("skipping IP {0}", host);
             Interlocked.Increment(ref HttpProxy.m_counter_requests);
	     return Task.CompletedTask;
	    }

	    if (host == "my.dorrolia.example") {
	      if (e.HttpClient.Request.RequestUri.PathAndQuery == "/") {
	        string redir = String.Format("https://my.dorrolia.example/?acc={0}&us={1}", Uri.EscapeDataString(DorroliaUtils.LocalInfo.DorroliaAccountToken()), Uri.EscapeDataString(DorroliaUtils.LocalInfo.UserIdentifier()));
	        log.InfoFormat("PROXY redirect [{0}] from [{1}]", redir, e.HttpClient.Request.RequestUri.PathAndQuery);
	        e.Redirect(redir);
                return Task.CompletedTask;
	      }
	    }

	    try {

	    Stopwatch stopwatch = new Stopwatch();
	    stopwatch.Start();
	    PolicyResult policyresult = new PolicyResult();
	    
            // do stuff with the policy
	    try {
		policyresult = HttpProxy.ProxyPolicy(host);
	    } catch (Exception e1) {
	    	log.ErrorFormat("ProxyServer_ProxyPolicy {0} {1}", host, e1);
	    }
	    
	    log.InfoFormat("HTTP {0} BLOCKED? {1} |{2}ms", host, policyresult.Block, stopwatch.ElapsedMilliseconds);
	    stopwatch.Stop();

            if (policyresult.Block == true)
            {
                e.TerminateSession();
            }

	    } catch (Exception e1) {
	      log.ErrorFormat("ProxyServer_BeforeRequest {0} {1}", host, e1);
	    }

	    Interlocked.Increment(ref HttpProxy.m_counter_requests);
	    return Task.CompletedTask;
        }

        private static Task ExplicitHTTPSEndPoint_BeforeTunnelConnectRequest(object sender, TunnelConnectSessionEventArgs e)
        {
            string host = e.HttpClient.Request.RequestUri.Host;

	    if (e.HttpClient.Request.RequestUri.HostNameType == UriHostNameType.IPv4 || e.HttpClient.Request.RequestUri.HostNameType == UriHostNameType.IPv6) {
	     log.InfoFormat("skipping IP {0}", host);
             Interlocked.Increment(ref HttpProxy.m_counter_requests);
	     return Task.CompletedTask;
	    }

	    try {

	    Stopwatch stopwatch = new Stopwatch();
	    stopwatch.Start();
	    PolicyResult policyresult = HttpProxy.ProxyPolicy(host);
	    stopwatch.Stop();
	    
	    log.InfoFormat("SSL {0} BLOCKED? {1} |{2}ms", host, policyresult.Block, stopwatch.ElapsedMilliseconds);

            if (policyresult.Block == true)
            {
                e.DenyConnect = true;
            }

	    Interlocked.Increment(ref HttpProxy.m_counter_requests);

	    } catch (Exception e1) {
	    	log.ErrorFormat("ExplicitHTTPSEndPoint_BeforeTunnelConnectRequest {0} {1}", host, e1);
	    }

            return Task.CompletedTask;
        }



	private static Task ProxyServer_OnServerConnectionCreate(object sender, System.Net.Sockets.Socket e) {

          if (IPtracking.IsTrackIPs()) {
              string remoteEndPoint = e.RemoteEndPoint.ToString();

              log.InfoFormat("remoteIP log: {0}", remoteEndPoint);
              IPtracking.TrackRemoteIP(remoteEndPoint);
          }
          
	  return Task.CompletedTask;
        }

        private static Task ProxyServer_ServerCertificateValidationCallback(object sender, CertificateValidationEventArgs e)
	{
          log.DebugFormat("server cert validation: {0}", e);
	  return Task.CompletedTask;
        }

        private static Task ProxyServer_ClientCertificateSelectionCallback(object sender, CertificateSelectionEventArgs e)
	{
          log.DebugFormat("client cert selection: {0}", e);
	  return Task.CompletedTask;
        }

        private static Task ExplicitHTTPSEndPoint_BeforeTunnelConnectResponse(object sender, TunnelConnectSessionEventArgs e)
        {

	    e.DataReceived += E_DataReceived;
	    e.DataSent += E_DataSent;

            return Task.CompletedTask;
        }
        

        private static void E_DataSent(object sender, DataEventArgs e) {
	    TunnelConnectSessionEventArgs args = (TunnelConnectSessionEventArgs)sender;
            var host = args.HttpClient.ConnectRequest.RequestUri.DnsSafeHost;
             HttpProxy.UpdateBytes(host, Convert.ToUInt64(e.Count));
	     if (APMEnabled) APMtracking.TrackDataSent(host, args, e);
        }

        private static void E_DataReceived(object sender, DataEventArgs e) {
	    TunnelConnectSessionEventArgs args = (TunnelConnectSessionEventArgs)sender;
            var host = args.HttpClient.ConnectRequest.RequestUri.DnsSafeHost;
            HttpProxy.UpdateBytes(host, Convert.ToUInt64(e.Count));
	     if (APMEnabled) APMtracking.TrackDataReceived(host, args, e);
        }

	// check registry and set if needed

	private static void ProxyTimer_Elapsed(object sender, System.Timers.ElapsedEventArgs e) {

	   bool forceProxy = true;
	   object val = DorroliaUtils.LocalInfo.RegReadMachine("forceproxy");
	   if (val != null) {
	     forceProxy = ((int)val) > 0;
	   }

	   object val2 = DorroliaUtils.LocalInfo.RegReadMachine("servepac");
	   if (val2 != null && ((int)val2) > 0) {
	     forceProxy = false;
	   }

	   log.InfoFormat("proxytimer: override: {0} pac: [{1}]", forceProxy, val2);

	   if (forceProxy) {
	      try {
	        log.Info("proxytimer: system proxy setting...");
                proxyServer.SetAsSystemHttpProxy(explicitHTTPEndPoint);
                proxyServer.SetAsSystemHttpsProxy(explicitHTTPSEndPoint);
	        log.Info("proxytimer: system proxy set");
	      } catch(Exception ex) {
	        log.ErrorFormat("proxytimer: system proxy exception: {0}", ex);
	      }
	   }
	}

	public static String ReadPacScript() {
	  String val = "";

	  /* Build Network Exceptions */
	  List<string[]> res = new List<string[]>();
	    string networkexception = (string)DorroliaUtils.LocalInfo.RegReadMachine("pacscript-exclude-ip-subnet");
	    if (!string.IsNullOrEmpty(networkexception)) {
              string[] ipsubnets = networkexception.Split(new String[] { ";" }, StringSplitOptions.RemoveEmptyEntries);
	      
              foreach (string ipmask in ipsubnets) {
                string[] subnetmask = ipmask.Split(new String[] { "," }, StringSplitOptions.RemoveEmptyEntries);
                if (subnetmask.Length != 2) continue;
		string[] val2 = new string[2];
		val2[0] =  Regex.Replace(subnetmask[0], "[^0-9\\.]", "");
		val2[1] =  Regex.Replace(subnetmask[1], "[^0-9\\.]", "");
		res.Add(val2);
	      }
	    }

	    String netexceptions = "";

	    if (res.Count() > 0) {
	        netexceptions = 
@"
  var hostIP = dnsResolve(host);
  if (";
                for (int i = 0; i < res.Count() - 1; i++) {
		  netexceptions = netexceptions + String.Format(@"    isInNet(hostIP, ""{0}"", ""{1}"") ||" + "\n", res[i][0], res[i][1]);
		}

	int lastItem = res.Count() - 1;
	netexceptions = netexceptions + String.Format(@"    isInNet(hostIP, ""{0}"", ""{1}""))", res[lastItem][0], res[lastItem][1]);

	    netexceptions = netexceptions +
@"
  {
    return 'DIRECT';
  }
";
	    }
	    /* End Network Exceptions */
	 
	 /* Starting Proxy Exceptions  - rearrange array into quoted list in array decl */
         String proxyexceptions = "";
	   string res1 = (string)DorroliaUtils.LocalInfo.RegReadMachine("proxy-exceptions");
	    if (!string.IsNullOrEmpty(res1)) {
              string[] exceptions = res1.Split(new String[] { ";" }, StringSplitOptions.RemoveEmptyEntries);
              
	      String strexceptions = "var domain_list = new Array(";
	      foreach (string e in exceptions) {
	        strexceptions = strexceptions + String.Format(@"""{0}""" + ",", e);
      	      }

              strexceptions = strexceptions.TrimEnd(',');
	      strexceptions = strexceptions + ");";

	      proxyexceptions = 
strexceptions + @"
  for( var i = 0; i < domain_list.length; i++ )
  {
    if( shExpMatch(host, domain_list[i]) )
    {
      return 'DIRECT';
    }
  }
";
	  }
	  /* End Proxy Exceptions */

	  /* Begin PAC file retrieval */
	  String pacscript = null;
	  try {

	    object valx = DorroliaUtils.LocalInfo.RegReadMachine("pacscript");
  	    if (valx != null) {
	      pacscript = (string)valx;
	    }

	    if (pacscript == null) {

	      object valscr = DorroliaUtils.LocalInfo.RegReadMachine("pacscript-file");
  	      if (valscr != null) {

	        string scriptFile = (string)valscr;
	        string path = Environment.ExpandEnvironmentVariables(scriptFile);
	        pacscript = File.ReadAllText(path);
	      }
	    }
	  } catch(Exception e) {
            log.ErrorFormat("ERROR reading pac script: {0}", e);
	  }
	    
	  if (pacscript == null) {
	    pacscript = DefaultPacScript;
	  }

	  val = pacscript.Replace("[[HTTPSPORT]]", Data["httpsport"]).Replace("[[HTTPPORT]]", Data["httpport"]);

	  val = val.Replace("[[PROXYEXCEPTIONS]]", proxyexceptions);
	  val = val.Replace("[[NETWORKEXCEPTIONS]]", netexceptions);

	  return val;
	}

	public static String ServePacFile(System.Net.HttpListenerRequest request) {

	  if (request.Url.AbsolutePath == @"/dorrolia.pac") {
	    return ReadPacScript();
	  }

	  return @"<HTML><BODY>Dorrolia for Windows Agent</BODY></HTML>";
	}
	
	private static void AddressChangedCallback(object sender, EventArgs e) {

	log.DebugFormat("NetworkAddressChanged - UpdateDNS");

	NetworkInterface[] nics = NetworkInterface.GetAllNetworkInterfaces();
	foreach (NetworkInterface nic in nics)
	{
  	  log.DebugFormat("NetworkAddressChanged    {0} is {1}", nic.Name, nic.OperationalStatus);
	}
	}

	private static void NetworkAvailabilityChangedCallBack(object sender, NetworkAvailabilityEventArgs e)
	{
 		log.DebugFormat("NetworkAvailabilityChangedEventHandler - UpdateDNS available:{0}", e.IsAvailable);
	}
	
        // Send console messages and event log messages when the agent starts and stops

	private static void CallSkyHookOnStart() {

        	Dictionary<string, string> customDimensions = new Dictionary<string, string>();
        	customDimensions["agent-version"] = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version.ToString();
        	Dorrolia.SkyHook.LogAction("user-agent.desktop.started", customDimensions);

		Dorrolia.SkyHook.LogDeviceInformation(DorroliaUtils.LocalInfo.DorroliaAccountToken(), DorroliaUtils.LocalInfo.UserIdentifier(), DateTime.UtcNow);
	}

	private static void CallSkyHookOnStop() {

        	Dictionary<string, string> customDimensions = new Dictionary<string, string>();
        	customDimensions["agent-version"] = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version.ToString();
        	Dorrolia.SkyHook.LogAction("user-agent.desktop.stopped", customDimensions);
	}


	private static void CallSkyHookHeartBeat() {

        	Dictionary<string, string> customDimensions = new Dictionary<string, string>();
        	customDimensions["platform"] = "windows";
        	customDimensions["agent-version"] = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version.ToString();
            Dorrolia.SkyHook.LogAction("user-agent.desktop.heart-beat", customDimensions);
	}
	
	private static void checkForInstance()
        {
            bool result;

            m_Mutex = new Mutex(true, "Dorrolia.com-lorrerel", out result);

            if (!result)
            {
                Environment.Exit(0);
            }

        }

	private static void OnTimedEvent(Object source, System.Timers.ElapsedEventArgs e)
        {
          ContentSharingAgentDriver.Spawn();
	}

        private static void SetMutexSecurity()
        {
            try
            {
                MutexAccessRule mutexAllRule = new MutexAccessRule(new SecurityIdentifier(WellKnownSidType.WorldSid, null), MutexRights.FullControl, AccessControlType.Allow);

                MutexSecurity securitySettings = new MutexSecurity();

                securitySettings.AddAccessRule(mutexAllRule);

                portMutex.SetAccessControl(securitySettings);
            }
            catch (Exception e)
            {
                log.DebugFormat("Failed to Set Mutex access: {0}", e.Message);
            }
        }

	private static void ClearShutdownFlag() {
            String machineregPath = @"SOFTWARE\dorrolia\user-agent";

            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(machineregPath, true))
            {
                if (key == null) {
                } else {
                        key.DeleteValue("shutdown");
                }
            }
	}


        private static void SetLoopBackExemptions()
        {

	  // Default URL for Loopback Exempt list maintained by Dorrolia
    	  String sourceUrl = "http://catdb.dorrolia.example/loopbackexempt.txt";
	    object sourceval = DorroliaUtils.LocalInfo.RegReadMachine("loopbackexempt");
	    if (sourceval != null) {
      	        sourceUrl = (string)sourceval;
    	    }

	    if (sourceUrl.Length == 0) {
	      log.ErrorFormat("loopexempt source not set");
	    	return;
	    }

	    log.InfoFormat("loopexempt source [{0}]", sourceUrl);


    	    String response = String.Empty;
    	    using (var client = new WebClient())
    	    {
         	response = client.DownloadString(sourceUrl);
    	    }

	    response = response.Trim();
	    if (response.Length == 0) {
		log.ErrorFormat("loopexempt list empty");
	    } else {
	        log.InfoFormat("loopexempt list {0} bytes", response.Length);
	    }
	    
	    	string[] items = response.Split('\r', '\n');

		LoopbackIsolation loopBack = new LoopbackIsolation();
		foreach (LoopbackIsolation.AppContainer aContainer in loopBack.Apps)
		{
		    foreach (string item in items)
		    {
			string item2 = item.Trim();
		    
		        if (item2.Length > 0 && aContainer.appContainerName.IndexOf(item2, 0, System.StringComparison.CurrentCultureIgnoreCase) != -1)
		        {
		    		log.InfoFormat("loopexempt [{0}] matching [{1}]", aContainer.appContainerName, item2);
		            aContainer.LoopUtil = true;
				break;
		        }
		    }
		}
		bool result = loopBack.SaveLoopbackState();
	  log.InfoFormat("Loopback Exempt {0}", result);
	}	

	private static void HeartbeatTimer_Elapsed(object sender, System.Timers.ElapsedEventArgs e) {
		log.Info("hearbeat timer");
		CallSkyHookHeartBeat();
	}
	
	private static Task ProxyServer_AfterResponse(object sender, SessionEventArgs e)
	{
		return Task.CompletedTask;
	}

        private static void APMTimer(Object source, System.Timers.ElapsedEventArgs e)
        {
	  APMtracking.SubmitAPMData(DorroliaUtils.LocalInfo.DorroliaAccountToken(), DorroliaUtils.LocalInfo.UserIdentifier());
        }
    }
}
#pragma warning restore CA1416
