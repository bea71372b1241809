/*
 * Talks to Firebase Authentication and the Realtime Database over REST through a Godot HTTPRequest
 * node that the caller passes in. _Ready builds the sign-up and token-refresh URLs and looks up
 * the global_variables node, and every other method depends on both. A successful sign-in writes
 * the ID token and user id into the globals and hands the user id and refresh token to
 * userdata_save. The database calls then read access_token back and send it as the auth query
 * parameter. Each method sends one request and awaits request_completed on that same node, so
 * calls that share a node must run one after another.
 */
namespace Client.Global
{
    using Godot;
    using Newtonsoft.Json;
    using Classes;
    using System;
    using System.Collections.Generic;
    using System.Text;

    public class Firebase : Node
    {
        /// <summary>
        /// Base URL of the Realtime Database. If FIREBASE_DB is unset the value is null, which
        /// concatenates as empty, so the database URLs become bare paths.
        /// </summary>
        protected static string FireBaseDB { get; set; } = Environment.GetEnvironmentVariable("FIREBASE_DB");

        /// <summary>
        /// Appended as the key query parameter on both auth URLs. If the variable is unset,
        /// interpolation leaves the key empty.
        /// </summary>
        protected static string APIKey { get; set; } = Environment.GetEnvironmentVariable("FIREBASE_API_KEY");

        /// <summary>What comes before the sign-in services' hosts: a local emulator's address, or https://.</summary>
        protected static string AuthHost { get; set; } = Environment.GetEnvironmentVariable("FIREBASE_AUTH_HOST") ?? "https://";

        /// <summary>
        /// Decodes response bodies to strings. Any byte outside ASCII decodes as '?'.
        /// </summary>
        private ASCIIEncoding AsciiDecode { get; set; }

        private string SignInURL { get; set; }

        private string TokenSignInURL { get; set; }

        /// <summary>
        /// Holds the last successful auth response. The score and name methods read its UserId, so
        /// they need a prior sign-in, or they throw NullReferenceException and only print it.
        /// </summary>
        private AnonymousUser UserLoginData { get; set; }

        /// <summary>
        /// Autoload node that holds the tokens, the player name and the highest score, shared with
        /// the rest of the game.
        /// </summary>
        private Node Globals { get; set; }

        public override void _Ready()
        {
            this.SignInURL = $"{Firebase.AuthHost}identitytoolkit.googleapis.com/v1/accounts:signUp?key={Firebase.APIKey}";
            this.TokenSignInURL = $"{Firebase.AuthHost}securetoken.googleapis.com/v1/token?key={Firebase.APIKey}";
            this.AsciiDecode = new ASCIIEncoding();

            this.Globals = GetNode("/root/global_variables");
        }

        /// <summary>
        /// Creates a new anonymous account, stores its tokens, and then uploads the locally stored
        /// best score under the new user id. Because the method is async void, nothing reaches the
        /// caller, and every exception is printed here.
        /// </summary>
        public async void SignInAnonymously(HTTPRequest httpRequest)
        {
            try
            {
                // Sign-up is refused until IsVerified has been set. The exception is caught below
                // and only printed.
                if (!VerificationState.IsVerified)
                {
                    throw new Exception("You have to verify your Purchase For More Information , Check The Documentation");
                }
                // returnSecureToken asks the service to include the ID and refresh tokens in the
                // response body.
                var payload = new Dictionary<string, bool>
                {
                    { "returnSecureToken", true }
                };

                httpRequest.Request(this.SignInURL, null, false, HTTPClient.Method.Post, JsonConvert.SerializeObject(payload));

                // The awaited signal arguments are result, response code, headers and body, which
                // is why index 1 is tested and index 3 is decoded.
                var response = await ToSignal(httpRequest, "request_completed");

                if ((int)response[1] == 200)
                {
                    this.UserLoginData = JsonConvert.DeserializeObject<AnonymousUser>(this.AsciiDecode.GetString((byte[])response[3]));

                    this.Globals.Set("access_token", this.UserLoginData.IdToken);
                    this.Globals.Set("player_local_id", this.UserLoginData.UserId);
                    this.Globals.Call("userdata_save", new object[] { this.UserLoginData.UserId, this.UserLoginData.RefreshToken });

                    // int.Parse throws FormatException for a non-integer player_highest_score.
                    // That lands in the catch after the tokens have already been saved.
                    this.SavePlayerScore(httpRequest, int.Parse(this.Globals.Get("player_highest_score").ToString()), this.Globals.Get("player_name").ToString());
                }
                else
                {
                    var jsonResponse = JsonConvert.DeserializeObject<FirebaseGeneralError>(this.AsciiDecode.GetString((byte[])response[3]));

                    GD.Print(jsonResponse.Error.Message);
                }
            }
            catch(Exception e)
            {
                GD.Print(e.Message, " SignInAnonymously catch");
            }
        }

