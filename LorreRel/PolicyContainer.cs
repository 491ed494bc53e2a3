using log4net;
using Newtonsoft.Json;
using DorroliaUtils;
using System;
using System.Collections.Generic;
using System.DirectoryServices;
using System.DirectoryServices.AccountManagement;
using System.DirectoryServices.ActiveDirectory;
using System.IO;
using System.Linq;
using System.Management;
using System.Net;
using System.Reflection;
using System.Security.Principal;
using System.Text.RegularExpressions;
using System.Threading;

namespace LorreRel
{

    public class Policy
    {
        public int ID;
        public string Title;
        private string rawaction;
        // 0 - Internet Access
        // 1 - Website Blocking
        // 2 - Monitoring without Blocking
        public HashSet<string> Websites = new HashSet<string>();
        public HashSet<int> Categories = new HashSet<int>();

        /// <summary>
        /// Holds the raw code from the server; ActionEncoded interprets it.
        /// </summary>
        public string Action
        {
            get { return rawaction; }
            set { rawaction = value; }
        }

        public enum TimePolicyOptions
        {
            TIME_POLICY_ALWAYS = 0,
            TIME_POLICY_INCLUSIVE = 1,
            TIME_POLICY_EXCLUSIVE = 2,
        }
        public enum action_items
        {
            ACTION_ALLOW = 0,
            ACTION_BLOCK = 1,
            ACTION_MONITOR = 2,
            ACTION_BLOCK_NO_LOG = 3,
        }
        /// <summary>
        /// A null or unrecognised code maps to ACTION_ALLOW.
        /// </summary>
        public action_items ActionEncoded
        {
            get
            {
                switch (rawaction)
                {
                    case "0":
                        return action_items.ACTION_ALLOW;

                    case "1":
                        return action_items.ACTION_BLOCK;

                    case "2":
                        return action_items.ACTION_MONITOR;

                    case "3":
                        return action_items.ACTION_BLOCK_NO_LOG;
                    
                    default:
                        return action_items.ACTION_ALLOW;
                    
                }
            }
        }
        public TimePolicyOptions TimePolicy = TimePolicyOptions.TIME_POLICY_ALWAYS;
        /// <summary>
        /// These are hours of the day (0-23), compared with DateTime.Now.Hour. The start hour is
        /// inclusive and the end hour is exclusive, and a start greater than the end wraps past
        /// midnight.
        /// </summary>
        public int TimeRangeHourStart;
        public int TimeRangeHourEnd;
        /// <summary>
        /// A nonzero value enables the quota. TimeQuotaQuota is in minutes, while tracked usage is
        /// in seconds.
        /// </summary>
        public int TimeQuotaEnabled = 0;
        public int TimeQuotaQuota = 0;
    }

    public class ContentSharingPolicy
    {
        public int ID;
        public string Title;
        public string Description;
        public HashSet<string> SearchTerms = new HashSet<string>();
        public HashSet<string> ExcludedTerms = new HashSet<string>();
        public int MatchAllTerms;
    }

    public class PolicyGroups
    {
        public string UserName;
        public Dictionary<string, List<string>> Groups = new Dictionary<string, List<string>>();
        public Dictionary<string, List<string>> Deletions = new Dictionary<string, List<string>>();

    }

    // POLICY RESULT
    public class PolicyResult
    {
        public bool Block;
        public bool Log = true;
        public bool Filtered;
        public Policy MatchingPolicy;
        public PolicyResult()
        {
            Set(Policy.action_items.ACTION_ALLOW);
        }

        /// <summary>
        /// Maps an action to its flags. ALLOW logs only; BLOCK blocks and logs; MONITOR logs and
        /// marks the request filtered without blocking; BLOCK_NO_LOG blocks without logging.
        /// </summary>
        public void Set(Policy.action_items action)
        {
            switch (action)
            {
                case Policy.action_items.ACTION_ALLOW:
                    Log = true;
                    Block = false;
                    Filtered = false;
                    break;
                case Policy.action_items.ACTION_BLOCK:
                    Log = true;
                    Block = true;
                    Filtered = true;
                    break;
                case Policy.action_items.ACTION_MONITOR:
                    Log = true;
                    Block = false;
                    Filtered = true;
                    break;
                case Policy.action_items.ACTION_BLOCK_NO_LOG:
                    Log = false;
                    Block = true;
                    Filtered = true;
                    break;

            }
        }

    }

