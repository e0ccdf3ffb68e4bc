/*
 * Immutable bundle of a description, signing key, base URL and channel, set once by the
 * constructor and exposed through get-only properties.
 */
namespace TalvoNix.Mobile.SDK
{
    public class Environment
    {
        public string HmacKey { get; }
        public string BaseUrl { get; }
        public string Channel { get; }
        public string Description { get; }

        public Environment(string description, string hmacKey, string baseUrl, string channel) {
            HmacKey = hmacKey;
            BaseUrl = baseUrl;
            Channel = channel;
            Description = description;
        }
    }
}
