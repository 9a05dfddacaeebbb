/*
 * Tests MQInfo's connection lookups against a server table whose rows hold a client ID, a server
 * client ID and a connection string. The tests rewrite or empty the table between calls to tell a
 * fresh read from a cached one. For the local client they check that the broker is stored in
 * settings and later used to rebuild the string.
 */
using System;
using System.IO;
using Xunit;

namespace CV.MQ.Base.Tests
{
    /// <summary>
    /// Connection lookups; one class, so the server's table is changed by one test at a time.
    /// </summary>
    public class MQInfoTests
    {
        private const string BrokerHost = "failover:(tcp://brokerhost:61617)?transport.timeout=3000";

        [Fact]
        public void LookupComesFromTheServerThenFromTheCache()
        {
            TestSettings.WriteServerTable("101 77 tcp://brokerhost:61617");
            Assert.Equal("tcp://brokerhost:61617", MQInfo.Instance.GetQConnectionString(101));
            // The table is now empty, so the second answer can only come from what the first
            // lookup cached.
            TestSettings.WriteServerTable();
            Assert.Equal("tcp://brokerhost:61617", MQInfo.Instance.GetQConnectionString(101));
        }

        [Fact]
        public void LocalBrokerIsStoredFromTheServerThenBuiltFromSettings()
        {
            TestSettings.WriteServerTable("900 900 " + BrokerHost);
            Assert.Equal(BrokerHost, MQInfo.GetMQConnectionInfo(TestSettings.LocalClientId).connectionString);
            Assert.Equal("900", MQInfo.ReadRegistry(TestSettings.Instance, "MessageQueue", "messagequeueClientId"));
            Assert.Equal("brokerhost", MQInfo.ReadRegistry(TestSettings.Instance, "MessageQueue", "messagequeueHost"));
            Assert.Equal("61617", MQInfo.ReadRegistry(TestSettings.Instance, "MessageQueue", "messagequeueTCPPort"));

            // With the table empty the string is rebuilt: the host comes from MQ_HOST_NAME, which
            // is thishost, and the port 61617 comes from the stored setting.
            TestSettings.WriteServerTable();
            MQConnectInfo local = MQInfo.GetMQConnectionInfo(TestSettings.LocalClientId);
            Assert.StartsWith("failover:(tcp://thishost:61617)?", local.connectionString);
            Assert.Equal(TestSettings.LocalClientId, local.qclientIdServer);
            // With MQ_HOST_NAME cleared, the stored host brokerhost is expected; the finally block
            // puts back thishost, the value TestSettings.Initialize set for the rest of the run.
            Environment.SetEnvironmentVariable("MQ_HOST_NAME", null);
            try
            {
                Assert.StartsWith("failover:(tcp://brokerhost:61617)?", MQInfo.GetMQConnectionInfo(TestSettings.LocalClientId).connectionString);
            }
            finally
            {
                Environment.SetEnvironmentVariable("MQ_HOST_NAME", "thishost");
            }
        }

        [Fact]
        public void ServerClientIsTheBrokerHost()
        {
            TestSettings.WriteServerTable("102 77 tcp://brokerhost:61617");
            Assert.Equal(77, MQInfo.Instance.GetQConnectionServer(102));
        }

        [Fact]
        public void FailedLookupGivesNothingCachesNothingAndLogsTheError()
        {
            TestSettings.WriteServerTable("104 77 tcp://brokerhost:61617");
            // Client 103 is absent from the table, so the string is empty, the server is 0 and
            // error code 1 is logged.
            Assert.Equal(string.Empty, MQInfo.Instance.GetQConnectionString(103));
            Assert.Equal(0, MQInfo.Instance.GetQConnectionServer(103));
            Assert.Contains("Error code [1], string [No message queue connection for client 103]", TestSettings.ReadLog());

            // Now that 103 is in the table the lookup succeeds, which shows the earlier failure
            // left nothing in the cache.
            TestSettings.WriteServerTable("103 77 tcp://brokerhost:61617");
            Assert.Equal("tcp://brokerhost:61617", MQInfo.Instance.GetQConnectionString(103));

            // With the table file deleted, a lookup for a client that was never cached still
            // returns empty.
            File.Delete(Path.Combine(TestSettings.Home, "server.txt"));
            Assert.Equal(string.Empty, MQInfo.Instance.GetQConnectionString(105));
        }

        [Fact]
        public void LocalClientAndInstanceComeFromTheAppManager()
        {
            Assert.Equal(TestSettings.LocalClientId, MQInfo.GetLocalClientId());
            Assert.Equal(TestSettings.Instance, MQInfo.getFocus());
        }
    }
}
