// Stand-in for the Godot 3 engine's C# API: Godot.Object's calls by name, signals and deferred
// calls, as the engine gives them to scripts. Only the members that the project calls.
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace Godot
{
    public enum Error
    {
        Ok = 0,
        Busy = 44
    }

    public class Object
    {
        private const BindingFlags Members = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;

        private static readonly Queue<(Object target, string method, object[] args)> Deferred = new Queue<(Object, string, object[])>();

        private readonly List<(string signal, Object target, string method, SignalAwaiter awaiter)> connections = new List<(string, Object, string, SignalAwaiter)>();

        /// <summary>Calls a script method by name, private ones too; its exceptions reach the caller.</summary>
        public object Call(string method, params object[] args)
        {
            var info = GetType().GetMethod(method, Members);
            if (info == null)
            {
                Console.Error.WriteLine($"Invalid call. Nonexistent function '{method}' in {GetType().Name}.");
                return null;
            }
            return info.Invoke(this, BindingFlags.DoNotWrapExceptions, null, args, null);
        }

        public void CallDeferred(string method, params object[] args)
        {
            Deferred.Enqueue((this, method, args));
        }

        public object Get(string property)
        {
            var field = GetType().GetField(property, Members);
            return field != null ? field.GetValue(this) : GetType().GetProperty(property, Members)?.GetValue(this);
        }

        public void Set(string property, object value)
        {
            var field = GetType().GetField(property, Members);
            if (field != null)
                field.SetValue(this, value);
            else
                GetType().GetProperty(property, Members)?.SetValue(this, value);
        }

        public Error Connect(string signal, Object target, string method)
        {
            // A repeated connection is added again and called once per copy, whereas Godot refuses
            // a duplicate connection with an error.
            connections.Add((signal, target, method, null));
            return Error.Ok;
        }

        public void EmitSignal(string signal, params object[] args)
        {
            var receivers = connections.FindAll(c => c.signal == signal);
            connections.RemoveAll(c => c.signal == signal && c.awaiter != null);
            foreach (var (_, target, method, awaiter) in receivers)
            {
                if (awaiter != null)
                    awaiter.Complete(args);
                else
                    target.Call(method, args);
            }
        }

        /// <summary>Awaits the next emission of the source's signal; the await gives its arguments.</summary>
        public SignalAwaiter ToSignal(Object source, string signal)
        {
            var awaiter = new SignalAwaiter();
            source.connections.Add((signal, this, null, awaiter));
            return awaiter;
        }

        /// <summary>Runs the calls deferred so far, and those that they defer; the frame's end.</summary>
        internal static void FlushDeferred()
        {
            while (Deferred.Count > 0)
            {
                var (target, method, args) = Deferred.Dequeue();
                target.Call(method, args);
            }
        }
    }

    public class SignalAwaiter : INotifyCompletion
    {
        private object[] result;

        private Action continuation;

        public bool IsCompleted { get; private set; }

        public SignalAwaiter GetAwaiter() => this;

        public object[] GetResult() => result;

        public void OnCompleted(Action continuation) => this.continuation = continuation;

        internal void Complete(object[] args)
        {
            result = args;
            IsCompleted = true;
            continuation?.Invoke();
        }
    }
}
