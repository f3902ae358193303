/*
 * Converts [DataContract] classes to and from JSON text through a new DataContractJsonSerializer
 * on each call, with UTF-8 on both sides.
 */
using System.IO;
using System.Runtime.Serialization.Json;
using System.Text;

namespace Torvetia.Core.Services
{
    /// <summary>JSON на класовете с [DataContract] (манифест, лиценз, отговори на сървъра).</summary>
    internal static class Json
    {
        public static T Read<T>(string json) where T : class
        {
            // Null input is treated as empty text before it is deserialized.
            using (var ms = new MemoryStream(Encoding.UTF8.GetBytes(json ?? "")))
                return (T)new DataContractJsonSerializer(typeof(T)).ReadObject(ms);
        }

        public static string Write<T>(T value) where T : class
        {
            using (var ms = new MemoryStream())
            {
                new DataContractJsonSerializer(typeof(T)).WriteObject(ms, value);
                // The serializer writes UTF-8 bytes, which are decoded back into a string here.
                return Encoding.UTF8.GetString(ms.ToArray());
            }
        }
    }
}
