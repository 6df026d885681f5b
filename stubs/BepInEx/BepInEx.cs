// Stand-in for BepInEx (the mod loader): plug-in attribute and base class, paths, main-thread helper.
using System;
using System.Collections.Concurrent;
using System.ComponentModel;
using System.IO;
using System.Reflection;
using System.Threading;
using BepInEx.Configuration;
using BepInEx.Logging;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        public string GUID { get; }
        public string Name { get; }
        public Version Version { get; }
        public BepInPlugin(string GUID, string Name, string Version) { this.GUID = GUID; this.Name = Name; this.Version = System.Version.TryParse(Version, out var v) ? v : null; }
    }

    public abstract class BaseUnityPlugin : UnityEngine.MonoBehaviour
    {
        public ConfigFile Config { get; }
        protected ManualLogSource Logger { get; }

        protected BaseUnityPlugin()
        {
            var meta = GetType().GetCustomAttribute<BepInPlugin>()
                ?? throw new InvalidOperationException($"{GetType().FullName} inherits from BaseUnityPlugin but has no BepInPlugin attribute.");
            Logger = BepInEx.Logging.Logger.CreateLogSource(meta.Name);
            // This stub passes saveOnInit as true, so a missing .cfg is written at once. BepInEx
            // passes false and writes the file only once the first Bind saves.
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, meta.GUID + ".cfg"), true, meta);
        }
    }

    public static class Paths
    {
        // The host may point this elsewhere before the plug-in starts.
        public static string ConfigPath { get; set; } = Path.Combine(Directory.GetCurrentDirectory(), "BepInEx", "config");
    }

    // Work queued here runs on the host's thread at the start of each UnityEngine.StubHost.Step.
    public sealed class ThreadingHelper : ISynchronizeInvoke
    {
        public static ThreadingHelper Instance { get; } = new ThreadingHelper();
        public static ISynchronizeInvoke SynchronizingObject => Instance;
        private static readonly ConcurrentQueue<Call> Queue = new ConcurrentQueue<Call>();
        private static readonly ManualLogSource Log = Logging.Logger.CreateLogSource("ThreadingHelper");
        private static Thread _mainThread;

        static ThreadingHelper() => UnityEngine.StubHost.BeforeStep += RunQueued;

        public void StartSyncInvoke(Action action) => Queue.Enqueue(new Call(action, null));
        /// <summary>
        /// In this stub this is always true, even on the host's thread. In BepInEx it is true only
        /// off the main thread.
        /// </summary>
        public bool InvokeRequired => true;
        public IAsyncResult BeginInvoke(Delegate method, object[] args) { var c = new Call(method, args); Queue.Enqueue(c); return c; }
        public object EndInvoke(IAsyncResult result) { result.AsyncWaitHandle.WaitOne(); return ((Call)result).Result; }
        public object Invoke(Delegate method, object[] args) => Thread.CurrentThread == _mainThread ? method.DynamicInvoke(args) : EndInvoke(BeginInvoke(method, args));

        private static void RunQueued()
        {
            _mainThread = Thread.CurrentThread;
            for (int n = Queue.Count; n > 0 && Queue.TryDequeue(out var call); n--)
            {
                try { call.Result = call.Method.DynamicInvoke(call.Args); }
                catch (Exception e) { Log.LogError(e.InnerException ?? e); }
                finally { call.Done.Set(); }
            }
        }

        private sealed class Call : IAsyncResult
        {
            public readonly Delegate Method; public readonly object[] Args; public object Result;
            public readonly ManualResetEvent Done = new ManualResetEvent(false);
            public Call(Delegate method, object[] args) { Method = method; Args = args; }
            public bool IsCompleted => Done.WaitOne(0);
            public WaitHandle AsyncWaitHandle => Done;
            public object AsyncState => null;
            public bool CompletedSynchronously => false;
        }
    }

    public static class UnityInput
    {
        public static InputSystem Current { get; } = new InputSystem();
        public sealed class InputSystem
        {
            public UnityEngine.KeyCode[] SupportedKeyCodes => Enum.GetValues<UnityEngine.KeyCode>();
        }
    }
}
