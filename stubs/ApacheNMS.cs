// Stand-in for the broker client libraries Apache.NMS and Apache.NMS.ActiveMQ, which no registry
// here serves: only the members CV.MQ.Base calls, speaking STOMP 1.2 over TCP to the broker named
// by the first tcp://host:port of the broker URI (plain or inside failover:(...)?options).
using Apache.NMS;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

namespace Apache.NMS
{
    /// <summary>
    /// Receives the messages of a consumer.
    /// </summary>
    public delegate void MessageListener(IMessage message);

    public interface IConnectionFactory
    {
        IConnection CreateConnection();
    }

    public interface IConnection : IDisposable
    {
        string ClientId { get; set; }
        bool IsStarted { get; }
        void Start();
        void Stop();
        void Close();
        ISession CreateSession();
    }

    public interface ISession : IDisposable
    {
        IQueue GetQueue(string name);
        ITopic GetTopic(string name);
        IMessageConsumer CreateConsumer(IDestination destination, string selector);
    }

    public interface IDestination
    {
    }

    public interface IQueue : IDestination
    {
    }

    public interface ITopic : IDestination
    {
    }

    public interface IMessageConsumer : IDisposable
    {
        event MessageListener Listener;
    }

    public interface IMessage
    {
        string NMSMessageId { get; }
    }

    public interface ITextMessage : IMessage
    {
        string Text { get; }
    }
}

namespace Apache.NMS.ActiveMQ
{
    /// <summary>
    /// Makes connections to the broker of a URI.
    /// </summary>
    public class ConnectionFactory : IConnectionFactory
    {
        private string host;
        private int port;

        public ConnectionFactory(string brokerUri)
        {
            Match match = Regex.Match(brokerUri, @"tcp://([^:/()?]+):(\d+)");
            if (!match.Success)
            {
                throw new ArgumentException("No tcp://host:port in broker URI " + brokerUri);
            }
            host = match.Groups[1].Value;
            port = int.Parse(match.Groups[2].Value);
        }

        public IConnection CreateConnection()
        {
            return new Connection(host, port);
        }
    }

    /// <summary>
    /// The physical link to the broker.
    /// </summary>
    public interface ITransport
    {
        bool IsConnected { get; }
    }

    /// <summary>
    /// A connection to the broker: connects on the first Start, delivers messages on a reader
    /// thread while started and holds them while stopped.
    /// </summary>
    public class Connection : IConnection
    {
        private string host;
        private int port;
        private StompTransport transport;
        private bool started;
        private int lastConsumerId;
        private object lockObj = new Object();
        private HashSet<string> receipts = new HashSet<string>();
        private ConcurrentDictionary<string, MessageConsumer> consumers = new ConcurrentDictionary<string, MessageConsumer>();

        internal Connection(string host, int port)
        {
            this.host = host;
            this.port = port;
        }

        /// <summary>
        /// Only the first Start reads this value. Setting it later is accepted silently and has no
        /// effect, whereas the ActiveMQ client throws once the connection is connected.
        /// </summary>
        public string ClientId { get; set; }

        public bool IsStarted
        {
            get
            {
                return started;
            }
        }

        public ITransport ITransport
        {
            get
            {
                return transport;
            }
        }

        public void Start()
        {
            lock (lockObj)
            {
                if (null == transport)
                {
                    transport = new StompTransport(host, port, ClientId);
                    Thread reader = new Thread(Read);
                    reader.IsBackground = true;
                    reader.Start();
                }
                started = true;
                Monitor.PulseAll(lockObj);
            }
        }

        public void Stop()
        {
            lock (lockObj)
            {
                started = false;
            }
        }

        /// <summary>
        /// This only sends DISCONNECT and closes the socket, which ends the reader thread. It
        /// doesn't close the sessions or consumers one by one as the NMS connection does. A later
        /// Start finds the old transport and doesn't reconnect.
        /// </summary>
        public void Close()
        {
            lock (lockObj)
            {
                if (null != transport && transport.IsConnected)
                {
                    transport.Send("DISCONNECT");
                    transport.Close();
                }
                started = false;
                Monitor.PulseAll(lockObj);
            }
        }

