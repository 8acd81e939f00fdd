// Stand-in for Steamworks.NET's callback dispatch: Callback<T> registrations receive the results that the lobby
// service posts, when SteamAPI.RunCallbacks runs (the game calls it each frame).
using System;
using System.Collections.Generic;

namespace Steamworks
{
    public sealed class Callback<T> : IDisposable where T : struct
    {
        public delegate void DispatchDelegate(T param);

        private static readonly List<Callback<T>> Registered = new List<Callback<T>>();
        private event DispatchDelegate Dispatched;

        public Callback(DispatchDelegate func)
        {
            Dispatched += func;
            Register();
        }

        public bool IsRegistered { get; private set; }

        public static Callback<T> Create(DispatchDelegate func) => new Callback<T>(func);

        public void Register(DispatchDelegate func)
        {
            Dispatched += func;
            Register();
        }

        public void Unregister()
        {
            Registered.Remove(this);
            IsRegistered = false;
        }

        public void Dispose() => Unregister();

        private void Register()
        {
            if (IsRegistered) return;
            Registered.Add(this);
            IsRegistered = true;
        }

        internal static void Deliver(T value)
        {
            foreach (Callback<T> callback in Registered.ToArray())
                if (callback.IsRegistered) callback.Dispatched?.Invoke(value);
        }
    }

    public static class SteamAPI
    {
        private static readonly Queue<Action> Pending = new Queue<Action>();

        public static bool IsRunning { get; private set; }

        /// <summary>
        /// Always returns true here, whereas the real SteamAPI.Init returns false when Steam is not
        /// running.
        /// </summary>
        public static bool Init()
        {
            IsRunning = true;
            return true;
        }

        public static void Shutdown()
        {
            IsRunning = false;
            Pending.Clear();
        }

        /// <summary>Delivers every result posted so far.</summary>
        public static void RunCallbacks()
        {
            // Delivers only results this process posted, unlike Steam; results posted during this
            // pass wait for the next call.
            int count = Pending.Count;
            for (int i = 0; i < count && Pending.Count > 0; i++) Pending.Dequeue()();
        }

        internal static void Post<T>(T value) where T : struct => Pending.Enqueue(() => Callback<T>.Deliver(value));
    }
}
