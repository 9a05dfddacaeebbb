/*
 * These tests exercise the shared singletons QMatcherCache and QEnumCache, and the
 * NotifierLogger's debug log. The cache test checks that a matcher is remembered for each pair of
 * client and subscription type. The logger test writes lines from two threads and reads the log
 * back. The assertions expect a per-thread job ID that is 0 when unset, "###" for an unset user,
 * and that lines above the configured level are left out.
 */
using ApiMsg;
using System;
using System.Threading;
using Xunit;

namespace CV.MQ.Base.Tests
{
    /// <summary>
    /// Matcher and enum caches and the debug log.
    /// </summary>
    public class CacheAndLoggerTests
    {
        [Fact]
        public void MatcherInitializationIsRememberedPerClientAndType()
        {
            QMatcherCache cache = QMatcherCache.Instance;
            // Client 201 must not have been marked by another test, because the cache instance is
            // shared.
            Assert.False(cache.CheckIfMatcherInitializedForSubscriptionType(201, SubscriptionType.Alarm));
            cache.UpdateMatcherInitializedForSubscriptionType(201, SubscriptionType.Alarm);
            Assert.True(cache.CheckIfMatcherInitializedForSubscriptionType(201, SubscriptionType.Alarm));
            Assert.False(cache.CheckIfMatcherInitializedForSubscriptionType(202, SubscriptionType.Alarm));
            Assert.False(cache.CheckIfMatcherInitializedForSubscriptionType(201, SubscriptionType.Event));
        }

        [Fact]
        public void TypeStringIsTheMessageName()
        {
            Assert.Equal("EventNotification", QEnumCache.Instance.GetStringForType(SubscriptionType.Event));
        }

        [Fact]
        public void DebugLinesAreFilteredByLevelAndCarryUserAndJob()
        {
            // The log file is appended to across runs, so a unique marker ties each assertion to
            // this run's lines.
            string marker = Guid.NewGuid().ToString("N");
            NotifierLogger logger = new NotifierLogger();
            Thread other = new Thread(() =>
            {
                ThreadSpecific.JobId = 4242;
                logger.DebugLvl("Other", 1, "other {0}", marker);
            });
            other.Start();
            other.Join();
            logger.DebugLvl("Shown", 1, "unset user {0}", marker);
            ThreadSpecific.UserName = "alice";
            logger.DebugLvl("Shown", 1, "alice {0}", marker);
            ThreadSpecific.UserName = null;
            // This line is hidden only while the configured level is below 2; with MQ_LOG_LEVEL
            // unset, the stub gives level 1.
            logger.DebugLvl("Hidden", 2, "hidden {0}", marker);
            logger.LogException("Failed", new InvalidOperationException("broken " + marker));

            string log = TestSettings.ReadLog();
            Assert.Contains("[4242] [###] [Other] other " + marker, log);
            Assert.Contains("[0] [###] [Shown] unset user " + marker, log);
            Assert.Contains("[alice] [Shown] alice " + marker, log);
            Assert.DoesNotContain("hidden " + marker, log);
            Assert.Contains("[Failed] Exception Message [broken " + marker + "]", log);
        }
    }
}
