using log4net.Config;

namespace LorreRel
{
    static class belnotia
    {
        private static readonly log4net.ILog log = log4net.LogManager.GetLogger(typeof(belnotia));

        /// <summary>
        /// The main entry point for the application.
        /// </summary>

        static void Main(string[] args)
        {
           // Command-line arguments are not forwarded, since LorreRelMain.main takes none.
           LorreRelMain.main();
           return;
       }
    }  
}
