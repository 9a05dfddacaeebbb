using Apache.NMS;
using Apache.NMS.ActiveMQ;
using System;
using System.Collections.Generic;
using System.Xml.Serialization;

namespace CV.MQ.Base
{
    /// <summary>
    /// Delegate to receive message notifications
    /// </summary>
    /// <param name="message"></param>
    public delegate void QMessageReceivedDelegate(string message);

    /// <summary>
    /// Encapsulation of a message broker connection using NMS libraries.
    /// Provides support for an OnMessageReceived event so consuming services
    /// may react to messages received.
    /// </summary>
    public class ActiveMQSubscriber: IDisposable
    {
        /// <summary>
        /// The factory is kept only for the lifetime of this object; the connection is created from
        /// it once in the constructor and is never replaced.
        /// </summary>
        private readonly IConnectionFactory connectionFactory;
        private readonly IConnection connection;
        private NotifierLogger logger;
        private bool isConnectionPaused;
        private ISession session;
        private bool isDisposed;

        /// <summary>
        /// Event to provide notification to message consumers.
        /// </summary>
        public event QMessageReceivedDelegate OnMessageReceived;

        public IConnection Connection
        {
            get
            {
                return connection;
            }
        }

        public bool IsConnectionPaused
        {
            get
            {
                return isConnectionPaused;
            }
        }

        public ISession Session
        {
            get
            {
                return session;
            }
        }

        /// <summary>
        /// Creates a new ActiveMQSubscriber.
        /// </summary>
        /// <param name="brokerUri">URL for broker</param>
        /// <param name="clientId">Client ID for this connection to broker.</param>
        public ActiveMQSubscriber(string brokerUri, string clientId)
        {
            // Each subscriber owns its own logger instance, but all instances share the one static
            // EvDebugStandardWrapper.
            logger = new NotifierLogger();

            connectionFactory = new ConnectionFactory(brokerUri);

            // The client ID must be set before Start, since the connection is not yet in use until
            // then.
            connection = connectionFactory.CreateConnection();
            connection.ClientId = clientId;
            connection.Start();

            // Subclasses create their consumers on this first session, so it must exist before the
            // derived constructor body runs.
            session = connection.CreateSession();
        }

        /// <summary>
        /// NMS IMessageConsumer implementation that notifies any event listeners with the message contents.
        /// </summary>
        /// <param name="message"></param>
        public void OnMessage(IMessage message)
        {
            // Non-text messages, such as bytes or map messages, become null here and are logged as
            // null rather than delivered.
            ITextMessage txtMessage = message as ITextMessage;
            // With no listener attached, every message is dropped silently and nothing is logged.
            if (null != OnMessageReceived)
            {
                if (null != txtMessage)
                {
                    logger.DebugLvl("OnMessage", 2, "Received message. MessageId:[{0}], ", txtMessage.NMSMessageId);
                    // At level 5 the whole message object is written to the log, not only its ID.
                    logger.DebugLvl("OnMessage", 5, "Received message: [{0}]", txtMessage);
                    // Listeners run on the NMS delivery thread; an exception thrown here
                    // propagates back into NMS.
                    OnMessageReceived(txtMessage.Text);
                }
                else
                {
                    logger.DebugLvl("OnMessage", 1, "Message received is null");
                }
            }
        }

        /// <summary>
        /// Closes the connection to the broker.
        /// This is an extension to NMS since NMS does not provide a Close method.
        /// NMS IConnection does not provide a way to close the physical broker connection.
        /// </summary>
        public void CloseConnection()
        {
            if (connection != null)
            {
                connection.Close();
            }
        }

        /// <summary>
        /// Closes the connection to the broker.
        /// This stops the connection on nms side, this is different from CloseConnection,
        /// as CloseConnection closes the underlying physical connection with the broker.
        /// This should be used before publishing messages, when testing the heartbeat connection.
        /// </summary>
        public void PauseConnection()
        {
            if (connection != null)
            {
                Connection connectionImpl = connection as Connection;
                // The transport check also catches the case where IsStarted is false but the
                // physical transport is still connected.
                if(connection.IsStarted || (connectionImpl != null && connectionImpl.ITransport != null && connectionImpl.ITransport.IsConnected))
                {
                    // The flag is set before Stop, so it reads true even if Stop throws.
                    isConnectionPaused = true;
                    connection.Stop();
                }
            }
        }