        public void Dispose()
        {
            Close();
        }

        public ISession CreateSession()
        {
            return new Session(this);
        }

        /// <summary>
        /// Needs a connection that has been started at least once, because the transport only
        /// exists after the first Start. NMS, by contrast, lets consumers be created before Start
        /// and delivers their messages once the connection is started.
        /// </summary>
        internal IMessageConsumer Subscribe(string destination, string selector)
        {
            string id = Interlocked.Increment(ref lastConsumerId).ToString();
            MessageConsumer consumer = new MessageConsumer(this, id);
            consumers[id] = consumer;
            lock (lockObj)
            {
                // The broker's receipt tells that the subscription is in place before anything is
                // published to it.
                transport.Send("SUBSCRIBE", "id:" + id, "destination:" + destination, "selector:" + selector, "ack:auto", "receipt:" + id);
                while (!receipts.Remove(id) && transport.IsConnected)
                {
                    Monitor.Wait(lockObj);
                }
            }
            return consumer;
        }

        internal void Unsubscribe(string id)
        {
            MessageConsumer consumer;
            if (consumers.TryRemove(id, out consumer) && transport.IsConnected)
            {
                transport.Send("UNSUBSCRIBE", "id:" + id);
            }
        }

        private void Read()
        {
            Dictionary<string, string> headers;
            string body;
            string command;
            while (null != (command = transport.ReadFrame(out headers, out body)))
            {
                lock (lockObj)
                {
                    string receipt;
                    if ("RECEIPT" == command && headers.TryGetValue("receipt-id", out receipt))
                    {
                        receipts.Add(receipt);
                        Monitor.PulseAll(lockObj);
                    }
                    while ("MESSAGE" == command && !started && transport.IsConnected)
                    {
                        Monitor.Wait(lockObj);
                    }
                }
                MessageConsumer consumer;
                string subscription;
                if ("MESSAGE" == command && headers.TryGetValue("subscription", out subscription) && consumers.TryGetValue(subscription, out consumer))
                {
                    string messageId;
                    headers.TryGetValue("message-id", out messageId);
                    consumer.Deliver(new TextMessage(messageId, body));
                }
            }
            lock (lockObj)
            {
                Monitor.PulseAll(lockObj);
            }
        }
    }

    /// <summary>
    /// Disposing a session here leaves its consumers subscribed. An NMS session's close also closes
    /// its consumers.
    /// </summary>
    internal class Session : ISession
    {
        private Connection connection;

        public Session(Connection connection)
        {
            this.connection = connection;
        }

        public IQueue GetQueue(string name)
        {
            return new Destination("/queue/" + name);
        }

        public ITopic GetTopic(string name)
        {
            return new Destination("/topic/" + name);
        }

        public IMessageConsumer CreateConsumer(IDestination destination, string selector)
        {
            return connection.Subscribe(((Destination)destination).Path, selector);
        }

        /// <summary>
        /// Nothing to free: the consumers belong to the connection here.
        /// </summary>
        public void Dispose()
        {
        }
    }

    /// <summary>
    /// One class serves both queues and topics, so a type test can't tell them apart, unlike the
    /// separate queue and topic classes of the ActiveMQ client. Only the "/queue/" or "/topic/"
    /// prefix of Path differs.
    /// </summary>
    internal class Destination : IQueue, ITopic
    {
        public string Path;

        public Destination(string path)
        {
            Path = path;
        }
    }

    /// <summary>
    /// A subscription; messages that come before a listener is attached are held for it.
    /// </summary>
    internal class MessageConsumer : IMessageConsumer
    {
        private Connection connection;
        private string id;
        private MessageListener listener;
        private List<IMessage> held = new List<IMessage>();

        public MessageConsumer(Connection connection, string id)
        {
            this.connection = connection;
            this.id = id;
        }

        public event MessageListener Listener
        {
            add
            {
                lock (held)
                {
                    listener += value;
                    held.ForEach(message => value(message));
                    held.Clear();
                }
            }
            remove
            {
                lock (held)
                {
                    listener -= value;
                }
            }
        }

