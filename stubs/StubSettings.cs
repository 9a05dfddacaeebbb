// Stand-in helper: the settings that the stand-ins in this folder read from environment
// variables, each read when it is used.
using System;
using System.IO;

namespace Stubs
{
    /// <summary>
    /// Environment settings shared by the stand-ins.
    /// </summary>
    internal static class StubSettings
    {
        /// <summary>
        /// Folder of the settings file, the server table and the log files (MQ_HOME, default the
        /// temp folder).
        /// </summary>
        public static string Home
        {
            get
            {
                string home = Environment.GetEnvironmentVariable("MQ_HOME");
                return string.IsNullOrEmpty(home) ? Path.GetTempPath() : home;
            }
        }

        /// <summary>
        /// Instance name (MQ_INSTANCE, default Instance001).
        /// </summary>
        public static string Instance
        {
            get
            {
                string instanceName = Environment.GetEnvironmentVariable("MQ_INSTANCE");
                return string.IsNullOrEmpty(instanceName) ? "Instance001" : instanceName;
            }
        }
    }
}
