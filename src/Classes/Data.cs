/*
 * Models the database payload as a map of string keys to player entries, each holding a name and a
 * score.
 */
using Godot;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
namespace Client.Classes
{
    // FirebaseDatabase Data
    public class Data
    {
        [JsonProperty("scores", NullValueHandling = NullValueHandling.Ignore)]
        public Dictionary<String, PlayerGameInfo> Scores { get; set; }

    }

    public class PlayerGameInfo
    {
        [JsonProperty("name", NullValueHandling = NullValueHandling.Ignore)]
        public String Name { get; set; }

        /// <summary>
        /// This is a plain int, so an entry with no score key deserializes as 0.
        /// </summary>
        [JsonProperty("score", NullValueHandling = NullValueHandling.Ignore)]
        public int PlayerScore { get; set; }


    }
}
