/*
 * Groups settings fixed at construction (URL, channel endpoint, key, user, error text) with two
 * that stay writable afterwards: EnableDebugLogging and Headers.
 */
using System.Collections.Generic;

namespace TalvoNix.Mobile.SDK
{
    /// <summary>
    /// Holds the endpoints, signing key, user and error text that TalvoNixRestService reads each
    /// time it builds a request.
    /// </summary>
    public class TalvoNixConfigManagerService
    {
        public bool EnableDebugLogging = false;
        /// <summary>
        /// Each entry is added to the default headers of every new HttpClient the REST service
        /// builds, so a name HttpClient rejects makes client creation throw.
        /// </summary>
        public Dictionary<string, string> Headers { get; set; } = new Dictionary<string, string>();

        public TalvoNixConfigManagerService(string baseUrl, string channelEndpoint, string hmacKey, TalvoNixUser user, string userFacingErrorMessage, bool enableDebugLogging)
        {
            BaseUrl = baseUrl;
            ChannelEndpoint = channelEndpoint;
            HmacKey = hmacKey;
            User = user;
            UserFacingErrorMessage = userFacingErrorMessage;
            EnableDebugLogging = enableDebugLogging;
        }

        public string HmacKey
        {
            get;
        }

        public string BaseUrl
        {
            get;
        }

        /// <summary>
        /// The REST service drops its last 8 characters and appends "/conversations", so it must be
        /// at least 8 characters long.
        /// </summary>
        public string ChannelEndpoint
        {
            get;
        }

        public TalvoNixUser User
        {
            get;
        }

        public string UserFacingErrorMessage {
            get;
        }
    }
}
