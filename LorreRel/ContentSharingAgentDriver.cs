using System.Threading;

namespace LorreRel
{
    public static class ContentSharingAgentDriver
    {
        /// <summary>
        /// Refreshes the content-sharing policies on the thread pool.
        /// </summary>
        public static void Spawn()
        {
            ThreadPool.QueueUserWorkItem(o => PolicyExec.m_policyContainer.getLatestContentSharingPolicies());
        }
    }
}
