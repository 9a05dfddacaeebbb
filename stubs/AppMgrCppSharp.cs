// Stand-in for the app manager's client API (AppMgrCppSharp), which can't be had here: the
// instance name, this machine's client ID and host name come from settings, and the instance's
// settings are kept in the plain text file MQ_HOME/<instance>.ini, one "section.key=value" a line.
using Stubs;
using System;
using System.Collections.Generic;
using System.IO;

namespace AppMgrCppSharp
{
    /// <summary>
    /// The instance this process runs under.
    /// </summary>
    public static class CVPI_FocusCppSharp
    {
        /// <summary>
        /// Returns the instance name (MQ_INSTANCE).
        /// </summary>
        public static string getFocus()
        {
            return StubSettings.Instance;
        }
    }

    /// <summary>
    /// The instance's stored settings.
    /// </summary>
    public class CVPlatformInfoCppSharp
    {
        private static object lockObj = new Object();

        private static string SettingsFile
        {
            get
            {
                return Path.Combine(StubSettings.Home, StubSettings.Instance + ".ini");
            }
        }

        /// <summary>
        /// Reads a stored value; a missing value gives an empty string.
        /// </summary>
        public void getValue(string section, string key, out string value)
        {
            value = string.Empty;
            lock (lockObj)
            {
                if (!File.Exists(SettingsFile))
                {
                    return;
                }
                string prefix = section + "." + key + "=";
                foreach (string line in File.ReadAllLines(SettingsFile))
                {
                    if (line.StartsWith(prefix, StringComparison.Ordinal))
                    {
                        value = line.Substring(prefix.Length);
                    }
                }
            }
        }

        /// <summary>
        /// Stores a number.
        /// </summary>
        public void setValue(string section, string key, uint value)
        {
            setValue(section, key, value.ToString());
        }

        /// <summary>
        /// Stores a string, replacing an earlier value of the same key.
        /// </summary>
        public void setValue(string section, string key, string value)
        {
            lock (lockObj)
            {
                string prefix = section + "." + key + "=";
                List<string> lines = new List<string>();
                if (File.Exists(SettingsFile))
                {
                    lines.AddRange(File.ReadAllLines(SettingsFile));
                }
                lines.RemoveAll(line => line.StartsWith(prefix, StringComparison.Ordinal));
                lines.Add(prefix + value);
                File.WriteAllLines(SettingsFile, lines);
            }
        }
    }

    /// <summary>
    /// This machine as a client of the app manager.
    /// </summary>
    public class CVClientCppSharp
    {
        /// <summary>
        /// Creates the client; the number is taken in the caller's form and not used here.
        /// </summary>
        public CVClientCppSharp(int clientIndex)
        {
        }

        /// <summary>
        /// Gives this machine's client ID (MQ_CLIENT_ID; unset gives 0).
        /// </summary>
        public void getClientId(ref uint clientId)
        {
            uint.TryParse(Environment.GetEnvironmentVariable("MQ_CLIENT_ID"), out clientId);
        }

        /// <summary>
        /// Gives this machine's network host name (MQ_HOST_NAME); returns 0 when it is set, else
        /// non-zero.
        /// </summary>
        public static int getLocalNetHostName(ref string hostName)
        {
            string value = Environment.GetEnvironmentVariable("MQ_HOST_NAME");
            if (string.IsNullOrEmpty(value))
            {
                return 1;
            }
            hostName = value;
            return 0;
        }
    }
}
