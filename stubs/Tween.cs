// Stand-in for the tween library (outside code): float and move tweens with a duration and a
// delay, driven by the engine stand-in's frames over Time.time.
using System;
using System.Collections.Generic;
using UnityEngine;

public static class Tween
{
    static readonly List<Tweener> running = new List<Tweener>();
    static Runner runner;

    /// <summary>
    /// Animates a float from 0 to 1 (or the value given to To) over duration seconds, after delay.
    /// </summary>
    public static FloatTween Value(float duration, float delay)
    {
        return new FloatTween(duration, delay);
    }

    public static MoveTween Move(Transform transform, float duration, float delay)
    {
        return new MoveTween(transform, duration, delay);
    }

    /// <summary>
    /// Stops the tweens of that target; their OnComplete is not called.
    /// </summary>
    public static void Stop(object target)
    {
        running.RemoveAll(t => t.target == target);
    }

    public abstract class Tweener
    {
        internal object target;
        readonly float duration;
        readonly float delay;
        float startTime;
        bool begun;
        Action onComplete;

        protected Tweener(float duration, float delay)
        {
            this.duration = duration;
            this.delay = delay;
        }

        public Tweener Target(object target)
        {
            this.target = target;
            return this;
        }

        public Tweener OnComplete(Action onComplete)
        {
            this.onComplete = onComplete;
            return this;
        }

        public Tweener Tags(string tags)
        {
            return this;
        }

        public Tweener Start()
        {
            startTime = Time.time;
            running.Add(this);
            if (runner == null)
                runner = new GameObject("Tween").AddComponent<Runner>();
            return this;
        }

        protected virtual void Begin()
        {
        }

        protected abstract void Apply(float progress);

        /// <summary>
        /// Tells whether the tween has ended.
        /// </summary>
        internal bool Step()
        {
            float elapsed = Time.time - startTime - delay;
            if (elapsed < 0)
                return false;
            if (!begun)
            {
                begun = true;
                Begin();
            }
            float progress = duration <= 0 ? 1 : Mathf.Clamp01(elapsed / duration);
            Apply(progress);
            if (progress < 1)
                return false;
            onComplete?.Invoke();
            return true;
        }
    }

    public class FloatTween : Tweener
    {
        float end = 1;
        Action<float> onUpdate;

        internal FloatTween(float duration, float delay) : base(duration, delay)
        {
        }

        public FloatTween To(float end)
        {
            this.end = end;
            return this;
        }

        public FloatTween OnUpdate(Action<float> onUpdate)
        {
            this.onUpdate = onUpdate;
            return this;
        }

        protected override void Apply(float progress)
        {
            onUpdate?.Invoke(end * progress);
        }
    }

    /// <summary>
    /// Moves a RectTransform's anchoredPosition from where it stands when the delay ends. The
    /// scripts ask only for such anchored moves, so Anchored changes nothing here.
    /// </summary>
    public class MoveTween : Tweener
    {
        readonly RectTransform transform;
        Vector3 from;
        Vector3 to;

        internal MoveTween(Transform transform, float duration, float delay) : base(duration, delay)
        {
            this.transform = (RectTransform)transform;
            target = transform;
        }

        public MoveTween Anchored
        {
            get { return this; }
        }

        public MoveTween To(Vector3 to)
        {
            this.to = to;
            return this;
        }

        protected override void Begin()
        {
            from = transform.anchoredPosition;
        }

        protected override void Apply(float progress)
        {
            transform.anchoredPosition = Vector3.Lerp(from, to, progress);
        }
    }

    class Runner : MonoBehaviour
    {
        void Update()
        {
            foreach (Tweener tween in running.ToArray())
                if (running.Contains(tween) && tween.Step())
                    running.Remove(tween);
        }

        void OnDestroy()
        {
            running.Clear();
        }
    }
}