    /// <summary>
    /// Holds the policy list fetched for one account and user, applies it to URLs, and tracks time
    /// quotas per policy title.
    /// </summary>
    public class PolicyContainer
    {
        protected static readonly ILog log = LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);
        protected LookupCache m_lookups = null;
        protected List<Policy> m_policies = null;
        protected List<ContentSharingPolicy> m_contentsharingpolicies = null;
        protected Dictionary<string, int> m_policyquota = null;
        protected Dictionary<DateTime, int> m_policydatetracking = null;
        protected DateTime m_policyLastUpdate = DateTime.MinValue;
        /// <summary>
        /// Refresh interval in minutes. PolicyUpdateDiff stays at 1 until the first successful
        /// fetch and then becomes 10.
        /// </summary>
        public const int DefaultPolicyUpdateDiff = 10;
        public int PolicyUpdateDiff = 1;
        public const string BaseURL = "https://api.filterservice.example/";
        protected string m_UserBlockPage = "";
        protected string m_account = "";
        protected string m_userid = "";

        //"AD" or "WORKGROUP"

        private Dictionary<string, List<string>> m_Groups = new Dictionary<string, List<string>>();
        public PolicyContainer(LookupCache lookups, string accounttoken, string userid)
        {
            m_lookups = lookups;
            m_account = accounttoken;
            m_userid = userid;
            m_policyquota = new Dictionary<string, int>();
            m_policydatetracking = new Dictionary<DateTime, int>();
            m_UserBlockPage = Properties.Resources.default_user_block_page;
        }
        /// <summary>
        /// The timestamp is set even when the fetch failed and only logged, so the next attempt
        /// still waits PolicyUpdateDiff minutes.
        /// </summary>
        public void getLatestPolicies(string apibase = BaseURL)
        {

            getLatestInternetPolicies(apibase);
            m_policyLastUpdate = DateTime.Now;

        }

        public void getLatestContentSharingPolicies()
        {
            string apibase = BaseURL;
            try
            {


                string url = String.Format("{0}?get-contentpolicies={1}&uid={2}", apibase, Uri.EscapeDataString(m_account), Uri.EscapeDataString(m_userid));
                WebRequest req = WebRequest.Create(url);
                req.Timeout = 20000;
                using (WebResponse response = req.GetResponse())
                {
                    using (Stream stream = response.GetResponseStream())
                    {
                        using (StreamReader reader = new StreamReader(stream))
                        {
                            string s = reader.ReadToEnd();
                            log.Debug(s);
                            List<ContentSharingPolicy> policies = JsonConvert.DeserializeObject<List<ContentSharingPolicy>>(s);
                            lock (this) { if (m_contentsharingpolicies == null) { m_contentsharingpolicies = new List<ContentSharingPolicy>(); } m_contentsharingpolicies.Clear(); m_contentsharingpolicies.AddRange(policies); }
                        }

                    }
                }

            }
            catch (Exception ex)
            {
                log.Error(ex);
            }

        }


        //
        //retrieve a List of user groups that contains AD groups if available. AD takes priority if its name is specified
        // else WORKGROUP to be used instead
        //
        private string getUserGroups()
        {
            try
            {
                PolicyGroups groups = new PolicyGroups();
                List<string> agroups = new List<string>();
                List<string> toDelete = new List<string>();

                groups.UserName = m_userid;

                string Domain;
                if (isJoinedToAD())
                {
                    Domain = "AD";
                    agroups = GetADGroupNames();

                }
                else
                {
                    Domain = "WORKGROUP";
                    var workgroup = GetWorkGroup();
                    if (!string.IsNullOrEmpty(workgroup) || !(workgroup.Length == 0))
                    {
                        agroups.Add(workgroup);
                    }
                }

                // Previous and current group names are compared by exact string.
                if (m_Groups.ContainsKey(Domain))
                {
                    List<string> knownGroups = m_Groups[Domain];
                    foreach (var group in knownGroups)
                    {
                        if (!agroups.Contains(group))
                        {
                            toDelete.Add(group);
                        }
                    }
                    m_Groups[Domain] = agroups;
                }
                else
                {
                    m_Groups[Domain] = agroups;
                }

                groups.Groups.Add(Domain, agroups);
                groups.Deletions.Add(Domain, toDelete);
                

                return JsonConvert.SerializeObject(groups);
            }
            catch (Exception ex)
            {
                log.Error(ex);

                return "";

            }
        }


