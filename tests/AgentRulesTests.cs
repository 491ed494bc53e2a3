using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using DorroliaUtils;
using LorreRel;
using Xunit;

public class PolicyContainerTests : IClassFixture<FilterServiceFixture>
{
    private readonly FilterServiceFixture m_service;

    public PolicyContainerTests(FilterServiceFixture service)
    {
        m_service = service;
    }

    /// <summary>
    /// The container with its policies in place, as getLatestInternetPolicies leaves it.
    /// </summary>
    class Container : PolicyContainer
    {
        public Container(params Policy[] policies) : base(Lookups(), "ACC", "user")
        {
            m_policies = policies.ToList();
            m_policyLastUpdate = DateTime.Now;
            PolicyUpdateDiff = 60;
        }

        static LookupCache Lookups()
        {
            LookupCache lookups = new LookupCache("ACC", "user");
            // Category 7 and category 12 are preset, so the category tests never ask the service.
            lookups.update(new Dictionary<string, HashSet<int>> { { "gambling.example", new HashSet<int> { 7 } }, { "news.example", new HashSet<int> { 12 } } });
            return lookups;
        }
    }

    static Policy Sites(string action, params string[] sites)
    {
        return new Policy { Title = "sites " + action, Action = action, Websites = new HashSet<string>(sites) };
    }

    /// <summary>
    /// "blocked.example" matches by prefix and by subdomain but not inside a longer label.
    /// "*.wild.example" matches subdomains only, not the bare name.
    /// </summary>
    [Theory]
    [InlineData("blocked.example", true)]
    [InlineData("blocked.example.net", true)]
    [InlineData("www.blocked.example", true)]
    [InlineData("notblocked.example", false)]
    [InlineData("a.wild.example", true)]
    [InlineData("wild.example", false)]
    public void SiteListMatchesPrefixSubdomainAndWildcard(string host, bool blocked)
    {
        Container container = new Container(Sites("1", "blocked.example", "*.wild.example"));
        Assert.Equal(blocked, container.ApplyPolicy(host).Block);
    }

    [Theory]
    [InlineData("gambling.example", true)]
    [InlineData("news.example", false)]
    public void CategoryPolicyBlocksHostsOfItsCategories(string host, bool blocked)
    {
        Container container = new Container(new Policy { Title = "gambling", Action = "1", Categories = new HashSet<int> { 7 } });
        Assert.Equal(blocked, container.ApplyPolicy(host).Block);
    }

    [Theory]
    [InlineData(Policy.TimePolicyOptions.TIME_POLICY_INCLUSIVE, true, true)]
    [InlineData(Policy.TimePolicyOptions.TIME_POLICY_INCLUSIVE, false, false)]
    [InlineData(Policy.TimePolicyOptions.TIME_POLICY_EXCLUSIVE, true, false)]
    [InlineData(Policy.TimePolicyOptions.TIME_POLICY_EXCLUSIVE, false, true)]
    public void TimeWindowAppliesThePolicyInsideOrOutsideIt(Policy.TimePolicyOptions option, bool nowInWindow, bool blocked)
    {
        int hour = DateTime.Now.Hour;
        Policy policy = Sites("1", "games.example");
        policy.TimePolicy = option;
        // The window is [start, end). At 14:xx the inside window is 14–15 and the outside one is
        // 15–24. At 23:xx the outside window is 0–23.
        policy.TimeRangeHourStart = nowInWindow ? hour : (hour < 23 ? hour + 1 : 0);
        policy.TimeRangeHourEnd = nowInWindow ? hour + 1 : (hour < 23 ? 24 : hour);
        Assert.Equal(blocked, new Container(policy).ApplyPolicy("games.example").Block);
    }

    // A window past midnight (start hour above end hour) holds the hours from its start on.
    [Theory]
    [InlineData(Policy.TimePolicyOptions.TIME_POLICY_INCLUSIVE, true)]
    [InlineData(Policy.TimePolicyOptions.TIME_POLICY_EXCLUSIVE, false)]
    public void OvernightWindowHoldsTheHoursPastItsStart(Policy.TimePolicyOptions option, bool blocked)
    {
        int hour = DateTime.Now.Hour;
        Policy policy = Sites("1", "games.example");
        policy.TimePolicy = option;
        // At 14:xx the window is 14–0, which wraps past midnight. At 0:xx it is 23–1, so the
        // current hour is always inside.
        policy.TimeRangeHourStart = hour == 0 ? 23 : hour;
        policy.TimeRangeHourEnd = hour == 0 ? 1 : 0;
        Assert.Equal(blocked, new Container(policy).ApplyPolicy("games.example").Block);
    }

