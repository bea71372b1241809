/*
 * Shapes for reading a Firebase error body: an outer error object holds a code, a message and a
 * list of domain/reason/message entries. A small record also pairs a local id with a refresh
 * token.
 */
using System.Collections.Generic;

using Godot;
using Newtonsoft.Json;

namespace Client.Classes
{
    public class FirebaseGeneralError
    {
        [JsonProperty("error", NullValueHandling = NullValueHandling.Ignore)]
        public FirebaseGeneralErrorErrors Error { get; set; }
    }
    public class FirebaseGeneralErrorErrors
    {
        [JsonProperty("errors", NullValueHandling = NullValueHandling.Ignore)]
        public List<ErrorElement> Errors { get; set; }

        /// <summary>
        /// Nullable, so a body with no code leaves this null instead of 0.
        /// </summary>
        [JsonProperty("code", NullValueHandling = NullValueHandling.Ignore)]
        public long? Code { get; set; }

        [JsonProperty("message", NullValueHandling = NullValueHandling.Ignore)]
        public string Message { get; set; }
    }

    public class ErrorElement
    {
        [JsonProperty("domain", NullValueHandling = NullValueHandling.Ignore)]
        public string Domain { get; set; }

        [JsonProperty("reason", NullValueHandling = NullValueHandling.Ignore)]
        public string Reason { get; set; }

        [JsonProperty("message", NullValueHandling = NullValueHandling.Ignore)]
        public string Message { get; set; }
    }

    /// <summary>
    /// Carries only the local id and the refresh token, using the same camelCase keys as
    /// AnonymousUser.
    /// </summary>
    public class UserLocalData
    {
        [JsonProperty("localId", NullValueHandling = NullValueHandling.Ignore)]
        public string LocalId { get; set; }

        [JsonProperty("refreshToken", NullValueHandling = NullValueHandling.Ignore)]
        public string RefreshToken { get; set; }
    }
}
