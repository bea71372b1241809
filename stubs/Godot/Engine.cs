// Stand-in for the Godot 3 engine's C# API: values, resources, files and the engine's globals.
// Only the members that the project calls. Scenes are not loaded: a placeholder stands for each.
using System;
using System.IO;

namespace Godot
{
    public struct Vector2
    {
        public float x;

        public float y;

        public Vector2(float x, float y)
        {
            this.x = x;
            this.y = y;
        }

        public static Vector2 operator +(Vector2 left, Vector2 right) => new Vector2(left.x + right.x, left.y + right.y);

        public static Vector2 operator *(Vector2 vector, float scale) => new Vector2(vector.x * scale, vector.y * scale);
    }

    [AttributeUsage(AttributeTargets.Field | AttributeTargets.Property)]
    public class ExportAttribute : Attribute
    {
    }

    public static class GD
    {
        public static void Print(params object[] what) => Console.WriteLine(string.Concat(what));
    }

    public static class OS
    {
        public static string GetName() => OperatingSystem.IsWindows() ? "Windows" : OperatingSystem.IsMacOS() ? "OSX" : "X11";
    }

    /// <summary>Plugins such as B4D exist only in mobile builds, so there are none here.</summary>
    public static class Engine
    {
        public static bool HasSingleton(string name) => false;

        public static Object GetSingleton(string name) => null;
    }

    /// <summary>Placeholder for a scene: its instance is a Position2D that keeps the scene's path.</summary>
    public class PackedScene
    {
        public string ResourcePath { get; set; }

        public Node Instance() => new Position2D() { Filename = ResourcePath };
    }

    public static class ResourceLoader
    {
        public static T Load<T>(string path) where T : class => new PackedScene() { ResourcePath = path } as T;
    }

    /// <summary>A text file; user:// is the user data folder that Godot 3 uses on Linux.</summary>
    public class File
    {
        public enum ModeFlags
        {
            Read = 1,
            Write = 2
        }

        private string path;

        public bool FileExists(string path) => System.IO.File.Exists(Globalize(path));

        public Error Open(string path, ModeFlags flags)
        {
            this.path = Globalize(path);
            if (flags == ModeFlags.Write)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(this.path));
                System.IO.File.WriteAllText(this.path, "");
            }
            return Error.Ok;
        }

        public void StoreString(string text) => System.IO.File.AppendAllText(path, text);

        public string GetAsText() => System.IO.File.ReadAllText(path);

        public void Close()
        {
        }

        private static string Globalize(string path) => path.StartsWith("user://")
            ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "godot", "app_userdata", "Client", path.Substring(7))
            : path;
    }
}
