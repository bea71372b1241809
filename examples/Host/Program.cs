// The start: does what the Godot engine and the game's scenes do when the game runs, and no more.
// The engine is the stand-in in stubs/Godot; the scenes' nodes are made here, in code.
using Client.Global;
using Godot;

namespace Host
{
    public static class Program
    {
        /// <summary>Arguments: the number of frames to run.</summary>
        public static int Main(string[] args)
        {
            var frames = int.Parse(args[0]);
            var tree = StartTree();

            AddMainScene(tree);
            for (var frame = 0; frame < frames; frame++)
                tree.Iteration();

            GD.Print("enemy spawners: ", CountSpawners(tree, "EnemySpawn"), ", power-up spawners: ", CountSpawners(tree, "PowerUpSpawn"), ", asteroid spawners: ", CountSpawners(tree, "AsteroidsSpawn"));
            return 0;
        }

        /// <summary>Adds the autoloads under /root, in the project's order.</summary>
        public static SceneTree StartTree()
        {
            var tree = new SceneTree();
            tree.Root.AddChild(new Utils() { Name = "Utils" });
            return tree;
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
}