    // Each check of an uncached host asks the service in the middle of the policy list.
    [Fact]
    public void PolicyRefreshDoesNotDisturbAConcurrentCheck()
    {
        IWebProxy proxy = WebRequest.DefaultWebProxy;
        // DefaultWebProxy is process-wide, so service calls go to the fixture and the old proxy is
        // restored in finally.
        WebRequest.DefaultWebProxy = new WebProxy("http://127.0.0.1:" + m_service.Port);
        PolicyContainer container = new PolicyContainer(new LookupCache("ACC", "user"), "ACC", "user");
        container.getLatestInternetPolicies();
        bool done = false;
        Thread refresh = new Thread(() => { while (!done) container.getLatestInternetPolicies(); });
        refresh.Start();
        try
        {
            for (int i = 0; i < 50; i++)
            {
                // The service gives unknown.example no category, so it is never blocked while
                // policies are swapped.
                Assert.False(container.ApplyPolicy("unknown.example").Block);
            }
        }
        finally
        {
            done = true;
            refresh.Join();
            WebRequest.DefaultWebProxy = proxy;
        }
    }

    [Fact]
    public void QuotaBlocksOnlyOnceReachedAndResetsOnANewDay()
    {
        Policy policy = Sites("1", "social.example");
        // A quota of 1 is reached at 60 tracked units: 59 leaves the site open, and one more
        // blocks it.
        policy.TimeQuotaEnabled = 1;
        policy.TimeQuotaQuota = 1;
        Container container = new Container(policy);

        PolicyResult result = container.ApplyPolicy("social.example");
        Assert.False(result.Block);
        // The matching policy is returned even when nothing is blocked, so the caller can track
        // its quota.
        Assert.Same(policy, result.MatchingPolicy);

        container.TrackPolicyQuota(policy, 59);
        Assert.False(container.ApplyPolicy("social.example").Block);
        container.TrackPolicyQuota(policy, 1);
        Assert.True(container.ApplyPolicy("social.example").Block);

        container.ResetTimeQuotasOnNewDay();
        Assert.False(container.ApplyPolicy("social.example").Block);
    }

    /// <summary>
    /// Action "0" only logs, "1" blocks and logs, "2" logs and filters, and "3" blocks without
    /// logging.
    /// </summary>
    [Theory]
    [InlineData("0", false, true, false)]
    [InlineData("1", true, true, true)]
    [InlineData("2", false, true, true)]
    [InlineData("3", true, false, true)]
    public void ActionSetsBlockLogAndFiltered(string action, bool block, bool log, bool filtered)
    {
        PolicyResult result = new Container(Sites(action, "site.example")).ApplyPolicy("site.example");
        Assert.Equal(new[] { block, log, filtered }, new[] { result.Block, result.Log, result.Filtered });
    }

    [Fact]
    public void SharedSiteIsNotLoggedUnlessSkipped()
    {
        // SharedList is static, so it is reset to null in finally.
        SharedWebsites.SharedList = new HashSet<string> { "shared.example" };
        try
        {
            Container container = new Container(Sites("2", "monitored.example"));
            Assert.False(container.ApplyPolicy("www.shared.example").Log);
            // The second argument skips the shared-site exemption.
            Assert.True(container.ApplyPolicy("www.shared.example", true).Log);
            Assert.True(container.ApplyPolicy("monitored.example").Log);
        }
        finally
        {
            SharedWebsites.SharedList = null;
        }
    }
}

public class LookupCacheTests : IClassFixture<FilterServiceFixture>
{
    private readonly FilterServiceFixture m_service;

    public LookupCacheTests(FilterServiceFixture service)
    {
        m_service = service;
    }

