#region using

using System;
using DorroliaUtils;
using System.Management;

#endregion

namespace LorreRel
{
    #region using

    using System.Windows.Forms;

    #endregion

    static class LorreRelProgram
    {
        /// <summary>
        /// Windows Forms needs a single-threaded apartment on the entry thread.
        /// </summary>
        [STAThread]
        static void Main( String[] args )
        {
            LorreRelMain.main();
        }
    }

    /// <summary>
    /// Lets a host start the agent without going through Main.
    /// </summary>
    public class BootStrapperInterface
    {
        public void Start()
        {
            LorreRelMain.main();
        }
    }

}
