using System.Text.Json;
using System.Text.Json.Serialization;

namespace FTM.Sync.Shared
{
    public static class JsonExtensions
    {
        private static readonly JsonSerializerOptions Options = new JsonSerializerOptions
        {
            ReferenceHandler = ReferenceHandler.IgnoreCycles
        };

        /// <summary>
        /// JSON text of an object for the logs; null for null or when it cannot be serialized.
        /// </summary>
        public static string ToJson(this object value)
        {
            if (value == null)
                return null;

            try
            {
                return JsonSerializer.Serialize(value, value.GetType(), Options);
            }
            catch
            {
                return null;
            }
        }
    }
}
