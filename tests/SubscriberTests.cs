using Apache.NMS.ActiveMQ;
using System;
using System.Collections.Concurrent;
using Xunit;

namespace CV.MQ.Base.Tests
{
    /// <summary>
    /// Subscribers on the real broker, each with its own client ID and destination.
    /// </summary>
    public class SubscriberTests
    {
        /// <summary>
        /// Failover to the local broker with a 3000 ms transport timeout, inactivity checks off and
        /// at most three reconnect attempts.
        /// </summary>
        private const string Broker = "failover:(tcp://127.0.0.1:61616)?transport.timeout=3000&wireFormat.maxInactivityDuration=0&transport.maxReconnectAttempts=3";

        private static string Unique(string name)
        {
            // The N format gives 32 hex digits with no hyphens.
            return name + "-" + Guid.NewGuid().ToString("N");
        }

        private static BlockingCollection<string> Collect(ActiveMQSubscriber subscriber)
        {
            BlockingCollection<string> received = new BlockingCollection<string>();
            // Each delivered text is added to a thread-safe collection that the test thread can
            // block on.
            subscriber.OnMessageReceived += received.Add;
            return received;
        }

        private static string Take(BlockingCollection<string> received)
        {
            string message;
            // Waits up to 10 seconds for the next message, and fails the test with a message if
            // none comes.
            Assert.True(received.TryTake(out message, 10000), "no message arrived");
            return message;
        }

        [Fact]
        public void QueueSubscriberReceivesTextMessagesInOrder()
        {
            string queue = Unique("test.queue");
            QueueSubscriber subscriber = new QueueSubscriber(queue, Broker, Unique("queue-subscriber"));
            BlockingCollection<string> received = Collect(subscriber);

            TestSettings.Send("/queue/" + queue, "first");
            TestSettings.Send("/queue/" + queue, "second");
            Assert.Equal("first", Take(received));
            Assert.Equal("second", Take(received));
            subscriber.Dispose();
        }

        [Fact]
        public void TopicSubscriberReceivesWhatIsPublished()
        {
            string topic = Unique("test.topic");
            TopicSubscriber subscriber = new TopicSubscriber(topic, Broker, Unique("topic-subscriber"));
            BlockingCollection<string> received = Collect(subscriber);

            TestSettings.Send("/topic/" + topic, "news");
            Assert.Equal("news", Take(received));
            subscriber.Dispose();
        }

        [Fact]
        public void PausedDeliveryIsHeldUntilResumedAndCloseDisconnects()
        {
            string queue = Unique("test.paused");
            QueueSubscriber subscriber = new QueueSubscriber(queue, Broker, Unique("paused-subscriber"));
            BlockingCollection<string> received = Collect(subscriber);

            subscriber.PauseConnection();
            Assert.True(subscriber.IsConnectionPaused);
            TestSettings.Send("/queue/" + queue, "held");
            string early;
            // Nothing arriving within one second shows that delivery is held while the subscriber
            // is paused.
            Assert.False(received.TryTake(out early, 1000));
            subscriber.ResumeConnection();
            Assert.False(subscriber.IsConnectionPaused);
            Assert.Equal("held", Take(received));

            subscriber.CloseConnection();
            // Casting to the ActiveMQ Connection exposes its transport, which the test expects to
            // be disconnected after CloseConnection.
            Assert.False(((Connection)subscriber.Connection).ITransport.IsConnected);
            subscriber.Dispose();
        }
    }
}
