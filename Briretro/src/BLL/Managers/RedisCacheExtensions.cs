/*
 * Stores and reads arbitrary objects in Redis as binary-formatted byte strings. Set serializes
 * through Serialize, and both Get overloads deserialize what it wrote.
 */
using System.IO;
using System.Runtime.Serialization.Formatters.Binary;
using StackExchange.Redis;

namespace Briretro.BLL.Managers
{
    public static class RedisCacheExtensions
    {
        public static object Get(this IDatabase cache, string key)
        {
            byte[] bytes = cache.StringGet(key);
            // A key with no value gives null bytes and therefore a null result.
            if (bytes == null)
            {
                return null;
            }
            using (var stream = new MemoryStream(bytes))
            {
                return new BinaryFormatter().Deserialize(stream);
            }
        }

        public static T Get<T>(this IDatabase cache, string key)
        {
            var value = cache.Get(key);
            // A missing key gives default(T). A stored value of another type throws
            // InvalidCastException.
            return value == null ? default(T) : (T)value;
        }

        public static void Set(this IDatabase cache, string key, object value)
        {
            // Written without an expiry. The value's type must be marked serializable for the
            // formatter to accept it.
            cache.StringSet(key, value.Serialize());
        }

        public static byte[] Serialize(this object value)
        {
            using (var stream = new MemoryStream())
            {
                new BinaryFormatter().Serialize(stream, value);
                return stream.ToArray();
            }
        }
    }
}
