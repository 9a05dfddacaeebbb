// Stand-in for the web library's logging (CVWebLibStandard), which can't be had here: each module
// appends its lines to MQ_HOME/<module>.log, and the debug level is MQ_LOG_LEVEL (default 1).
using Stubs;
using System;
using System.Collections.Concurrent;
using System.IO;

namespace CVWebLibStandard
{
    /// <summary>
    /// Application settings.
    /// </summary>
    public static class AppConf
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
    /// Registry of module loggers.
    /// </summary>
    public static class LogUtil
    {
        private static ConcurrentDictionary<string, EvDebugStandardWrapper> loggers = new ConcurrentDictionary<string, EvDebugStandardWrapper>();

        /// <summary>
        /// Sets up the logger of a module; the instance name and flag are taken in the caller's
        /// form and not used here.
        /// </summary>
        public static void Initialize(string module, string instanceName, bool enabled)
        {
            loggers.TryAdd(module, new EvDebugStandardWrapper(module));
        }

        /// <summary>
        /// Returns the logger of a module set up by Initialize, else null.
        /// </summary>
        public static EvDebugStandardWrapper getLogger(string module)
        {
            EvDebugStandardWrapper logger;
            loggers.TryGetValue(module, out logger);
            return logger;
        }
    }

    /// <summary>
    /// A module's debug log.
    /// </summary>
    public class EvDebugStandardWrapper
    {
        private static object lockObj = new Object();
        private string module;

        public EvDebugStandardWrapper(string module)
        {
            this.module = module;
        }

        /// <summary>
        /// Returns the configured debug level (MQ_LOG_LEVEL, default 1).
        /// </summary>
        public int GetLogLevel()
        {
            int level;
            return int.TryParse(Environment.GetEnvironmentVariable("MQ_LOG_LEVEL"), out level) ? level : 1;
        }

        /// <summary>
        /// Writes a line with the user.
        /// </summary>
        public void LogModuleFunction(int level, string user, string function, ulong jobId, string format, params object[] args)
        {
            Write(level, user, function, jobId, string.Format(format, args));
        }

        /// <summary>
        /// Writes a line without a user.
        /// </summary>
        public void LogFunction(int level, string function, ulong jobId, string format, params object[] args)
        {
            Write(level, string.Empty, function, jobId, string.Format(format, args));
        }

        private void Write(int level, string user, string function, ulong jobId, string message)
        {
            string line = string.Format("{0:yyyy-MM-dd HH:mm:ss.fff} {1} [{2}] [{3}] [{4}] {5}{6}",
                DateTime.Now, level, jobId, user, function, message, Environment.NewLine);
            lock (lockObj)
            {
                File.AppendAllText(Path.Combine(StubSettings.Home, module + ".log"), line);
            }
        }
    }
}
