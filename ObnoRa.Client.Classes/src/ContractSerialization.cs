/*
 * Converts objects with Json.NET to compact JSON, either as a string or as UTF-8 bytes, and back
 * from bytes. Null fields are omitted on output, so a reader sees them as absent and gets the
 * field's default.
 */
using Newtonsoft.Json;
using System.Text;

namespace ObnoRa.Client.Classes
{
    public class ContractSerialization
    {
        public static string SerializeObjectStr(object value)
        {
            if (value == null) return null;
            return JsonConvert.SerializeObject(value, Formatting.None, new JsonSerializerSettings { NullValueHandling = NullValueHandling.Ignore });
        }

        public static byte[] SerializeObject(object value)
        {
            if(value != null)
                return Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(value, Formatting.None, new JsonSerializerSettings { NullValueHandling = NullValueHandling.Ignore }));
            return null;
        }
        /// <summary>
        /// A null or empty array returns default(T), which is null for classes and zero for value
        /// types, without parsing.
        /// </summary>
        public static T DeserializeObject<T>(byte[] value)
        {
            if (value != null && value.Length>0)
                return JsonConvert.DeserializeObject<T>(Encoding.UTF8.GetString(value));
            return default(T);

        }
    }
}
