// Stand-in for the Unity engine (not Unity): the frame loop that Unity's player runs, for the
// host's part, and Time over the real clock. Not a Unity API.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;

namespace UnityEngine
{
    public static class Time
    {
        /// <summary>
        /// Seconds of the real clock at the start of this frame.
        /// </summary>
        public static float time { get; internal set; }

        /// <summary>
        /// Seconds since the previous frame, at most a third of a second, as Unity's
        /// maximumDeltaTime keeps it.
        /// </summary>
        public static float deltaTime { get; internal set; }
    }

    /// <summary>
    /// Runs frames as the player does: Start before a behaviour's first Update, Update, coroutines,
    /// the end-of-frame coroutines, then the objects destroyed during the frame. The first frame
    /// sends OnApplicationPause(false), as a player does at startup.
    /// </summary>
    public static class FrameLoop
    {
        internal static readonly List<GameObject> objects = new List<GameObject>();
        internal static readonly List<Object> destroyQueue = new List<Object>();
        internal static long pass;
        internal static bool quitRequested;
        static readonly Stopwatch clock = Stopwatch.StartNew();
        static bool startupSent;

        public static void RunFrame()
        {
            pass++;
            float now = (float)clock.Elapsed.TotalSeconds;
            Time.deltaTime = Math.Min(now - Time.time, 1f / 3);
            Time.time = now;

            foreach (MonoBehaviour behaviour in Behaviours())
                if (behaviour.enabledState && !behaviour.started && !behaviour.destroyed)
                {
                    behaviour.started = true;
                    behaviour.SendMessage("Start");
                }
            if (!startupSent)
            {
                startupSent = true;
                Pause(false);
            }
            foreach (MonoBehaviour behaviour in Behaviours())
                if (behaviour.enabledState && behaviour.started && !behaviour.destroyed)
                    behaviour.SendMessage("Update");
            foreach (MonoBehaviour behaviour in Behaviours())
                behaviour.StepCoroutines(false);

            pass++;
            foreach (MonoBehaviour behaviour in Behaviours())
                behaviour.StepCoroutines(true);

            while (destroyQueue.Count > 0)
            {
                Object obj = destroyQueue[0];
                destroyQueue.RemoveAt(0);
                DestroyNow(obj);
            }
        }

        /// <summary>
        /// Runs frames until the condition holds, the time limit passes or Application.Quit is
        /// called; tells whether the condition holds.
        /// </summary>
        public static bool RunUntil(Func<bool> condition, float seconds)
        {
            Stopwatch limit = Stopwatch.StartNew();
            while (!condition() && limit.Elapsed.TotalSeconds < seconds && !quitRequested)
            {
                RunFrame();
                Thread.Sleep(5);
            }
            return condition();
        }

        public static void Pause(bool paused)
        {
            foreach (MonoBehaviour behaviour in Behaviours())
                if (behaviour.awoken && !behaviour.destroyed)
                    behaviour.SendMessage("OnApplicationPause", paused);
        }

        /// <summary>
        /// Sends OnApplicationQuit, then destroys every object, leaving an empty scene.
        /// </summary>
        public static void Quit()
        {
            foreach (MonoBehaviour behaviour in Behaviours())
                if (behaviour.awoken && !behaviour.destroyed)
                    behaviour.SendMessage("OnApplicationQuit");
            foreach (GameObject gameObject in objects.ToArray())
                DestroyNow(gameObject);
            destroyQueue.Clear();
            startupSent = false;
            quitRequested = false;
        }

        static List<MonoBehaviour> Behaviours()
        {
            return objects.ToArray().SelectMany(o => o.components.OfType<MonoBehaviour>()).ToList();
        }

        static void DestroyNow(Object obj)
        {
            if (obj.destroyed)
                return;
            if (obj is GameObject gameObject)
            {
                foreach (Transform child in gameObject.transform.children.ToArray())
                    DestroyNow(child.gameObject);
                foreach (Component component in gameObject.components.ToArray())
                    DestroyNow(component);
                gameObject.transform.parent?.children.Remove(gameObject.transform);
                objects.Remove(gameObject);
            }
            else if (obj is Component component)
            {
                (component as MonoBehaviour)?.Destroyed();
                component.gameObject.components.Remove(component);
            }
            obj.destroyed = true;
        }
    }
}
