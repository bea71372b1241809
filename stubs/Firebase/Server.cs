// Stand-in for Firebase Authentication (anonymous sign-up, refresh-token exchange) and the Realtime
// Database's REST API, listening on 127.0.0.1: only the calls that the game makes. Users, tokens and
// scores are kept in a JSON file, so that a later start still knows them.
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace FirebaseStandIn
{
    public class Server
    {
        private readonly HttpListener listener = new HttpListener();

        private readonly string dataFile;

        private readonly Data data;

        /// <summary>Arguments: the port to listen on at 127.0.0.1, and the data file.</summary>
        public static void Main(string[] args)
        {
            new Server(args[1]).Start(int.Parse(args[0]));
            Console.WriteLine($"Firebase stand-in listening on http://127.0.0.1:{args[0]}/");
            Thread.Sleep(Timeout.Infinite);
        }

        public Server(string dataFile)
        {
            this.dataFile = dataFile;
            data = File.Exists(dataFile) ? JsonConvert.DeserializeObject<Data>(File.ReadAllText(dataFile)) : new Data();
        }

        public void Start(int port)
        {
            listener.Prefixes.Add($"http://127.0.0.1:{port}/");
            listener.Start();
            new Thread(() =>
            {
                while (true)
                    Handle(listener.GetContext());
            }) { IsBackground = true }.Start();
        }

        /// <summary>Disables a user, as the Firebase console does: its refresh token is refused from then on.</summary>
        public void DisableUser(string localId)
        {
            lock (data)
            {
                data.Users[localId].Disabled = true;
                Save();
            }
        }

        private void Handle(HttpListenerContext context)
        {
            var request = context.Request;
            int status;
            object answer;
            try
            {
                var body = new StreamReader(request.InputStream).ReadToEnd();
                lock (data)
                    (status, answer) = Answer(request.HttpMethod, request.Url.AbsolutePath, request.QueryString, body);
            }
            catch (Exception e)
            {
                (status, answer) = Refuse(e.Message);
            }
            var bytes = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(answer));
            context.Response.StatusCode = status;
            context.Response.ContentType = "application/json";
            context.Response.OutputStream.Write(bytes);
            context.Response.Close();
        }

        private (int, object) Answer(string method, string path, NameValueCollection query, string body)
        {
            if (path.StartsWith("/identitytoolkit.googleapis.com/") || path.StartsWith("/securetoken.googleapis.com/"))
            {
                // Any non-empty key is accepted here, unlike Firebase, which refuses a key that
                // does not belong to the project.
                if (string.IsNullOrEmpty(query["key"]))
                    return Refuse("API key not valid. Please pass a valid API key.");
                return path.EndsWith("/accounts:signUp") ? SignUp() : Token((string)JObject.Parse(body)["refresh_token"]);
            }
            // Every database call here needs an id token that this server handed out. Firebase
            // instead lets the database's security rules decide.
            if (!data.IdTokens.ContainsKey(query["auth"] ?? ""))
                return (401, new { error = "Permission denied" });
            if (method == "GET" && path == "/scores.json")
                return (200, Top(query["orderBy"].Trim('"'), int.Parse(query["limitToLast"])));
            if (method == "PATCH" && path.StartsWith("/scores") && path.EndsWith(".json"))
                return (200, Update(path, JObject.Parse(body)));
            return (404, new { error = "Not found" });
        }

        private (int, object) SignUp()
        {
            var localId = Guid.NewGuid().ToString("N");
            data.Users[localId] = new User() { RefreshToken = Guid.NewGuid().ToString("N") };
            return (200, new { kind = "identitytoolkit#SignupNewUserResponse", idToken = NewIdToken(localId), refreshToken = data.Users[localId].RefreshToken, expiresIn = "3600", localId });
        }

        private (int, object) Token(string refreshToken)
        {
            var (localId, user) = data.Users.FirstOrDefault(u => u.Value.RefreshToken == refreshToken);
            if (user == null)
                return Refuse("INVALID_REFRESH_TOKEN");
            if (user.Disabled)
                return Refuse("USER_DISABLED");
            return (200, new { expires_in = "3600", token_type = "Bearer", refresh_token = refreshToken, id_token = NewIdToken(localId), user_id = localId, project_id = "local" });
        }

        /// <summary>The last entries when ordered by the child's value: the highest ones.</summary>
        private JObject Top(string child, int limitToLast)
        {
            return new JObject(data.Scores.Properties().OrderBy(entry => (double?)entry.Value[child] ?? 0).TakeLast(limitToLast));
        }

        /// <summary>Firebase's update: each child named in the body is replaced, the others stay.</summary>
        private JObject Update(string path, JObject body)
        {
            var node = data.Scores;
            if (path != "/scores.json")
            {
                var id = path["/scores/".Length..^".json".Length];
                node = data.Scores[id] as JObject ?? (JObject)(data.Scores[id] = new JObject());
            }
            // Here a null value is stored as null, where Firebase deletes that child, and a name
            // containing slashes stays a single child, where Firebase reads it as a deeper path.
            foreach (var child in body.Properties())
                node[child.Name] = child.Value;
            Save();
            return body;
        }

        /// <summary>
        /// The id token is a random string that never expires here, even though the answer says
        /// 3600. Firebase's id tokens are signed tokens that expire after an hour.
        /// </summary>
        private string NewIdToken(string localId)
        {
            var idToken = Guid.NewGuid().ToString("N");
            data.IdTokens[idToken] = localId;
            Save();
            return idToken;
        }

        private static (int, object) Refuse(string message) => (400, new { error = new { code = 400, message } });

        private void Save() => File.WriteAllText(dataFile, JsonConvert.SerializeObject(data));

        private class User
        {
            public string RefreshToken;

            public bool Disabled;
        }

        private class Data
        {
            public Dictionary<string, User> Users = new Dictionary<string, User>();

            /// <summary>The local id of each id token handed out.</summary>
            public Dictionary<string, string> IdTokens = new Dictionary<string, string>();

            public JObject Scores = new JObject();
        }
    }
}
