/*
 * Resolves, per client id, the message queue broker connection string and its server-side client
 * id. Both public lookups check the shared QMatcherCache first. On a miss or an empty string they
 * call GetMQConnectionInfo and cache only non-empty results. GetMQConnectionInfo builds a failover
 * URL directly for the local client when the MessageQueue config section holds a usable port and
 * client id. Otherwise it queries a stored procedure and, for the local client, writes the
 * returned id, host and port back to that section.
 */
using AppMgrCppSharp;
using ApiMsg;
using CvEntitiesMsg;
using EvExternalCppSharp;
using System;
using XmlManagedMsg;

namespace CV.MQ.Base
{
    /// <summary>
    /// Class encapsulating message queue methods
    /// </summary>
    public class MQInfo
    {
        /// <summary>
        /// Focus instance name; empty until Instance or getFocus fills it, and then returned
        /// without locking.
        /// </summary>
        private static string cvInstance = "";
        private static MQInfo instance = null;
        private static object lockObj = new Object();
        private static NotifierLogger logger;

        /// <summary>
        /// Shared cache; GetQConnectionString and GetQConnectionServer read and fill the same
        /// per-client entry.
        /// </summary>
        private static QMatcherCache qCache;

        /// <summary>
        /// Zero means not fetched yet; GetLocalClientId fills it on first use.
        /// </summary>
        private static uint localClientId = 0;

        private object lockCacheObject;

        /// <summary>
        /// Singleton instance of the class
        /// </summary>
        public static MQInfo Instance
        {
            get
            {
                // Double-checked locking: the inner test stops two racing threads from both
                // constructing. The focus and logger are set only by the thread that creates the
                // instance.
                if (instance == null)
                {
                    lock (lockObj)
                    {
                        if (instance == null)
                        {
                            instance = new MQInfo();
                            cvInstance = CVPI_FocusCppSharp.getFocus();
                            logger = new NotifierLogger();
                        }
                    }
                }

                return instance;
            }
        }

        private MQInfo()
        {
            qCache = QMatcherCache.Instance;
            lockCacheObject = new object();
        }

        /// <summary>
        /// Method to get the Message queue connection string for this client
        /// </summary>
        /// <param name="qClientId">ClientID for which connection string is needed</param>
        /// <returns>Connection String</returns>
        public string GetQConnectionString(int qClientId)
        {
            string connectionString = string.Empty;

            // A cache miss returns null.
            MQConnectInfo mqConnectInfo = qCache.GetMessageQueueConnectionString(qClientId);
            // A cached entry with an empty string counts as a miss and is fetched again.
            if (mqConnectInfo != null && !(string.IsNullOrEmpty(mqConnectInfo.connectionString)))
            {
                connectionString = mqConnectInfo.connectionString;
            }
            else
            {
                // GetMQConnectionInfo returns a non-null object with a null string on failure;
                // such results are not cached, so the next call retries.
                mqConnectInfo = GetMQConnectionInfo(qClientId);
                if (!string.IsNullOrEmpty(mqConnectInfo.connectionString))
                {
                    connectionString = mqConnectInfo.connectionString;
                    qCache.AddMessageQueueConnectionString(qClientId, mqConnectInfo);
                }
            }

            return connectionString;
        }

        /// <summary>
        /// Same lookup and caching as GetQConnectionString, but returns the server-side client id,
        /// or 0 when no connection string is found.
        /// </summary>
        public int GetQConnectionServer(int qClientId)
        {
            int qClientIdServerSide = 0;

            MQConnectInfo mqConnectInfo = qCache.GetMessageQueueConnectionString(qClientId);
            if (mqConnectInfo != null && !(string.IsNullOrEmpty(mqConnectInfo.connectionString)))
            {
                qClientIdServerSide = mqConnectInfo.qclientIdServer;
            }
            else
            {
                mqConnectInfo = GetMQConnectionInfo(qClientId);

                
                if (!string.IsNullOrEmpty(mqConnectInfo.connectionString))
                {
                    qClientIdServerSide = mqConnectInfo.qclientIdServer;
                    qCache.AddMessageQueueConnectionString(qClientId, mqConnectInfo);
                }
            }

            return qClientIdServerSide;
        }