        /// <summary>
        /// Resumes from a stopped connection.
        /// Should be used after PauseConnection method call.
        /// </summary>
        public void ResumeConnection()
        {
            if (connection != null)
            {
                Connection connectionImpl = connection as Connection;
                // A disconnected transport also triggers a restart, even when the connection
                // reports it is started.
                if (!connection.IsStarted || (connectionImpl != null && connectionImpl.ITransport != null && !connectionImpl.ITransport.IsConnected))
                {
                    connection.Start();
                    // A new session replaces the one the consumers were created on; existing
                    // consumers stay bound to the old session.
                    session = connection.CreateSession();
                    isConnectionPaused = false;
                }
            }
        }

        /// <summary>
        /// Cleanup connection
        /// </summary>
        public virtual void Dispose()
        {
            if (!isDisposed)
            {
                // Session is disposed before the connection that owns it.
                session.Dispose();
                connection.Dispose();
                isDisposed = true;
            }
        }
    }

    /// <summary>
    /// Encapsulation of a message queue connection using NMS libraries.
    /// Provides support for an OnMessageReceived event so consuming services
    /// may react to messages received.
    /// </summary>
    public class QueueSubscriber : ActiveMQSubscriber
    {
        private readonly string queueName;
        private readonly IMessageConsumer consumer;
        private bool isDisposed;

        /// <summary>
        /// Creates a new QueueSubscriber object.
        /// </summary>
        /// <param name="brokerUri">URI for broker</param>
        /// <param name="queueName">Queue name to subscribe to.</param>
        /// <param name="clientId">Client ID of this connection to broker.</param>
        public QueueSubscriber(string queueName, string brokerUri, string clientId): base(brokerUri, clientId)
        {
            this.queueName = queueName;

            IQueue queue = Session.GetQueue(queueName);
            // "2 > 1" is a selector that is always true, so every message on the queue is
            // accepted.
            consumer = Session.CreateConsumer(queue, "2 > 1");
            // The listener is attached only after the connection has started, so messages can be
            // dispatched as soon as it is registered.
            consumer.Listener += new MessageListener(OnMessage);
        }

        /// <summary>
        /// Cleanup connection
        /// </summary>
        public override void Dispose()
        {
            if (!isDisposed)
            {
                // The consumer is closed before the session and connection beneath it.
                consumer.Dispose();
                base.Dispose();
                isDisposed = true;
            }
        }
    }

    /// <summary>
    /// Encapsulation of a message broker connection using NMS libraries.
    /// Provides support for an OnMessageReceived event so consuming services
    /// may react to messages received.
    /// </summary>
    public class TopicSubscriber : ActiveMQSubscriber
    {
        private readonly string topicName;
        private readonly IMessageConsumer consumer;
        private bool isDisposed;

        /// <summary>
        /// Creates a new TopicSubscriber.
        /// </summary>
        /// <param name="topicName">Topic name to subscribe to.</param>
        /// <param name="brokerUri">URL for broker</param>
        /// <param name="clientId">Client ID for this connection to broker.</param>
        public TopicSubscriber(string topicName, string brokerUri, string clientId)
            : base(brokerUri, clientId)
        {
            this.topicName = topicName;

            ITopic topic = Session.GetTopic(topicName);
            // "2 > 1" is a selector that is always true, so every message on the topic is
            // delivered.
            consumer = Session.CreateConsumer(topic, "2 > 1");
            consumer.Listener += new MessageListener(OnMessage);
        }

        /// <summary>
        /// Cleanup connection
        /// </summary>
        public override void Dispose()
        {
            if (!isDisposed)
            {
                consumer.Dispose();

                base.Dispose();
                isDisposed = true;
            }
        }
    }
}
