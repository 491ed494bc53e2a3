using System;

namespace LorreRel
{
    #region using

    using DorroliaUtils;

    #endregion

    /// <summary>
    /// Static facade over the lookup cache, policy container and log collector; Init must run
    /// before Apply, ApplyForegroundActivity or UserBlockPage, which use the fields unchecked.
    /// </summary>
    static class PolicyExec
    {
        public static void Init()
        {
            m_lookups = new LookupCache(LocalInfo.DorroliaAccountToken(),
                                        LocalInfo.UserIdentifier());
            // The cache is loaded before the container is built so the container starts with the
            // saved lookups.
            m_lookups.Load();

            m_policyContainer = new PolicyContainer(m_lookups,
                                                    LocalInfo.DorroliaAccountToken(),
                                                    LocalInfo.UserIdentifier());
            m_policyContainer.getLatestPolicies("https://catdb.example/");

            log.Info("lookup cache loaded");
            m_logCollector = new LogCollector();
        }
        public static void Done()
        {
            // Persists the lookup cache so the next Init can load it; calling this before Init
            // fails because the field is still null.
            m_lookups.Save();
        }

        public static PolicyResult Apply(string url,
                                   bool skipShared = false)
        {
            // If ApplyPolicy throws, this default result is kept and the address is treated by its
            // defaults instead of failing the caller.
            PolicyResult result = new PolicyResult();

            try
            {
                result = m_policyContainer.ApplyPolicy(url, skipShared);
            }
            catch (Exception e)
            {
                // Errors are logged and swallowed so one bad address never stops filtering.
                log.ErrorFormat("PolicyExecApply {0}", e);
            }

            if (result.Filtered)
            {
                log.InfoFormat("PolicyExecApply {0} => {1} [{2}]", url, result.Filtered,
                                                                   result.MatchingPolicy == null
                                                                     ? "-"
                                                                     : result.MatchingPolicy.Title);
            }

            if (result.Log)
            {
                String tokenid = LocalInfo.DorroliaAccountToken();
                String userid = LocalInfo.UserIdentifier();

                m_logCollector.Collect(tokenid, userid, url, result.Filtered);
            }

            return result;
        }

        public static PolicyResult ApplyForegroundActivity(Boolean isProcess,
                                                           String url, int hitcount,
                                                           bool skipShared = false)
        {
            PolicyResult result = null;

            // Processes are always allowed here and are not charged against any quota.
            if (isProcess)
            {
                result = new PolicyResult();
                result.Set(Policy.action_items.ACTION_ALLOW);
            }
            else
            {
                // Unlike Apply, an exception from the container or quota tracking reaches the
                // caller.
                result = m_policyContainer.ApplyPolicy(url, skipShared);
                // The hit count is charged to whichever policy matched, which may be null when
                // none did.
                m_policyContainer.TrackPolicyQuota(result.MatchingPolicy, hitcount);
            }

            if (result.Filtered)
            {
                log.InfoFormat("ApplyForegroundActivity {0} => {1} [{2}]", url, result.Filtered,
                                                                           result.MatchingPolicy == null
                                                                            ? "-"
                                                                            : result.MatchingPolicy.Title);
            }

            if (result.Log)
            {
                String tokenid = LocalInfo.DorroliaAccountToken();
                String userid = LocalInfo.UserIdentifier();

                m_logCollector.CollectForegroundActivity(tokenid, userid, url, hitcount, result.Filtered);
            }

            return result;
        }

        public static string UserBlockPage()
        {
            return m_policyContainer.UserBlockPage();
        }

        #region statics

        private static readonly log4net.ILog log =
            log4net.LogManager.GetLogger(typeof(PolicyExec));

        public static LookupCache m_lookups = null;
        public static LogCollector m_logCollector = null;
        public static PolicyContainer m_policyContainer = null;

        #endregion
    }
}
