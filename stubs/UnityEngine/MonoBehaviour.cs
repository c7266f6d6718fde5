// Stand-in for the Unity engine (not Unity): behaviours, Unity's messages (sent by reflection,
// private methods too) and coroutines. A coroutine runs at once up to its first yield, then once a
// frame; it stops when its object is deactivated or destroyed, and a stopped enumerator started
// again resumes where it stood.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    /// <summary>
    /// Setting enabled calls Refresh, which sends Awake, OnEnable and OnDisable as the state
    /// changes, and Destroyed sends OnDisable and OnDestroy; each MonoBehaviour keeps its own
    /// coroutine list, which FrameLoop steps through StepCoroutines.
    /// </summary>
    public class Behaviour : Component
    {
        bool isEnabled = true;

        public bool enabled
        {
            get { return isEnabled; }
            set
            {
                isEnabled = value;
                Refresh();
            }
        }

        internal virtual void Refresh()
        {
        }
    }

    public class MonoBehaviour : Behaviour
    {
        internal bool awoken;
        internal bool enabledState;
        internal bool started;
        readonly List<Coroutine> coroutines = new List<Coroutine>();

        /// <summary>
        /// Awake on the first activation, then OnEnable or OnDisable as the state changes.
        /// </summary>
        internal override void Refresh()
        {
            if (destroyed)
                return;
            if (!awoken && gameObject.activeInHierarchy)
            {
                awoken = true;
                SendMessage("Awake");
            }
            bool wanted = awoken && enabled && gameObject.activeInHierarchy;
            if (wanted && !enabledState)
            {
                enabledState = true;
                SendMessage("OnEnable");
            }
            else if (!wanted && enabledState)
            {
                enabledState = false;
                SendMessage("OnDisable");
            }
            if (!gameObject.activeInHierarchy)
                coroutines.Clear();
        }

        internal void Destroyed()
        {
            if (enabledState)
            {
                enabledState = false;
                SendMessage("OnDisable");
            }
            if (awoken)
                SendMessage("OnDestroy");
            coroutines.Clear();
        }

        internal void SendMessage(string message, params object[] args)
        {
            MethodInfo method = FindMethod(message, args.Length);
            if (method == null)
                return;
            try
            {
                method.Invoke(this, args);
            }
            catch (TargetInvocationException e)
            {
                Debug.LogException(e.InnerException);
            }
        }

        MethodInfo FindMethod(string methodName, int parameterCount)
        {
            for (Type type = GetType(); type != typeof(MonoBehaviour); type = type.BaseType)
            {
                MethodInfo method = type.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)
                    .FirstOrDefault(m => m.Name == methodName && m.GetParameters().Length == parameterCount);
                if (method != null)
                    return method;
            }
            return null;
        }

        public Coroutine StartCoroutine(IEnumerator routine)
        {
            return Run(new Coroutine(routine, null));
        }

        public Coroutine StartCoroutine(string methodName)
        {
            MethodInfo method = FindMethod(methodName, 0);
            // If no method has this name, method is null and this line throws a
            // NullReferenceException, whereas Unity logs an error and starts nothing.
            return Run(new Coroutine((IEnumerator)method.Invoke(this, null), methodName));
        }

        public void StopCoroutine(IEnumerator routine)
        {
            coroutines.RemoveAll(c => c.routine == routine);
        }

        public void StopCoroutine(string methodName)
        {
            coroutines.RemoveAll(c => c.methodName == methodName);
        }

        Coroutine Run(Coroutine coroutine)
        {
            if (!gameObject.activeInHierarchy)
            {
                Debug.Log("Coroutine couldn't be started because the game object '" + name + "' is inactive!");
                return null;
            }
            coroutines.Add(coroutine);
            Step(coroutine);
            return coroutine;
        }

        void Step(Coroutine coroutine)
        {
            coroutine.steppedInPass = FrameLoop.pass;
            bool more;
            try
            {
                more = coroutine.routine.MoveNext();
            }
            catch (Exception e)
            {
                Debug.LogException(e);
                more = false;
            }
            if (!more)
            {
                coroutines.Remove(coroutine);
                return;
            }
            coroutine.wait = coroutine.routine.Current;
            if (coroutine.wait is WaitForSeconds seconds)
                coroutine.resumeAt = Time.time + seconds.seconds;
        }

        /// <summary>
        /// Resumes the coroutines whose wait is over: null and WaitForSeconds in the frame's
        /// coroutine pass, WaitForEndOfFrame in its end pass. None is resumed twice in one pass.
        /// </summary>
        internal void StepCoroutines(bool endOfFrame)
        {
            foreach (Coroutine coroutine in coroutines.ToArray())
            {
                if (!coroutines.Contains(coroutine) || coroutine.steppedInPass == FrameLoop.pass)
                    continue;
                bool ready;
                // Any other yielded value, a nested Coroutine included, resumes on the next frame
                // here, whereas Unity waits until a yielded Coroutine or AsyncOperation has
                // finished.
                if (coroutine.wait is WaitForEndOfFrame)
                    ready = endOfFrame;
                else if (coroutine.wait is WaitForSeconds)
                    ready = !endOfFrame && Time.time >= coroutine.resumeAt;
                else
                    ready = !endOfFrame;
                if (ready)
                    Step(coroutine);
            }
        }
    }

    public class YieldInstruction
    {
    }

    public sealed class Coroutine : YieldInstruction
    {
        internal readonly IEnumerator routine;
        internal readonly string methodName;
        internal object wait;
        internal float resumeAt;
        internal long steppedInPass;

        internal Coroutine(IEnumerator routine, string methodName)
        {
            this.routine = routine;
            this.methodName = methodName;
        }
    }

    public sealed class WaitForSeconds : YieldInstruction
    {
        internal readonly float seconds;

        public WaitForSeconds(float seconds)
        {
            this.seconds = seconds;
        }
    }

    public sealed class WaitForEndOfFrame : YieldInstruction
    {
    }

    [AttributeUsage(AttributeTargets.Field)]
    public sealed class HideInInspector : Attribute
    {
    }
}
