/*
 * Debug logging helper for the message framework. A single shared logger is created lazily under a
 * lock from the focus instance name. Each NotifierLogger tags entries with the calling thread's
 * user name, or ### when none is set, and with a job id that defaults to the thread's own.
 * DebugLvl filters by the logger's configured level.
 */
using CVWebLibStandard;
using System;

namespace CV.MQ.Base
{

    /// <summary>
    /// thread specific storage
    /// </summary>
    public class ThreadSpecific
    {
        /// <summary>
        /// UserName and JobId are each per thread.
        /// </summary>
        [ThreadStatic]
        public static string UserName;
        /// <summary>
        /// Has no initializer, so every thread starts with 0 until it assigns its own.
        /// </summary>
        [ThreadStatic]
        public static ulong JobId;
    }

    /// <summary>
    /// class to enable debug logging from messageframework
    /// </summary>
    public class NotifierLogger
    {
        /// <summary>
        /// Zero defers to the calling thread's JobId; any other value overrides it.
        /// </summary>
        private ulong _oJobId = 0;
        public ulong oJobId
        {
            get
            {
                if(_oJobId < 0)
                {
                    _oJobId = 0;
                }
                // A zero job ID falls back to the calling thread's ThreadSpecific.JobId.
                if (_oJobId == 0)
                {
                    return ThreadSpecific.JobId;
                }
                else
                {
                    return _oJobId;
                }
            }
            set
            {
                _oJobId = value;
            }
        }

        private const string DEFAULTSTRING = "###";
        
        /// <summary>
        /// Null or empty thread user names are logged as the default marker.
        /// </summary>
        private string GetLoggedinUser()
        {
            string userName = "";

            if (string.IsNullOrEmpty(ThreadSpecific.UserName))
            {
                userName = DEFAULTSTRING;
            }
            else
            {
                userName = ThreadSpecific.UserName;
            }
            return userName;
        }

        private static EvDebugStandardWrapper _logger = null;
        public static EvDebugStandardWrapper Logger
        {
            get
            {
                if (null != _logger)
                    return _logger;

                // The second check under the lock keeps two threads from both initializing;
                // LogUtil is initialized before the logger is fetched from it.
                lock (lockObj)
                {
                    if (null != _logger)
                        return _logger;

                    string instanceName = AppConf.getFocus();
                    LogUtil.Initialize("MessageNotifier", instanceName, true);
                    _logger = LogUtil.getLogger("MessageNotifier");
                    
                }
                return _logger;
            }
        }

        private static object lockObj = new Object();

        public NotifierLogger()
        {
        }

        public void DebugLvl(string function, int DebugLvl, string umessage, params Object[] argList)
        {
            // Logs only when the configured level is at least DebugLvl; at level 2, calls with 1
            // or 2 are written and 5 is skipped.
            if (Logger.GetLogLevel() >= DebugLvl)
            {
                Logger.LogModuleFunction(DebugLvl, GetLoggedinUser(), 
                                function, oJobId , umessage, argList);
            }
        }

        /// <summary>
        /// Writes each non-null part of the exception as its own level-0 entry, without the level
        /// check that DebugLvl applies.
        /// </summary>
        public void LogException(string function, Exception exObj)
        {
            if (null != exObj.Message)
            {
                Logger.LogFunction(0, function, oJobId, "Exception Message [{0}]", exObj.Message);
            }
            if (null != exObj.Source)
            {
                Logger.LogFunction(0, function, oJobId, "Exception Source [{0}]", exObj.Source);
            }
            if (null != exObj.InnerException)
            {
                Logger.LogFunction(0, function, oJobId, "Exception InnerException [{0}]", exObj.InnerException);
            }
            if (null != exObj.StackTrace)
            {
                Logger.LogFunction(0, function, oJobId, "Exception StackTrace [{0}]", exObj.StackTrace);
            }
        }
    }
}
