// Stand-in for the server's stored-procedure call (EvExternalCppSharp), which can't be had here.
// It serves the one procedure MQInfo calls, the message queue connection lookup, from the
// server's table MQ_HOME/server.txt: one client a line, "clientId brokerHostClientId
// connectionString".
using ApiMsg;
using CvEntitiesMsg;
using Stubs;
using System;
using System.IO;
using XmlManagedMsg;

namespace EvExternalCppSharp
{
    /// <summary>
    /// A call of a stored procedure on the server.
    /// </summary>
    public class App_ExecuteSPExternCppSharp : IDisposable
    {
        private const uint GetMQConnectionProcedure = 1992733606u;

        /// <summary>
        /// Runs the procedure on the encoded request and gives the encoded answer; returns 0 on
        /// success, non-zero for an unknown procedure or when the server's table can't be read.
        /// </summary>
        public int executeStoredProcedure(uint procedureId, string request, out string response)
        {
            response = string.Empty;
            string table = Path.Combine(StubSettings.Home, "server.txt");
            if (GetMQConnectionProcedure != procedureId || !File.Exists(table))
            {
                return 1;
            }

            GetMQConnectionReq mqRequest = new GetMQConnectionReq();
            XMLDecoder.ReadXml(request, mqRequest);
            MQConnectionInfo mqResponse = new MQConnectionInfo();
            foreach (string line in File.ReadAllLines(table))
            {
                string[] parts = line.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
                if (3 == parts.Length && parts[0] == mqRequest.client.clientId.ToString())
                {
                    mqResponse.connectionString = parts[2];
                    mqResponse.clientEntity = new ClientEntity();
                    mqResponse.clientEntity.clientId = int.Parse(parts[1]);
                }
            }
            if (null == mqResponse.connectionString)
            {
                mqResponse.errorResponse = new ErrorResponse();
                mqResponse.errorResponse.errorCode = 1;
                mqResponse.errorResponse.errorString = string.Format("No message queue connection for client {0}", mqRequest.client.clientId);
            }
            response = XMLEncoder.encode(mqResponse);
            return 0;
        }

        public void Dispose()
        {
        }
    }
}