        /// <summary>
        /// Method to read a value from SQLConfig file
        /// </summary>
        /// <param name="_sectionName">section name </param>
        /// <param name="_regKey">key to read</param>
        /// <returns>string value</returns>
        internal static string ReadRegistry(string _instanceName, string _sectionName, string _regKey)
        {
            // Reads by section and key through the platform info object; any exception leaves the
            // result empty.
            CVPlatformInfoCppSharp platformInfo = new CVPlatformInfoCppSharp();
            string valueFromRegistry = string.Empty;
            try
            {
                string baseKey = "SOFTWARE";
                string manufacturer = "PelveVel Systems";
                string product = "Galaxy";
                string regPath_HKLM = baseKey + "\\" + manufacturer + "\\" + product + "\\" + _instanceName + "\\" + _sectionName;

                platformInfo.getValue(_sectionName, _regKey, out valueFromRegistry);
            }
            catch (Exception)
            {
            }
            return valueFromRegistry;
        }

        /// <summary>
        /// Method to write a value to SQLConfig file
        /// </summary>
        /// <param name="section">section name </param>
        /// <param name="regKey">key to write</param>
        internal static void WriteRegistry(string instanceName, string section, string regKey, uint val)
        {
            // Any exception is swallowed, so a failed write is not reported.
            CVPlatformInfoCppSharp platformInfo = new CVPlatformInfoCppSharp();

            try
            {
                string baseKey = "SOFTWARE";
                string manufacturer = "PelveVel Systems";
                string product = "Galaxy";
                string regPath_HKLM = baseKey + "\\" + manufacturer + "\\" + product + "\\" + instanceName + "\\" + section;
                platformInfo.setValue(section, regKey, val);
            }
            catch (Exception)
            {
            }
        }

        internal static void WriteRegistry(string instanceName, string section, string regKey, string val)
        {
            CVPlatformInfoCppSharp platformInfo = new CVPlatformInfoCppSharp();

            try
            {
                string baseKey = "SOFTWARE";
                string manufacturer = "PelveVel Systems";
                string product = "Galaxy";
                string regPath_HKLM = baseKey + "\\" + manufacturer + "\\" + product + "\\" + instanceName + "\\" + section;
                platformInfo.setValue(section, regKey, val);
            }
            catch (Exception)
            {
            }
        }

        public static int GetLocalClientId()
        {

            // Zero counts as not fetched, so a query that leaves it at 0 is repeated on the next
            // call.
            if (0 == localClientId)
            {
                CVClientCppSharp client = new CVClientCppSharp(0);
                client.getClientId(ref localClientId);
            }

            return (int)localClientId;
        }

        public static string getFocus()
        {
            // Fast path once a focus is known; the lock and second check keep concurrent callers
            // from querying it twice.
            if (!String.IsNullOrEmpty(cvInstance))
            {
                return cvInstance;
            }

            lock (lockObj)
            {
                if (String.IsNullOrEmpty(cvInstance))
                {
                    cvInstance = CVPI_FocusCppSharp.getFocus();
                }
            }

            return cvInstance;
        }

