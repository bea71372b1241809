/*
 * Maps a sign-in token response onto one object and accepts both camelCase and snake_case field
 * names. The snake_case keys and localId use write-only setters that forward into the shared
 * properties, so either spelling of a token, expiry or user id ends up in the same place.
 * Newtonsoft also leaves properties without a getter out when the object is serialized.
 */
using Godot;
using Newtonsoft.Json;

namespace Client.Classes
{
    public class AnonymousUser
    {
        [JsonProperty(PropertyName = "kind", NullValueHandling = NullValueHandling.Ignore)]
        public string Kind { get; set; }

        [JsonProperty(PropertyName = "idToken", NullValueHandling = NullValueHandling.Ignore)]
        public string IdToken { get; set; }

        [JsonProperty(PropertyName = "refreshToken", NullValueHandling = NullValueHandling.Ignore)]
        public string RefreshToken { get; set; }

        [JsonProperty(PropertyName = "expiresIn", NullValueHandling = NullValueHandling.Ignore)]
        public string ExpiresIn { get; set; }

        /// <summary>
        /// Forwards into UserId. If a payload carries both localId and user_id, whichever one the
        /// reader meets last wins.
        /// </summary>
        [JsonProperty(PropertyName = "localId", NullValueHandling = NullValueHandling.Ignore)]
        public string LocalId { set => UserId = value; }

        [JsonProperty(PropertyName = "project_id", NullValueHandling = NullValueHandling.Ignore)]
        public string ProjectId { get; set; }

        [JsonProperty(PropertyName = "user_id", NullValueHandling = NullValueHandling.Ignore)]
        public string UserId { get; set; }

        [JsonProperty(PropertyName = "expires_in", NullValueHandling = NullValueHandling.Ignore)]
        public string TokenExpiresIn { set => ExpiresIn = value; }

        [JsonProperty(PropertyName = "token_type", NullValueHandling = NullValueHandling.Ignore)]
        public string TokenType { get; set; }

        [JsonProperty(PropertyName = "refresh_token", NullValueHandling = NullValueHandling.Ignore)]
        public string TokenRefreshToken { set => RefreshToken = value; }

        [JsonProperty(PropertyName = "id_token", NullValueHandling = NullValueHandling.Ignore)]
        public string TokenIdToken { set => IdToken = value; }
    }
}
