// Stand-in for the server's API message classes (ApiMsg), which can't be had here: public fields,
// written and read as XML by XmlManagedMsg.
using CvEntitiesMsg;
using System.Xml.Serialization;

namespace ApiMsg
{
    /// <summary>
    /// Request for the message queue connection of a client.
    /// </summary>
    public class GetMQConnectionReq
    {
        public ClientEntity client;
    }

    /// <summary>
    /// The server's answer: the connection string and the client that hosts the broker, or an
    /// error.
    /// </summary>
    public class MQConnectionInfo
    {
        public ErrorResponse errorResponse;
        public string connectionString;
        public ClientEntity clientEntity;
    }

    /// <summary>
    /// Error of a failed request; errorCode above 0 means failure.
    /// </summary>
    public class ErrorResponse
    {
        public int errorCode;
        public string errorString;
    }

    /// <summary>
    /// Kinds of queue subscription, each with its message string.
    /// </summary>
    public enum SubscriptionType
    {
        [XmlEnum("AlarmNotification")]
        Alarm,
        [XmlEnum("EventNotification")]
        Event,
        [XmlEnum("ClientStatusNotification")]
        ClientStatus
    }
}
