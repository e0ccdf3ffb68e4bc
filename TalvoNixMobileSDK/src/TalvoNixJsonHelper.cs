/*
 * Shared Json.NET settings that skip null values when writing and ignore unknown JSON members when
 * reading.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace TalvoNix.Mobile.SDK
{
    public class TalvoNixJsonHelper
    {

        public static readonly JsonSerializerSettings JsonSettings =
            new JsonSerializerSettings
            {
                NullValueHandling = NullValueHandling.Ignore,
                MissingMemberHandling = MissingMemberHandling.Ignore,
            };
    }
}