    [Fact]
    public void SaveAndLoadDropEntriesWithoutACategory()
    {
        LookupCache lookups = new LookupCache("ACC", "user");
        // A category of 0 or a null set must not survive Save and Load.
        lookups.update(new Dictionary<string, HashSet<int>> { { "a.example", new HashSet<int> { 7 } }, { "z.example", new HashSet<int> { 0 } }, { "n.example", null } });
        lookups.Save();

        LookupCache loaded = new LookupCache("ACC", "user");
        loaded.Load();
        // Saving again after Load makes the file show exactly what Load kept.
        loaded.Save();

        string saved = File.ReadAllText(Path.Combine(Environment.GetEnvironmentVariable("APPDATA"), "Dorrolia\\Agent", "lut.bin"));
        Assert.Equal("{\"a.example\":[7]}", saved);
    }

    [Fact]
    public void LookupAsksTheServiceAndCachesOnlyKnownCategories()
    {
        IWebProxy proxy = WebRequest.DefaultWebProxy;
        WebRequest.DefaultWebProxy = new WebProxy("http://127.0.0.1:" + m_service.Port);
        try
        {
            LookupCache lookups = new LookupCache("ACC", "user");
            Assert.Equal(new[] { 7 }, lookups.Lookup("gambling.example"));
            Assert.Empty(lookups.Lookup("unknown.example"));
            Assert.Empty(lookups.Lookup("127.0.0.1"));

            // Nothing listens on port 1, so this answer can only come from the cache.
            WebRequest.DefaultWebProxy = new WebProxy("http://127.0.0.1:1");
            Assert.Equal(new[] { 7 }, lookups.Lookup("gambling.example"));
        }
        finally
        {
            WebRequest.DefaultWebProxy = proxy;
        }
    }
}

public class PacScriptTests
{
    public PacScriptTests()
    {
        AgentEnvironment.Init();
        // ReadPacScript fills its port placeholders from these values.
        LorreRelMain.Data["httpport"] = "8080";
        LorreRelMain.Data["httpsport"] = "8081";
    }

    [Fact]
    public void DefaultScriptCarriesPortsExceptionsAndSubnets()
    {
        LocalInfo.RegWriteMachine("proxy-exceptions", "*.corp.example;intranet.example");
        LocalInfo.RegWriteMachine("pacscript-exclude-ip-subnet", "10.0.0.0,255.0.0.0;bad;192.168.1.0 ,255.255.255.0");
        try
        {
            string script = LorreRelMain.ReadPacScript();
            Assert.Contains("return \"PROXY 127.0.0.1:8081\";", script);
            Assert.Contains("return \"PROXY 127.0.0.1:8080\";", script);
            Assert.Contains("var domain_list = new Array(\"*.corp.example\",\"intranet.example\");", script);
            // Line breaks and indentation must match the generated script exactly.
            Assert.Contains("isInNet(hostIP, \"10.0.0.0\", \"255.0.0.0\") ||\n    isInNet(hostIP, \"192.168.1.0\", \"255.255.255.0\"))", script);
        }
        finally
        {
            // Other tests read the same private registry.
            LocalInfo.RegWriteMachine("proxy-exceptions", "");
            LocalInfo.RegWriteMachine("pacscript-exclude-ip-subnet", "");
        }
    }

    [Fact]
    public void PacscriptValueReplacesTheDefault()
    {
        // The exception placeholders expected to expand to nothing, so neither exception value may
        // hold entries when this runs.
        LocalInfo.RegWriteMachine("pacscript", "[[PROXYEXCEPTIONS]][[NETWORKEXCEPTIONS]]PROXY 127.0.0.1:[[HTTPPORT]]");
        try
        {
            Assert.Equal("PROXY 127.0.0.1:8080", LorreRelMain.ReadPacScript());
        }
        finally
        {
            // Deleting the value brings back the default script for later tests.
            using (var key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SOFTWARE\dorrolia\user-agent", true))
            {
                key.DeleteValue("pacscript");
            }
        }
    }
}

public class LocalInfoTests
{
    [Fact]
    public void GetPortNumberSkipsAPairWithATakenPort()
    {
        AgentEnvironment.Init();
        int port = 20000;
        Assert.True(LocalInfo.GetPortNumber(ref port));

        // Takes the second port of the free pair, so the whole pair must be skipped.
        TcpListener taken = new TcpListener(IPAddress.Loopback, port + 1);
        taken.Start();
        try
        {
            int next = port;
            Assert.True(LocalInfo.GetPortNumber(ref next));
            Assert.True(next > port + 1);
        }
        finally
        {
            taken.Stop();
        }
    }
}
