using System.Collections.Generic;
using System.Linq;
using System.Text;
using Client.Classes;
using Client.Global;
using Godot;
using Host;
using Newtonsoft.Json;
using Xunit;

namespace Client.Tests
{
    /// <summary>Sign-in, scores and the bad-word list: a Firebase node in a tree with global_variables, as the start builds it.</summary>
    public class FirebaseTests
    {
        /// <summary>
        /// xUnit makes a new instance for each test, so each test gets a fresh tree and session,
        /// while the saved user data stays from test to test.
        /// </summary>
        private readonly SceneTree tree = Program.StartTree();

        private Node Globals => tree.Root.GetNode("global_variables");

        private Firebase Firebase => (Firebase)tree.Root.GetNode("Firebase");

        private HTTPRequest Http => (HTTPRequest)tree.Root.GetNode("HTTPRequest");

        [Fact]
        public void SignInAnonymouslySetsTheSessionSavesTheTokenAndTheEntry()
        {
            // The name and score are set before the sign-in, and the test expects the sign-in to
            // write them as this user's entry.
            var id = SignInAnonymously("Ann", 1012);

            Assert.NotEmpty((string)Globals.Get("access_token"));
            Assert.Equal(id, Program.SavedUserData().LocalId);
            Assert.NotEmpty(Program.SavedUserData().RefreshToken);
            AssertEntry(id, "Ann", 1012);
        }

        [Fact]
        public void TokenSignInGivesTheSameUserANewToken()
        {
            var id = SignInAnonymously("Dan", 0);
            var token = Globals.Get("access_token");
            // The id is cleared so that the next assertion shows TokenSignIn set it again, and
            // that it is not left over from the first sign-in.
            Globals.Set("player_local_id", null);

            TokenSignIn(Program.SavedUserData().RefreshToken);

            Assert.Equal(id, Globals.Get("player_local_id"));
            Assert.NotEqual(token, Globals.Get("access_token"));
        }

        [Fact]
        public void TokenSignInFallsBackToANewUserForAnUnknownTokenButNotForADisabledUser()
        {
            var id = SignInAnonymously("Eve", 0);

            // An unknown refresh token is expected to end in a fresh anonymous user: the id is
            // set, but differs from Eve's.
            TokenSignIn("unknown");
            Assert.NotNull(Globals.Get("player_local_id"));
            Assert.NotEqual(id, Globals.Get("player_local_id"));

            // The user that the fallback made is disabled. Its refresh token, which that sign-in
            // saved, is read next and should then be refused with no new user made, so the id
            // stays null.
            StandIn.Firebase.DisableUser((string)Globals.Get("player_local_id"));
            var refreshToken = Program.SavedUserData().RefreshToken;
            Globals.Set("player_local_id", null);
            TokenSignIn(refreshToken);
            Assert.Null(Globals.Get("player_local_id"));
        }

        [Fact]
        public void GetScoresGivesTheTop20ByScore()
        {
            // This makes 21 users with scores 1 to 21. The top 20 should keep score 21 and drop
            // score 1.
            var ids = Enumerable.Range(1, 21).Select(score => SignInAnonymously("seed", score)).ToList();

            var leaderboard = Leaderboard();

            Assert.Equal(20, leaderboard.Count);
            Assert.Contains(ids.Last(), leaderboard.Keys);
            Assert.DoesNotContain(ids.First(), leaderboard.Keys);
        }

        [Fact]
        public void UpdatePlayerScoreStoresTheCurrentNameAndTheNewScore()
        {
            var id = SignInAnonymously("Ann", 0);
            // The name changes after the sign-in, so the entry shows whether UpdatePlayerScore
            // reads the current player_name.
            Globals.Set("player_name", "Bea");

            Firebase.Call("UpdatePlayerScore", Http, 1055);
            Program.Finish(tree, Http);

            AssertEntry(id, "Bea", 1055);
        }

        [Fact]
        public void UpdatePlayerNameStoresTheNewNameAndTheHighScore()
        {
            var id = SignInAnonymously("Ann", 1066);

            Firebase.Call("UpdatePlayerName", Http, "Cy");
            Program.Finish(tree, Http);

            AssertEntry(id, "Cy", 1066);
        }

        [Fact]
        public void StartRefusesAListedNameInAnyCase()
        {
            // Main checks the name against Utils.BadWords ignoring case, and returns 1 before it
            // builds a tree or signs in.
            Assert.Equal(1, Program.Main(new[] { "1", "Anal" }));
        }

        private string SignInAnonymously(string name, int highScore)
        {
            Globals.Set("player_name", name);
            Globals.Set("player_highest_score", highScore);
            Firebase.SignInAnonymously(Http);
            Program.Finish(tree, Http);
            return (string)Globals.Get("player_local_id");
        }

        private void TokenSignIn(string refreshToken)
        {
            Firebase.Call("TokenSignIn", refreshToken, Http);
            Program.Finish(tree, Http);
        }

        /// <summary>The scores that GetScores asks for, as its HTTPRequest's request_completed gives them.</summary>
        private Dictionary<string, PlayerGameInfo> Leaderboard()
        {
            // The awaiter is attached before the request. EmitSignal completes it inside Finish's
            // frames, so GetResult already holds the arguments afterwards without an await, and
            // index 3 is the body.
            var completed = Http.ToSignal(Http, "request_completed");
            Firebase.Call("GetScores", Http);
            Program.Finish(tree, Http);
            return JsonConvert.DeserializeObject<Dictionary<string, PlayerGameInfo>>(Encoding.ASCII.GetString((byte[])completed.GetResult()[3]));
        }

        private void AssertEntry(string id, string name, int score)
        {
            // A missing id throws KeyNotFoundException here, because the entry must be among the
            // scores that GetScores returns.
            var entry = Leaderboard()[id];
            Assert.Equal((name, score), (entry.Name, entry.PlayerScore));
        }
    }
}