        /// <summary>
        /// On any failure it returns an object with a null connection string and server id 0, never
        /// null, which the callers rely on.
        /// </summary>
        internal static MQConnectInfo GetMQConnectionInfo(int qClientId)
        {
            string functionName = nameof(GetMQConnectionInfo);
            GetMQConnectionReq mqRequest = new GetMQConnectionReq();
            MQConnectionInfo mqResponse = new MQConnectionInfo();
            MQConnectInfo connectionInfo = new MQConnectInfo();

            mqRequest.client = new ClientEntity();
            mqRequest.client.clientId = qClientId;
            string mqRequestForInmacs = XMLEncoder.encode(mqRequest);

            string mqResponseFromInmacs = "";
            NotifierLogger msgLogger = new NotifierLogger();
            string instanceName = getFocus();

            string messagePortFromReg = ReadRegistry(instanceName, "MessageQueue", "messagequeueTCPPort");
            string clientID = ReadRegistry(instanceName, "MessageQueue", "messagequeueClientId");
            string messageHostNameFromGalaxydb = "";
            string messageHostNameLocal = "";
            int messagePortInt = 0;
            // Starts as the requested id; the TryParse below replaces it with the stored id, which
            // is reported as the server-side id.
            int messageQClientIdInt = qClientId;
            int localClientIdInt = GetLocalClientId();

            if (localClientIdInt == qClientId)
            {
                // Needs both stored values to parse and be nonzero, and the stored id to equal the
                // local one. Example: local id 5 with stored port "1234" and id "5" takes the
                // shortcut; a stored id "7" or port "0" falls through to the stored procedure.
                if (!string.IsNullOrEmpty(messagePortFromReg) && !string.IsNullOrEmpty(clientID) && int.TryParse(messagePortFromReg, out messagePortInt) &&
                    int.TryParse(clientID, out messageQClientIdInt) && messagePortInt != 0 && messageQClientIdInt != 0 && messageQClientIdInt == localClientIdInt )
                {
                    int ret = CVClientCppSharp.getLocalNetHostName(ref messageHostNameLocal);
                    // On failure it falls back to the host name stored by an earlier stored
                    // procedure lookup.
                    if (ret != 0 || string.IsNullOrEmpty(messageHostNameLocal))
                    {
                        msgLogger.DebugLvl(functionName, 1, "Error [{0}] in getting local client hostName. Host name from app manager is empty. ", ret);
                        messageHostNameLocal = ReadRegistry(instanceName, "MessageQueue", "messagequeueHost");
                    }

                    connectionInfo.connectionString = string.Format("failover:(tcp://{0}:{1})?transport.timeout=3000&wireFormat.maxInactivityDuration=0&transport.maxReconnectAttempts=3&transport.startupMaxReconnectAttempts=5&connection.requestTimeout=3000&connection.watchTopicAdvisories=false", messageHostNameLocal, messagePortInt);
                    connectionInfo.qclientIdServer = messageQClientIdInt;
                    return connectionInfo;
                }
            }
            

            int ret2 = 0;
            using (App_ExecuteSPExternCppSharp spCall = new App_ExecuteSPExternCppSharp())
            {
                ret2 = spCall.executeStoredProcedure(1992733606u, mqRequestForInmacs,
                    out mqResponseFromInmacs);
            }

            // A nonzero return is logged and the empty connection info is returned.
            if (ret2 != 0)
            {
                msgLogger.DebugLvl(functionName, 1, "Error in getting message queue connection string for client [{0}]", qClientId);
                return connectionInfo;
            }

            XMLDecoder.ReadXml(mqResponseFromInmacs, mqResponse);
            // A positive error code in the reply counts as failure.
            if (null != mqResponse && null != mqResponse.errorResponse && 0 < mqResponse.errorResponse.errorCode)
            {
                msgLogger.DebugLvl(functionName, 1, "Error code [{0}], string [{1}] received for message queue connection request for client [{2}]",
                    mqResponse.errorResponse.errorCode, mqResponse.errorResponse.errorString, qClientId);
                return connectionInfo;
            }

            msgLogger.DebugLvl(functionName, 1, "Response [{0}] received for message queue connection request for client [{1}]", mqResponseFromInmacs, qClientId);

            connectionInfo.connectionString = mqResponse.connectionString;
            // When the reply's client id matches the local one it is stored, which later enables
            // the shortcut above.
            if (null != mqResponse.clientEntity)
            {
                connectionInfo.qclientIdServer = mqResponse.clientEntity.clientId;
                if (localClientIdInt == mqResponse.clientEntity.clientId)
                {
                    WriteRegistry(instanceName, "MessageQueue", "messagequeueClientId", (uint)mqResponse.clientEntity.clientId);
                }
            }

            // Host and port are written back only for the local client with a positive id and a
            // non-empty string; a missing client entity also returns here.
            if (localClientIdInt != mqResponse?.clientEntity?.clientId || localClientIdInt <= 0 || string.IsNullOrEmpty(connectionInfo.connectionString))
            {
                return connectionInfo;
            }

            string[] partsFromResponse;
            if (connectionInfo.connectionString.StartsWith("failover:(", StringComparison.InvariantCultureIgnoreCase))
            {
                partsFromResponse = connectionInfo.connectionString.Split('(')[1].Split(')')[0].Split(':');
            }
            else
            {
                partsFromResponse = connectionInfo.connectionString.Split(':');
            }

            if (partsFromResponse.Length < 3)
            {
                return connectionInfo;
            }

            // Drops the leading // of //hostA; a part of two characters or fewer yields an empty
            // host.
            messageHostNameFromGalaxydb = partsFromResponse[1].Length > 2 ? partsFromResponse[1].Substring(2) : string.Empty;
            messagePortFromReg = partsFromResponse[2];
            
            // HostName should always be retrieved from the response.
            WriteRegistry(instanceName, "MessageQueue", "messagequeueHost", messageHostNameFromGalaxydb);
     
            if (int.TryParse(messagePortFromReg, out messagePortInt) && 0 != messagePortInt)
            {
                WriteRegistry(instanceName, "MessageQueue", "messagequeueTCPPort", (uint)messagePortInt);
            }

            return connectionInfo;
        }
    }

    /// <summary>
    /// Pair cached per client id; defaults of 0 and null mark a failed lookup.
    /// </summary>
    internal class MQConnectInfo
    {
        public int qclientIdServer;
        public string connectionString;
    }
}
