/*
 * Stores H5 member sessions in Redis as JSON strings under caller-supplied keys, sharing one
 * lazily opened connection across all callers.
 */
using System;
using System.Configuration;
using Newtonsoft.Json;
using StackExchange.Redis;
using CydeDex.Model;

namespace CydeDex.Cache
{
    /// <summary>
    /// H5会员会话（Redis）
    /// </summary>
    public static class RedisForH5User
    {
        /// <summary>
        /// The connection is opened on first use of Db, using the Redis app setting, and reused
        /// afterwards.
        /// </summary>
        private static readonly Lazy<ConnectionMultiplexer> connection =
            new Lazy<ConnectionMultiplexer>(() => ConnectionMultiplexer.Connect(ConfigurationManager.AppSettings["Redis"]));

        public static IDatabase Db => connection.Value.GetDatabase();

        /// <summary>
        /// 读取会话中的会员
        /// </summary>
        public static MemberInfo GetH5UserFromRedis(string key)
        {
            string value = Db.StringGet(key);
            return string.IsNullOrEmpty(value) ? null : JsonConvert.DeserializeObject<MemberInfo>(value);
        }

        /// <summary>
        /// 写回会话中的会员，保留原有效期
        /// </summary>
        public static void SetH5UserToRedis(string key, MemberInfo member)
        {
            // The remaining TTL is read before the write and passed as the new expiry, so the
            // session keeps its deadline. A key with no TTL gets none.
            Db.StringSet(key, JsonConvert.SerializeObject(member), Db.KeyTimeToLive(key));
        }
    }
}
