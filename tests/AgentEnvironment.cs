using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// A private registry (HKLM under MONO_REGISTRY_PATH, HKCU under HOME) and APPDATA for the agent's
/// code, in this process and in the processes it starts.
/// </summary>
static class AgentEnvironment
{
    /// <summary>
    /// A new directory for each run, so runs never share registry or files. Tests all use this
    /// shared environment, which is why parallel runs are disabled.
    /// </summary>
    public static readonly string Root = Path.Combine(Path.GetTempPath(), "dorrolia-tests-" + Guid.NewGuid().ToString("N"));

    /// <summary>
    /// Runs on first use of the class, before any test code reads the registry or APPDATA.
    /// </summary>
    static AgentEnvironment()
    {
        Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", Directory.CreateDirectory(Path.Combine(Root, "reg")).FullName);
        Environment.SetEnvironmentVariable("HOME", Directory.CreateDirectory(Path.Combine(Root, "home")).FullName);
        Environment.SetEnvironmentVariable("APPDATA", Directory.CreateDirectory(Path.Combine(Root, "appdata")).FullName);
    }

    /// <summary>
    /// Empty on purpose. Calling it is the way to make the static constructor run first.
    /// </summary>
    public static void Init()
    {
    }

    public static Process Start(string fileName, string arguments)
    {
        // Without the shell the child inherits this process's environment as it stands at the
        // call. Relative outputs such as key.pem land in Root.
        ProcessStartInfo info = new ProcessStartInfo(fileName, arguments) { UseShellExecute = false, WorkingDirectory = Root };
        return Process.Start(info);
    }

    public static void Run(string fileName, string arguments)
    {
        using (Process process = Start(fileName, arguments))
        {
            process.WaitForExit();
            // A nonzero exit throws with the command line, so a failed setup step stops the
            // fixture.
            if (process.ExitCode != 0) throw new InvalidOperationException(fileName + " " + arguments);
        }
    }

    public static void WaitForListener(int port)
    {
        // 300 tries 100 ms apart, so roughly 30 s plus connect time before giving up.
        for (int tries = 0; tries < 300; tries++)
        {
            try
            {
                using (new TcpClient("127.0.0.1", port))
                {
                    return;
                }
            }
            catch (SocketException)
            {
                Thread.Sleep(100);
            }
        }
        throw new TimeoutException("nothing listens on " + port);
    }
}

/// <summary>
/// The filter-service stand-in on a free port, with the data file beside it and a certificate
/// for the service hosts: the agent's processes trust it through their HOME's Mono store, this
/// process (whose store was fixed at its start) through the validation callback.
/// </summary>
public class FilterServiceFixture : IDisposable
{
    /// <summary>
    /// Only a starting point: the constructor moves it to a free port.
    /// </summary>
    public readonly int Port = 9900;
    private readonly Process m_process;
    private static readonly string Certificate = MakeCertificate();

    static string MakeCertificate()
    {
        // The subject names cover every service host name the agent may contact. The key is left
        // unencrypted (-nodes).
        AgentEnvironment.Run("openssl", "req -x509 -newkey rsa:2048 -nodes -keyout key.pem -out cert.pem -days 2 -subj /CN=FilterService -addext subjectAltName=" +
                                        "DNS:api.filterservice.example,DNS:catdb.filterservice.example,DNS:catdb.example,DNS:api.dorrolia.example,DNS:catdb.dorrolia.example");
        // The empty export password matches the "" passed to X509Certificate2 below.
        AgentEnvironment.Run("openssl", "pkcs12 -export -legacy -out service.pfx -inkey key.pem -in cert.pem -passout pass:");
        // Adds the certificate to the Mono store under the private HOME, which the agent's
        // processes read at their start.
        AgentEnvironment.Run("cert-sync", "--user cert.pem");
        string pfx = Path.Combine(AgentEnvironment.Root, "service.pfx");
        string hash = new X509Certificate2(pfx, "").GetCertHashString();
        // Process-wide: from here on, this process accepts only the generated certificate,
        // compared by hash.
        ServicePointManager.ServerCertificateValidationCallback = (sender, certificate, chain, errors) => certificate.GetCertHashString() == hash;
        return pfx;
    }

    public FilterServiceFixture()
    {
        // Sets up the private environment before the service process inherits it.
        AgentEnvironment.Init();
        DorroliaUtils.LocalInfo.GetPortNumber(ref Port);
        string dir = AppDomain.CurrentDomain.BaseDirectory;
        // Arguments: port, data file, record file that the end-to-end test reads, certificate.
        m_process = AgentEnvironment.Start("mono", String.Format("\"{0}\" {1} \"{2}\" \"{3}\" \"{4}\"", Path.Combine(dir, "FilterService.exe"), Port,
                                                                 Path.Combine(dir, "data.json"), Path.Combine(AgentEnvironment.Root, "record.jsonl"), Certificate));
        AgentEnvironment.WaitForListener(Port);
    }

    public void Dispose()
    {
        m_process.Kill();
    }
}
