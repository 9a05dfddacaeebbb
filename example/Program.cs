/*
 * Looks up a client's broker connection string through MQInfo, subscribes a queue or topic
 * subscriber under a fresh random subscriber ID, and blocks until the requested number of messages
 * has been printed, then disposes the subscriber and returns 0. Bad arguments or an empty
 * connection string return 1 before anything is subscribed.
 */
using CV.MQ.Base;
using System;
using System.Threading;

namespace CV.MQ.Base.Example
{
    /// <summary>
    /// Looks up a client's broker and prints the messages of one queue or topic on it.
    /// Usage: Example clientId queue|topic name [count]
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (3 > args.Length || ("queue" != args[1] && "topic" != args[1]))
            {
                Console.Error.WriteLine("usage: Example <clientId> queue|topic <name> [count]");
                return 1;
            }
            int clientId = int.Parse(args[0]);
            // The count defaults to 1. A count of 0 makes the CountdownEvent start already set, so
            // Wait returns at once without printing anything.
            int count = 3 < args.Length ? int.Parse(args[3]) : 1;

            string connectionString = MQInfo.Instance.GetQConnectionString(clientId);
            Console.WriteLine("connection: " + connectionString);
            Console.WriteLine("server client: " + MQInfo.Instance.GetQConnectionServer(clientId));
            if (string.IsNullOrEmpty(connectionString))
            {
                Console.WriteLine("no connection string for client " + clientId);
                return 1;
            }

            string subscriberId = "example-" + Guid.NewGuid().ToString("N");
            CountdownEvent received = new CountdownEvent(count);
            if ("queue" == args[1])
            {
                QueueSubscriber subscriber = new QueueSubscriber(args[2], connectionString, subscriberId);
                subscriber.OnMessageReceived += message => Print(message, received);
                // Blocks this thread while the subscriber's callbacks call Print and count the
                // event down to zero.
                received.Wait();
                subscriber.Dispose();
            }
            else
            {
                TopicSubscriber subscriber = new TopicSubscriber(args[2], connectionString, subscriberId);
                subscriber.OnMessageReceived += message => Print(message, received);
                received.Wait();
                subscriber.Dispose();
            }
            return 0;
        }

        private static void Print(string message, CountdownEvent received)
        {
            // Messages that arrive after the count has reached zero are dropped, because Signal on
            // a set CountdownEvent throws InvalidOperationException.
            if (!received.IsSet)
            {
                Console.WriteLine("message: " + message);
                received.Signal();
            }
        }
    }
}
