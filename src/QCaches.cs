using ApiMsg;
using System;
using System.Collections.Concurrent;
using System.Runtime.Caching;

namespace CV.MQ.Base
{
    /// <summary>
    /// In memory cache of matcher initializations and message queue connection info per client.
    /// </summary>
    public class QMatcherCache
    {
        /// <summary>
        /// The singleton uses double-checked locking; the lock is taken only while instance is
        /// still null.
        /// </summary>
        private static QMatcherCache instance = null;
        private static object lockObj = new Object();
        private MemoryCache qCache;
        private int cacheDurationInMins;

        public static QMatcherCache Instance
        {
            get
            {
                if (instance == null)
                {
                    lock (lockObj)
                    {
                        if (instance == null)
                        {
                            instance = new QMatcherCache();
                        }
                    }
                }

                return instance;
            }
        }

        private QMatcherCache()
        {
            qCache = new MemoryCache("QMatcherCache");
            // Every entry in this cache expires an absolute 5 minutes after it is added, no matter
            // how often it is read.
            cacheDurationInMins = 5;
        }

        /// <summary>
        /// Method to check if we already have initiated the matchers for a client id and subscription type.
        /// </summary>
        /// <param name="clientId">Client id of the windows client for which matchers need to be checked</param>
        /// <param name="subscriptionType">qsubscription type for which we need to check </param>
        /// <returns>Boolean indicating whether matchers are initialized for the client id and subscription type</returns>
        public bool CheckIfMatcherInitializedForSubscriptionType(int clientId, SubscriptionType subscriptionType)
        {
            // Gives keys such as "42|SomeType", separate from the "MQConnectString_42" keys kept
            // in the same MemoryCache.
            string cacheKey = clientId.ToString() + "|" + subscriptionType.ToString();

            if (null != qCache.Get(cacheKey))
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Method to update the matcher initialization cache
        /// </summary>
        /// <param name="clientId">Client Id for which matchers have been updated</param>
        /// <param name="subscriptionType">qsubscription type for whch cache needs to be checked</param>
        public void UpdateMatcherInitializedForSubscriptionType(int clientId, SubscriptionType subscriptionType)
        {
            var policy = new CacheItemPolicy();
            policy.AbsoluteExpiration = DateTime.Now.AddMinutes(cacheDurationInMins);

            string cacheKey = clientId.ToString() + "|" + subscriptionType.ToString();

            // MemoryCache.Add does nothing when the key is already present, so a second update
            // leaves the original expiry in place.
            qCache.Add(new CacheItem(cacheKey, subscriptionType), policy);
        }

        /// <summary>
        /// Method to retrieve the queue connection string for a client
        /// </summary>
        /// <param name="clientId">Id of the client for which connection string is needed</param>
        /// <returns>MQConnectInfo object if present in cache, null otherwise</returns>
        internal MQConnectInfo GetMessageQueueConnectionString(int clientId)
        {
            string cacheKey = String.Format("MQConnectString_{0}", clientId);
            object obj = qCache.Get(cacheKey);
            // The type check guards against a different value stored under the same key.
            if (obj != null && obj is MQConnectInfo)
            {
                return obj as MQConnectInfo;
            }
            return null;
        }

        /// <summary>
        /// Method to store the queue connection string for a client
        /// </summary>
        /// <param name="clientId">Client Id for which M.Q connect info is being stored</param>
        /// <param name="mqConnectInfo">M.Q connect info for the client</param>
        internal void AddMessageQueueConnectionString(int clientId, MQConnectInfo mqConnectInfo)
        {
            var policy = new CacheItemPolicy();
            policy.AbsoluteExpiration = DateTime.Now.AddMinutes(cacheDurationInMins);

            string cacheKey = String.Format("MQConnectString_{0}", clientId);

            // Add does not replace an existing entry; a fresh value takes effect only after the
            // old one expires.
            qCache.Add(new CacheItem(cacheKey, mqConnectInfo), policy);
        }

    }

    /// <summary>
    /// In memory cache to store the C# message strings of subscription enums
    /// </summary>
    public class QEnumCache
    {
        private static QEnumCache instance = null;
        private static object lockObj = new Object();
        private ConcurrentDictionary<SubscriptionType, string> qCache;
        private object lockCacheObject;

        public static QEnumCache Instance
        {
            get
            {
                if (instance == null)
                {
                    lock (lockObj)
                    {
                        if (instance == null)
                        {
                            instance = new QEnumCache();
                        }
                    }
                }

                return instance;
            }
        }

        private QEnumCache()
        {
            qCache = new ConcurrentDictionary<SubscriptionType, string>();
            lockCacheObject = new object();
        }

        /// <summary>
        /// Method to fetch c# string value of a subscription Type enum
        /// </summary>
        /// <param name="subscriptionType">Subscription type</param>
        /// <returns></returns>
        public string GetStringForType(SubscriptionType subscriptionType)
        {
            string enumValue = string.Empty;
            // On a miss two threads can both compute the string; AddOrUpdate under the lock makes
            // the last writer win, and both results are the same value.
            if (!qCache.TryGetValue(subscriptionType, out enumValue))
            {
                enumValue = XmlManagedMsg.UtilClass.GetStringValue(subscriptionType.GetType(), subscriptionType.ToString());
                lock (lockCacheObject)
                {
                    enumValue = qCache.AddOrUpdate(subscriptionType, enumValue, (key, oldVal) => { return enumValue; });
                }
            }
            return enumValue;
        }
    }
}
