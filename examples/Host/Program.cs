// The start: does what the Godot engine and the game's scenes do when the game runs, and no more.
// The engine is the stand-in in stubs/Godot; the scenes' nodes are made here, in code.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Client.Classes;
using Client.Global;
using Godot;
using Newtonsoft.Json;

namespace Host
{
    public static class Program
    {
        private const string UserData = "user://userdata.json";

        /// <summary>Arguments: the number of frames to run, then the player's name, if one is given.</summary>
        public static int Main(string[] args)
        {
            var frames = int.Parse(args[0]);
            var name = args.Length > 1 ? args[1] : null;
            if (name != null && Utils.BadWords.Contains(name, StringComparer.OrdinalIgnoreCase))
            {
                GD.Print("The name ", name, " is not allowed.");
                return 1;
            }

            var tree = StartTree();
            var globals = tree.Root.GetNode("global_variables");
            var firebase = tree.Root.GetNode("Firebase");
            var httpRequest = (HTTPRequest)tree.Root.GetNode("HTTPRequest");
            if (name != null)
                globals.Set("player_name", name);

            var saved = SavedUserData();
            if (saved != null)
            {
                GD.Print("Signing in with the saved token");
                firebase.Call("TokenSignIn", saved.RefreshToken, httpRequest);
            }
            else
            {
                GD.Print("Signing in anonymously");
                firebase.Call("SignInAnonymously", httpRequest);
            }
            Finish(tree, httpRequest);
            GD.Print("Player id: ", globals.Get("player_local_id"));

            AddMainScene(tree);
            for (var frame = 0; frame < frames; frame++)
                tree.Iteration();

            var score = CountSpawners(tree, "EnemySpawn");
            GD.Print("enemy spawners: ", score, ", power-up spawners: ", CountSpawners(tree, "PowerUpSpawn"), ", asteroid spawners: ", CountSpawners(tree, "AsteroidsSpawn"));
            if (globals.Get("player_local_id") == null)
            {
                GD.Print("Not signed in: the score is not sent.");
                return 0;
            }

            if (score > (int)globals.Get("player_highest_score"))
            {
                globals.Set("player_highest_score", score);
                firebase.Call("UpdatePlayerScore", httpRequest, score);
                Finish(tree, httpRequest);
            }
            if (name != null)
            {
                firebase.Call("UpdatePlayerName", httpRequest, name);
                Finish(tree, httpRequest);
            }
            httpRequest.Connect("request_completed", new Leaderboard(), "Print");
            firebase.Call("GetScores", httpRequest);
            Finish(tree, httpRequest);
            return 0;
        }

        /// <summary>Adds the autoloads under /root, in the project's order, and the HTTPRequest that the game's scenes use.</summary>
        public static SceneTree StartTree()
        {
            var tree = new SceneTree();
            tree.Root.AddChild(new Utils() { Name = "Utils" });
            tree.Root.AddChild(new GlobalVariables() { Name = "global_variables" });
            tree.Root.AddChild(new Firebase() { Name = "Firebase" });
            tree.Root.AddChild(new HTTPRequest() { Name = "HTTPRequest" });
            return tree;
        }

        /// <summary>The user data that global_variables saved in an earlier session, or null when there is none.</summary>
        public static UserLocalData SavedUserData()
        {
            var file = new File();
            if (!file.FileExists(UserData))
                return null;
            file.Open(UserData, File.ModeFlags.Read);
            var saved = JsonConvert.DeserializeObject<UserLocalData>(file.GetAsText());
            file.Close();
            return saved;
        }

        /// <summary>Runs frames until the HTTPRequest is idle: its request and those that follow from it are done.</summary>
        public static void Finish(SceneTree tree, HTTPRequest httpRequest)
        {
            do
                tree.Iteration();
            while (httpRequest.GetHttpClientStatus() != HTTPClient.Status.Disconnected);
        }

        /// <summary>Adds the main scene: the player, and the endless spawner with a generator on each side.</summary>
        public static void AddMainScene(SceneTree tree)
        {
            var mainScene = new Node2D() { Name = "main_scene" };
            mainScene.AddChild(new Player() { Name = "player" });

            var spawner = new UnlimitedEnemies() { Name = "UnlimitedEnemies" };
            spawner.AddChild(new Position2D() { Name = "LeftEnemiesGen", Position = new Vector2(-300, 0) });
            spawner.AddChild(new Position2D() { Name = "RightEnemiesGen", Position = new Vector2(300, 0) });
            mainScene.AddChild(spawner);

            tree.Root.AddChild(mainScene);
        }

        /// <summary>How many nodes of the main scene are made from the scene registered under this type.</summary>
        public static int CountSpawners(SceneTree tree, string type)
        {
            var scene = (PackedScene)tree.Root.GetNode("Utils").Call("GetSceneByName", type, 0);
            var mainScene = tree.Root.GetNode("main_scene");
            var count = 0;
            for (var i = 0; i < mainScene.GetChildCount(); i++)
                count += mainScene.GetChild(i).Filename == scene.ResourcePath ? 1 : 0;
            return count;
        }
    }

    /// <summary>The player's flight: straight up at a steady speed.</summary>
    public class Player : KinematicBody2D
    {
        private const float Speed = 2000;

        public override void _PhysicsProcess(float delta)
        {
            MoveAndSlide(new Vector2(0, -Speed));
        }
    }

    /// <summary>Prints the leaderboard that GetScores asked for, as the HTTPRequest's request_completed gives it.</summary>
    public class Leaderboard : Godot.Object
    {
        private void Print(int result, int responseCode, string[] headers, byte[] body)
        {
            if (responseCode != 200)
                return;
            GD.Print("Leaderboard:");
            var entries = JsonConvert.DeserializeObject<Dictionary<string, PlayerGameInfo>>(Encoding.ASCII.GetString(body));
            foreach (var entry in entries.Values.OrderByDescending(entry => entry.PlayerScore))
                GD.Print(entry.PlayerScore, " ", entry.Name);
        }
    }
}