        /// <summary>
        /// Domain.GetComputerDomain throws when the machine is not domain-joined, and that is the
        /// only signal used here.
        /// </summary>
        private static bool isJoinedToAD()
        {
            try
            {
                Domain.GetComputerDomain();
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Reads the WMI Win32_ComputerSystem Workgroup property for this machine. Returns "" on
        /// any failure.
        /// </summary>
        private static string GetWorkGroup()
        {
            try
            {
                using (ManagementObject ComputerSystem = new ManagementObject(@"Win32_ComputerSystem.Name='" + Environment.MachineName + @"'"))
                {
                    object workgroup = ComputerSystem["Workgroup"];

                    return workgroup.ToString();
                }
            }
            catch (Exception ex)
            {

                log.ErrorFormat("GetWorkGroup() : {0}", ex);
                return "";
            }
        }

        //
        //  Retrieve AD groups associated with the user if user is part of a domain
        //
        //
        private List<string> GetADGroupNames()
        {
            List<string> groupNames = new List<string>();
            try
            {
                // get the users identity
                var currentWindowsIdentity = WindowsIdentity.GetCurrent();
                if (currentWindowsIdentity != null)
                {
                    var identityName = currentWindowsIdentity.Name;

                    // get the context for the current domain
                    using (var context = new PrincipalContext(ContextType.Domain))


                    // find the user from the context
                    using (var user = UserPrincipal.FindByIdentity(context, identityName))
                    if (user != null)
                    {
                        // grab the authorisation groups
                        using (var groups = user.GetAuthorizationGroups())


                        foreach (var principal in groups)
                        {
                            groupNames.Add(principal.Name);
                            principal.Dispose();


                        }

                    }
                }
            }
            catch (Exception ex)
            {
                log.ErrorFormat("GetADGroupNames : {0}", ex);
            }
            return groupNames;
        }

        /// <summary>
        /// Posts the user's groups and replaces the whole policy list with the server's ordered
        /// answer. On any failure the previous list stays in effect.
        /// </summary>
        public void getLatestInternetPolicies(string apibase = BaseURL)
        {
            try
            {
                string userGroups = getUserGroups();

                log.InfoFormat("Groups : {0} ", userGroups);
                
                string url = String.Format("{0}/?get-policies-ex={1}&uid={2}&ver={3}", apibase, Uri.EscapeDataString(m_account), Uri.EscapeDataString(m_userid), LorreRelMain.AgentVersion);


                WebRequest req = WebRequest.Create(url);
                req.Timeout = 20000;
                req.Method = "POST";
                req.ContentType = "text/plain;charset=UTF-8";
                if (userGroups != null)
                {
                    using (var streamWriter = new StreamWriter(req.GetRequestStream()))
                    {
                       
                        streamWriter.Write(userGroups);
                        streamWriter.Flush();
                        streamWriter.Close();
                    }
                }
                 
                using (WebResponse response = req.GetResponse())
                {
                    using (Stream stream = response.GetResponseStream())
                    {
                        using (StreamReader reader = new StreamReader(stream))
                        {
                            string s = reader.ReadToEnd();

                            log.Debug(s);
                            List<Policy> policies = JsonConvert.DeserializeObject<List<Policy>>(s);
                            foreach (Policy p in policies)
                            {
                                //remove empty src policies (see database schema)
                               p.Websites.RemoveWhere(site => "".Contains(site));
                            }

                            // The shared site lists and the block page are refreshed inside the
                            // same lock, so they stay paired with the new policy list.
                            lock (this)
                            {
                                if (m_policies == null)
                                {
                                    m_policies = new List<Policy>();
                                    this.PolicyUpdateDiff = 1;
                                }
                                else this.PolicyUpdateDiff = PolicyContainer.DefaultPolicyUpdateDiff;
                                m_policies = policies;
                                SharedWebsites.retrieve(m_account, m_userid);
                                this.getUserBlockPage();
                                m_policyLastUpdate = DateTime.Now;
                            }
                            response.Close();
                        }
                    }
                }

            }
            catch (Exception ex)
            {
                log.Error(ex);
            }

        }

        public void getErrata()
        {

            try
            {
                string url = String.Format("{0}?errata={1}&uid={2}", PolicyContainer.BaseURL, Uri.EscapeDataString(m_account), Uri.EscapeDataString(m_userid));
                WebRequest req = WebRequest.Create(url);
                req.Timeout = 20000;
                using (WebResponse response = req.GetResponse())
                {
                    using (Stream stream = response.GetResponseStream())
                    {
                        using (StreamReader reader = new StreamReader(stream))
                        {
                            string s = reader.ReadToEnd();
                            log.DebugFormat("errata:{0}", s);
                            var updates = JsonConvert.DeserializeObject<Dictionary<string,HashSet<int>>>(s);
                            m_lookups.update(updates);

                        }

                    }
                }

            }
            catch (Exception ex)
            {
                log.Error(ex);
            }

        }


        /// <summary>
        /// On failure the previous page is kept. UserBlockPage falls back to the built-in default
        /// when the stored page is empty.
        /// </summary>
        public void getUserBlockPage()
        {

            try
            {
                string url = String.Format("{0}?user-block-page={1}&uid={2}", PolicyContainer.BaseURL, Uri.EscapeDataString(m_account), Uri.EscapeDataString(m_userid));
                WebRequest req = WebRequest.Create(url);
                req.Timeout = 20000;
                using (WebResponse response = req.GetResponse())
                {
                    using (Stream stream = response.GetResponseStream())
                    {
                        using (StreamReader reader = new StreamReader(stream))
                        {
                            string s = reader.ReadToEnd();
                            log.DebugFormat("getUserBlockPage:{0}", s);
                            m_UserBlockPage = s;

                        }

                    }
                }

            }
            catch (Exception ex)
            {
                log.Error(ex);
            }

        }


        public string UserBlockPage()
        {
            if (string.IsNullOrEmpty(m_UserBlockPage))
            {
                m_UserBlockPage = Properties.Resources.default_user_block_page;
            }
            return m_UserBlockPage;
        }

        /// <summary>
        /// ApplyPolicy can queue this on every request while policies are stale. The lock and the
        /// re-check of the age let only the first queued call fetch; later ones see the fresh
        /// timestamp and return. getLatestPolicies re-enters the same lock.
        /// </summary>
        public void pollForPolicies(object o)
        {
            lock (this)
            {
                TimeSpan diff = DateTime.Now - this.m_policyLastUpdate;
                log.DebugFormat("pollForPolicies: {0}", diff.ToString());
                if (diff.TotalMinutes > this.PolicyUpdateDiff)
                {
                    log.InfoFormat("retrieving policies {0} > {1}", diff.ToString(), this.PolicyUpdateDiff);
                    log.InfoFormat("pollForPolicies build [{0}] [{1}] [{2}] [{3}]",
                        Assembly.GetExecutingAssembly().GetName().Version,
                        BuildInfo.GetBuildDateTime(Assembly.GetExecutingAssembly()).ToString("yyyy-MM-dd H:mm:ss"),
                        LocalInfo.DorroliaAccountToken(),
                        LocalInfo.UserIdentifier());

                    getLatestPolicies();
                    this.m_lookups.Save();
                    m_policyLastUpdate = DateTime.Now;

                }
            }
            return;

        }




        public static string PrepareUrl(string url)
        {
            Match match = Regex.Match(url, @"(.*)\.(.*?)\.(com|net|org|co\.uk|tv|de|it)$", RegexOptions.IgnoreCase);
            if (match.Success)
            {
                return String.Format("{0}.{1}", match.Groups[2].Value, match.Groups[3].Value);
            }
            return url;
        }



        /// <summary>
        /// The first policy in server order that matches decides the action. Within a policy, a
        /// website-list match is checked before categories. With no match, or with no policies
        /// loaded, the result is ALLOW with logging.
        /// </summary>
        public PolicyResult ApplyPolicy(string rawurl, bool skipShared = false)
        {
            PolicyResult result = new PolicyResult();

            // While no policy list has been loaded, polling is retried every minute.
            if (this.m_policies == null)
                this.PolicyUpdateDiff = 1;

            TimeSpan diff = DateTime.Now - this.m_policyLastUpdate;
            if (diff.TotalMinutes > this.PolicyUpdateDiff)
            {

                log.DebugFormat("ApplyPolicy: pollForPolicies: {0}", diff.ToString());
                ThreadPool.QueueUserWorkItem(new WaitCallback(LorreRel.PolicyExec.m_policyContainer.pollForPolicies));
            }

            if (string.IsNullOrEmpty(rawurl))
                return result;

            if (this.m_policies == null)
            {
                log.WarnFormat("ApplyPolicy: m_policies == null. Next policy update {0}", diff.TotalSeconds);
                return result;
            }
            if (this.m_lookups == null) return result;
            string url = PrepareUrl(rawurl);


            Policy matchingPolicy = null;
            // iterate thru the list of policy in order of priority determined by the cloud server
            // when lookup resolution for current policy is unresolved, we move on to the next policy queue until
            // something matches. when a policy automagically match a known site we break the for loop
            int hour = DateTime.Now.Hour;
            foreach (Policy p in this.m_policies)
            {
                //
                // skip policy if it's time constrain is applicable but doesn't match current time
                //
                bool skipPolicy = false;
                switch (p.TimePolicy) {
                    case Policy.TimePolicyOptions.TIME_POLICY_ALWAYS:
                        skipPolicy = false;
                        break;
                    case Policy.TimePolicyOptions.TIME_POLICY_INCLUSIVE:
                        // Inclusive means the policy is active only inside the window. For 9-17 it
                        // applies at hours 9 to 16. For 22-6 it applies at 22, 23 and 0 to 5.
                        if ((p.TimeRangeHourStart <= p.TimeRangeHourEnd) ? ((hour < p.TimeRangeHourStart) || (hour >= p.TimeRangeHourEnd)) : ((hour < p.TimeRangeHourStart) && (hour >= p.TimeRangeHourEnd)))
                            skipPolicy = true;
                        break;
                    case Policy.TimePolicyOptions.TIME_POLICY_EXCLUSIVE:
                        // Exclusive is the reverse: for 9-17 the policy is skipped at hours 9 to
                        // 16.
                        if ((p.TimeRangeHourStart <= p.TimeRangeHourEnd) ? ((hour >= p.TimeRangeHourStart) && (hour < p.TimeRangeHourEnd)) : ((hour >= p.TimeRangeHourStart) || (hour < p.TimeRangeHourEnd)))
                            skipPolicy = true;
                        break;
                }

                if (skipPolicy)
                {
                    log.DebugFormat("out of time {0} {1} - {2} - {3}",p.TimePolicy,p.TimeRangeHourStart,hour,p.TimeRangeHourEnd);
                    continue;
                }
                if (p.Websites != null)
                {
                    foreach (string site in p.Websites)
                    {
                        if (site.Contains('*'))
                        {
                            DotNet.Globbing.Glob glob = DotNet.Globbing.Glob.Parse(site);
                            if (glob.IsMatch(rawurl))
                            {
                                log.DebugFormat("list match wildcard {0} == {1}",site , rawurl);
                                matchingPolicy = p;
                                break;
                            }
                        }
                        else
                        {
                            if (rawurl.StartsWith(site) || rawurl.Contains("."+site))
                            {
                                log.DebugFormat("list match string {0} == {1}", site, rawurl);
                                matchingPolicy = p;
                                break;
                            }
                        }
                    }

                }
                if (matchingPolicy != null)
                {
                    log.DebugFormat("list match, skipping category match.");                  
                    break;
                }

                if (p.Categories != null && p.Categories.Count > 0)
                {
                    // With async lookups, an uncached host has no categories on its first visit,
                    // so only later requests can match by category.
                    HashSet<int> cat = m_lookups.Lookup(url, AgentMain.AllowAsyncLookups);
                    if (cat == null) cat = new HashSet<int>();
                    IEnumerable<int> catcommon = cat.Intersect(p.Categories);

                    string matchtitle = String.IsNullOrEmpty(p.Title) ? "[Policy Title NOT Set]" : p.Title;

                    foreach (int x in catcommon)
                    {
                        log.DebugFormat("[{0}] Intersects [{1}] | [{2}]", matchtitle,x,url);
                    }

                    if (catcommon.Count() > 0)
                    {
                        matchingPolicy = p;
                        break;
                    }
                }



            }

            if (matchingPolicy != null)
            {
                result.MatchingPolicy = matchingPolicy;
                bool timeQuotaReached = false;
                // While the quota is not used up, the matched policy yields ALLOW. Its own action
                // applies only once usage reaches the quota, for example 30 minutes = 1800 tracked
                // seconds.
                bool timeQuotaActive = (matchingPolicy.TimeQuotaEnabled != 0);
                if (timeQuotaActive)
                {
                    lock (m_policyquota)
                    {
                        log.Debug("update quota");
                        int timeQuotaSeconds = 0;
                        // Usage is keyed by policy title, so policies with the same title share
                        // one quota.
                        if (m_policyquota.ContainsKey(matchingPolicy.Title))
                        {
                            timeQuotaSeconds = m_policyquota[matchingPolicy.Title];
                        }
                        if (timeQuotaSeconds >= (matchingPolicy.TimeQuotaQuota*60.0))
                            timeQuotaReached = true;
                    }
                }
                if ((!timeQuotaActive) || (timeQuotaActive && timeQuotaReached))
                {
                    result.Set(matchingPolicy.ActionEncoded);
                }
                else
                {
                    result.Set(Policy.action_items.ACTION_ALLOW);
                }
            }
            if (!skipShared)
            {
            if (SharedWebsites.SharedList != null)
            {
                // Shared sites turn off logging but never change Block. rawurl is lowercased
                // before the comparison, so a shared entry containing capitals never matches.
                if (SharedWebsites.SharedList.Any(site => rawurl.ToLower().Contains(site)))
                {
                    result.Log = false;
                }
            }
            }
        
            return result;
        }

        /// <summary>
        /// Adds the given seconds to the policy's daily usage. It does nothing for a null policy or
        /// one without a quota.
        /// </summary>
        public void TrackPolicyQuota(Policy matchingPolicy, int timeInSeconds)
        {
            if (matchingPolicy == null) return;
            if (matchingPolicy.TimeQuotaEnabled == 0) return;
            lock (m_policyquota)
            {
                if (!m_policyquota.ContainsKey(matchingPolicy.Title))
                {
                    m_policyquota.Add(matchingPolicy.Title, timeInSeconds);
                }
                else
                {
                    m_policyquota[matchingPolicy.Title]+=timeInSeconds;
                }
            }
        }

        /// <summary>
        /// The tracking map holds only the date of the last reset. The first call on a new calendar
        /// day clears all quota usage.
        /// </summary>
        public void ResetTimeQuotasOnNewDay()
        {
            DateTime today = DateTime.Today;
            if (!m_policydatetracking.ContainsKey(today))
            {
                lock (m_policyquota)
                {
                    m_policyquota.Clear();
                }
                lock (m_policydatetracking)
                {
                    m_policydatetracking.Clear();
                }
                m_policydatetracking.Add(today, 1);
            }
        }

    }

}
