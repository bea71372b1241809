namespace Client.Global
{
    using Godot;
    using Newtonsoft.Json;
    using Classes;

    /// <summary>
    /// Autoload node at /root/global_variables that holds the player's session, read and written by
    /// name by the Firebase node.
    /// </summary>
    public class GlobalVariables : Node
    {
        public string access_token;

        public string player_local_id;

        public int player_highest_score;

        public string player_name = "";

        /// <summary>
        /// Saves the user id and refresh token, so that a later session can sign in again.
        /// </summary>
        public void userdata_save(string localId, string refreshToken)
        {
            var file = new File();

            file.Open("user://userdata.json", File.ModeFlags.Write);
            file.StoreString(JsonConvert.SerializeObject(new UserLocalData() { LocalId = localId, RefreshToken = refreshToken }));
            file.Close();
        }
    }
}
