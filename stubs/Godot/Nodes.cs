// Stand-in for the Godot 3 engine's C# API: the scene tree, its nodes and its frame loop. Only the
// members that the project calls, behaving as Godot 3 does where the project relies on it.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;

namespace Godot
{
    public class Node : Object
    {
        private readonly List<Node> children = new List<Node>();

        private Node parent;

        private bool ready;

        public string Name { get; set; }

        /// <summary>The path of the scene that this node was made from.</summary>
        public string Filename { get; set; }

        internal SceneTree Tree { get; private set; }

        public virtual void _Ready()
        {
        }

        public virtual void _PhysicsProcess(float delta)
        {
        }

        /// <summary>The engine's own work for this node in each frame, after the physics step.</summary>
        internal virtual void Process(float delta)
        {
        }

        /// <summary>Adds the node; in the tree, its _Ready runs, after those of its children.</summary>
        public void AddChild(Node node)
        {
            node.parent = this;
            children.Add(node);
            if (Tree != null)
                node.Enter(Tree);
        }

        public Node GetParent() => parent;

        public int GetChildCount() => children.Count;

        public Node GetChild(int idx) => children[idx];

        /// <summary>Follows a path of names, from /root when it starts with a slash; null when missing.</summary>
        public Node GetNode(string path)
        {
            var node = this;
            var names = path.Split('/', StringSplitOptions.RemoveEmptyEntries).AsEnumerable();
            if (path.StartsWith("/"))
            {
                while (node.parent != null)
                    node = node.parent;
                if (names.First() != node.Name)
                    return null;
                names = names.Skip(1);
            }
            foreach (var name in names)
                node = node?.children.Find(c => c.Name == name);
            return node;
        }

        internal void Enter(SceneTree tree)
        {
            Tree = tree;
            foreach (var child in children.ToArray())
                child.Enter(tree);
            if (!ready)
            {
                ready = true;
                _Ready();
            }
        }

        internal IEnumerable<Node> Subtree() => children.ToArray().SelectMany(c => c.Subtree()).Prepend(this);
    }

    public class Node2D : Node
    {
        public Vector2 Position { get; set; }

        public Vector2 GlobalPosition => GetParent() is Node2D parent ? parent.GlobalPosition + Position : Position;
    }

    public class Position2D : Node2D
    {
    }

    public class KinematicBody2D : Node2D
    {
        public Vector2 MoveAndSlide(Vector2 linearVelocity)
        {
            Position += linearVelocity * SceneTree.PhysicsStep;
            return linearVelocity;
        }
    }

    public class Timer : Node
    {
        private float timeLeft;

        private bool running;

        public float WaitTime { get; set; } = 1;

        public bool OneShot { get; set; }

        public void Start()
        {
            timeLeft = WaitTime;
            running = true;
        }

        internal override void Process(float delta)
        {
            if (!running)
                return;
            timeLeft -= delta;
            if (timeLeft < 0)
            {
                // A repeating timer goes on with its wait time as it is now.
                if (OneShot)
                    running = false;
                else
                    timeLeft += WaitTime;
                EmitSignal("timeout");
            }
        }
    }

    public class HTTPClient
    {
        public enum Method
        {
            Get = 0,
            Post = 2,
            Patch = 8
        }

        public enum Status
        {
            Disconnected = 0,
            Requesting = 6
        }
    }

    /// <summary>
    /// Sends its request for real and emits request_completed (result, response code, headers,
    /// body) from the frame loop once it is done. A busy node refuses a second request.
    /// </summary>
    public class HTTPRequest : Node
    {
        private const int CantConnect = 2;

        private static readonly HttpClient Client = new HttpClient();

        private Task<(int result, int responseCode, string[] headers, byte[] body)> pending;

        public Error Request(string url, string[] customHeaders, bool sslValidateDomain, HTTPClient.Method method, string requestData)
        {
            if (pending != null)
                return Error.Busy;
            var message = new HttpRequestMessage(new HttpMethod(method.ToString().ToUpperInvariant()), url);
            if (!string.IsNullOrEmpty(requestData))
                message.Content = new StringContent(requestData, Encoding.UTF8, "application/json");
            pending = Send(message);
            return Error.Ok;
        }

        public HTTPClient.Status GetHttpClientStatus() => pending == null ? HTTPClient.Status.Disconnected : HTTPClient.Status.Requesting;

        private static async Task<(int, int, string[], byte[])> Send(HttpRequestMessage message)
        {
            try
            {
                using var response = await Client.SendAsync(message);
                var headers = response.Headers.Concat(response.Content.Headers).Select(h => $"{h.Key}: {string.Join(", ", h.Value)}").ToArray();
                return (0, (int)response.StatusCode, headers, await response.Content.ReadAsByteArrayAsync());
            }
            catch (Exception)
            {
                return (CantConnect, 0, Array.Empty<string>(), Array.Empty<byte>());
            }
        }

        internal override void Process(float delta)
        {
            if (pending == null || !pending.IsCompleted)
                return;
            var (result, responseCode, headers, body) = pending.Result;
            pending = null;
            EmitSignal("request_completed", result, responseCode, headers, body);
        }
    }

    /// <summary>The root of the nodes, and the frame loop that the engine runs.</summary>
    public class SceneTree
    {
        public const float PhysicsStep = 1f / 60;

        public Node Root { get; } = new Node() { Name = "root" };

        public SceneTree()
        {
            Root.Enter(this);
        }

        /// <summary>One frame: the physics step, then timers and requests, then deferred calls.</summary>
        public void Iteration()
        {
            var nodes = Root.Subtree().ToList();
            foreach (var node in nodes)
                node._PhysicsProcess(PhysicsStep);
            foreach (var node in nodes)
                node.Process(PhysicsStep);
            Object.FlushDeferred();
        }
    }
}