        /// <summary>
        /// Exchanges a stored refresh token for a new ID token. On failure it falls back to
        /// creating a fresh anonymous account.
        /// </summary>
        private async void TokenSignIn(string refreshToken, HTTPRequest httpRequest)
        {
            try
            {
                var payload = new Dictionary<string, string>()
                {
                    { "grant_type", "refresh_token" },
                    { "refresh_token", refreshToken }
                };

                httpRequest.Request(this.TokenSignInURL, null, false, HTTPClient.Method.Post, JsonConvert.SerializeObject(payload));

                var response = await ToSignal(httpRequest, "request_completed");

                if ((int)response[1] == 200)
                {
                    this.UserLoginData = JsonConvert.DeserializeObject<AnonymousUser>(this.AsciiDecode.GetString((byte[])response[3]));

                    this.Globals.Set("access_token", this.UserLoginData.IdToken);
                    this.Globals.Set("player_local_id", this.UserLoginData.UserId);
                    this.Globals.Call("userdata_save", new object[] { this.UserLoginData.UserId, this.UserLoginData.RefreshToken });
                }
                else
                {
                    var jsonResponse = JsonConvert.DeserializeObject<FirebaseGeneralError>(this.AsciiDecode.GetString((byte[])response[3]));

                    // Any error other than USER_DISABLED, such as an invalid refresh token, starts
                    // a new sign-up on the same node, which is free again because
                    // request_completed has fired. A disabled user stays signed out.
                    if(!jsonResponse.Error.Message.Contains("USER_DISABLED"))
                    {
                        this.SignInAnonymously(httpRequest);
                    }

                    GD.Print(jsonResponse.Error.Message);
                }
            }
            catch(Exception e)
            {
                GD.Print(e.Message, "TokenSignIn Catch");
            }           
        }

        private async void GetScores(HTTPRequest httpRequest)
        {
            try
            {
                var accessToken = this.Globals.Get("access_token").ToString();

                // orderBy needs the child name as a quoted JSON string. Combined with
                // limitToLast=20, the query returns the entries with the 20 largest score values.
                var url = FireBaseDB + $"/scores.json?orderBy=\"score\"&limitToLast=20&auth={accessToken}";

                httpRequest.Request(url, null, false, HTTPClient.Method.Get, "");

                var response = await ToSignal(httpRequest, "request_completed");

                if((int)response[1] != 200)
                {
                    GD.Print(this.AsciiDecode.GetString((byte[])response[3]));
                }
            }
            catch(Exception e)
            {
                GD.Print(e.Message, " GetScore Catch");
            }
        }

        /// <summary>
        /// The PATCH body is an object with one key, the user id, so only that child of /scores is
        /// created or replaced and other players' entries stay as they are.
        /// </summary>
        private async void SavePlayerScore(HTTPRequest httpRequest, int score, string name)
        {
            try
            {
                var accessToken = this.Globals.Get("access_token").ToString();

                var payload = new Dictionary<string, PlayerGameInfo>()
                {
                    { this.UserLoginData.UserId, new PlayerGameInfo() { Name = name, PlayerScore = score } }
                };

                var jsonParams = JsonConvert.SerializeObject(payload);

                GD.Print(jsonParams);

                var url = $"/scores.json?auth={accessToken}";

                httpRequest.Request(FireBaseDB + url, null, false, HTTPClient.Method.Patch, jsonParams);

                var response = await ToSignal(httpRequest, "request_completed");

                if ((int)response[1] == 200)
                {
                    GD.Print("Player Score Save : ", this.AsciiDecode.GetString((byte[])response[3]));
                }
                else
                {
                    GD.Print(this.AsciiDecode.GetString((byte[])response[3]));
                }
            }
            catch(Exception e)
            {
                GD.Print(e.Message, " SaveScore Catch");
            }
        }

        /// <summary>
        /// A PATCH at /scores/{uid} merges the given fields into that player's entry. The name is
        /// reread from the globals so it stays current.
        /// </summary>
        private async void UpdatePlayerScore(HTTPRequest httpRequest, int score)
        {
            try
            {
                var accessToken = this.Globals.Get("access_token").ToString();

                var jsonParams = JsonConvert.SerializeObject(new PlayerGameInfo()
                {
                    Name = this.Globals.Get("player_name").ToString(),
                    PlayerScore = score
                });

                var url = $"/scores/{this.UserLoginData.UserId}.json?auth={accessToken}";

                httpRequest.Request(FireBaseDB + url, null, false, HTTPClient.Method.Patch, jsonParams);

                var response = await ToSignal(httpRequest, "request_completed");

                if ((int)response[1] == 200)
                {
                    GD.Print("Score Update : ", this.AsciiDecode.GetString((byte[])response[3]));
                }
                else
                {
                    GD.Print(this.AsciiDecode.GetString((byte[])response[3]));
                }
            }
            catch(Exception e)
            {
                GD.Print(e.Message, " SaveScore Catch");
            }
        }

        /// <summary>
        /// The stored best score goes along with the new name. int.Parse throws on a non-integer
        /// value, and the exception is caught below.
        /// </summary>
        private async void UpdatePlayerName(HTTPRequest httpRequest, string name)
        {
            try
            {
                var accessToken = this.Globals.Get("access_token").ToString();

                var jsonParams = JsonConvert.SerializeObject(new PlayerGameInfo()
                {
                    Name = name,
                    PlayerScore = int.Parse(this.Globals.Get("player_highest_score").ToString())
                });

                var url = $"/scores/{this.UserLoginData.UserId}.json?auth={accessToken}";

                httpRequest.Request(FireBaseDB + url, null, false, HTTPClient.Method.Patch, jsonParams);

                var response = await ToSignal(httpRequest, "request_completed");

                if ((int)response[1] == 200)
                {
                    GD.Print("Name Update : ", this.AsciiDecode.GetString((byte[])response[3]));
                }
                else
                {
                    GD.Print(this.AsciiDecode.GetString((byte[])response[3]));
                }
            }
            catch(Exception e)
            {
                GD.Print(e.Message, " SaveScore Catch");
            }
        }
    }
}
