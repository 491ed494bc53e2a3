using System;
using System.IO;
using System.Reflection;

namespace LorreRel
{
    public static class BuildInfo
    {
        /// <summary>
        /// The build time, read as the assembly file's last write time.
        /// </summary>
        public static DateTime GetBuildDateTime(Assembly assembly)
        {
            return File.GetLastWriteTime(assembly.Location);
        }
    }
}