        public void Deliver(IMessage message)
        {
            lock (held)
            {
                if (null == listener)
                {
                    held.Add(message);
                }
                else
                {
                    listener(message);
                }
            }
        }

        public void Dispose()
        {
            connection.Unsubscribe(id);
        }
    }

    internal class TextMessage : ITextMessage
    {
        public TextMessage(string messageId, string text)
        {
            NMSMessageId = messageId;
            Text = text;
        }

        public string NMSMessageId { get; private set; }

        public string Text { get; private set; }
    }

    /// <summary>
    /// STOMP 1.2 frames over one TCP socket.
    /// </summary>
    internal class StompTransport : ITransport
    {
        private TcpClient client;
        private NetworkStream output;
        private BufferedStream input;
        private object writeLock = new Object();
        private volatile bool connected;

        public StompTransport(string host, int port, string clientId)
        {
            client = new TcpClient(host, port);
            output = client.GetStream();
            input = new BufferedStream(output);
            Send("CONNECT", "accept-version:1.2", "host:" + host, "client-id:" + clientId);
            Dictionary<string, string> headers;
            string body;
            if ("CONNECTED" != ReadFrame(out headers, out body))
            {
                client.Close();
                throw new IOException("The broker refused the connection: " + body);
            }
            connected = true;
        }

        public bool IsConnected
        {
            get
            {
                return connected;
            }
        }

        public void Send(string command, params string[] headers)
        {
            byte[] frame = Encoding.UTF8.GetBytes(command + "\n" + string.Concat(Array.ConvertAll(headers, header => header + "\n")) + "\n\0");
            lock (writeLock)
            {
                output.Write(frame, 0, frame.Length);
            }
        }

        public void Close()
        {
            connected = false;
            client.Close();
        }

        /// <summary>
        /// Reads the next frame and gives its command, or null when the link is gone.
        /// </summary>
        public string ReadFrame(out Dictionary<string, string> headers, out string body)
        {
            headers = new Dictionary<string, string>();
            body = null;
            try
            {
                string command;
                do
                {
                    command = ReadLine();
                }
                while (string.Empty == command);
                string line;
                while (!string.IsNullOrEmpty(line = ReadLine()))
                {
                    int colon = line.IndexOf(':');
                    headers.TryAdd(line.Substring(0, colon), Unescape(line.Substring(colon + 1)));
                }
                string length;
                byte[] content;
                if (headers.TryGetValue("content-length", out length))
                {
                    content = new byte[int.Parse(length)];
                    input.ReadExactly(content, 0, content.Length);
                    content = 0 == input.ReadByte() ? content : null;
                }
                else
                {
                    content = ReadTo(0);
                }
                if (null != command && null != content)
                {
                    body = Encoding.UTF8.GetString(content);
                    return command;
                }
            }
            catch (Exception ex) when (ex is IOException || ex is ObjectDisposedException || ex is NotSupportedException)
            {
            }
            connected = false;
            return null;
        }

        private string ReadLine()
        {
            byte[] line = ReadTo((byte)'\n');
            return null == line ? null : Encoding.UTF8.GetString(line).TrimEnd('\r');
        }

        /// <summary>
        /// Reads the bytes up to the given one and that one; null when the link ends first.
        /// </summary>
        private byte[] ReadTo(byte end)
        {
            MemoryStream content = new MemoryStream();
            int next;
            while (end != (next = input.ReadByte()))
            {
                if (0 > next)
                {
                    return null;
                }
                content.WriteByte((byte)next);
            }
            return content.ToArray();
        }

        private static string Unescape(string value)
        {
            StringBuilder result = new StringBuilder();
            for (int i = 0; i < value.Length; i++)
            {
                char next = value[i];
                if ('\\' == next && i + 1 < value.Length)
                {
                    next = value[++i];
                    next = 'c' == next ? ':' : 'n' == next ? '\n' : 'r' == next ? '\r' : next;
                }
                result.Append(next);
            }
            return result.ToString();
        }
    }
}
