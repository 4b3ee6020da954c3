// Stand-in for the tweening and text libraries the game ships (DOTween, TextMeshPro): the members the
// plug-ins call, as plain state.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace DG.Tweening
{
    public delegate T DOGetter<out T>();
    public delegate void DOSetter<in T>(T value);

    public enum Ease
    {
        Linear,
        OutBack
    }

    // A tween applied over time by the frame loop; Kill stops it.
    public partial class Tween
    {
        internal static readonly List<Tween> Active = new List<Tween>();

        public object Target;
        public Ease ease;
        private readonly float _duration;
        private float _elapsed;
        private readonly Action<float> _apply;

        static Tween() => EngineLoop.BeforeUpdate += Step;

        internal Tween(object target, float duration, Action<float> apply)
        {
            Target = target;
            _duration = duration;
            _apply = apply;
            Active.Add(this);
        }

        // A tween set to independent update runs on unscaled time, so it plays while the game is paused.
        private static void Step()
        {
            foreach (Tween t in Active.ToArray())
            {
                if (!Active.Contains(t)) continue;
                t._elapsed += t.IsIndependentUpdate ? Time.unscaledDeltaTime : Time.deltaTime;
                t._apply(t._duration <= 0f ? 1f : Mathf.Clamp01(t._elapsed / t._duration));
                if (t._elapsed >= t._duration) t.Kill();
            }
        }

        public bool IsIndependentUpdate;

        public Tween SetUpdate(bool isIndependentUpdate)
        {
            IsIndependentUpdate = isIndependentUpdate;
            return this;
        }

        public Tween SetEase(Ease value)
        {
            // The ease is only stored, and Step always interpolates linearly; DOTween shapes a
            // tween's progress by its ease, so OutBack overshoots the end value before settling.
            ease = value;
            return this;
        }

        public void Kill(bool complete = false)
        {
            if (complete) _apply(1f);
            Active.Remove(this);
        }
    }

    public static partial class DOTween
    {
        public static Tween To(DOGetter<Color> getter, DOSetter<Color> setter, Color endValue, float duration)
        {
            Color start = getter();
            return new Tween(null, duration, t => setter(new Color(Mathf.Lerp(start.r, endValue.r, t), Mathf.Lerp(start.g, endValue.g, t),
                Mathf.Lerp(start.b, endValue.b, t), Mathf.Lerp(start.a, endValue.a, t))));
        }
    }

    public static partial class ShortcutExtensions
    {
        public static Tween DOScale(this Transform target, Vector3 endValue, float duration)
        {
            Vector3 start = target.localScale;
            return new Tween(target, duration, t => target.localScale = start + (endValue - start) * t);
        }

        public static int DOKill(this Component target, bool complete = false)
        {
            List<Tween> tweens = Tween.Active.FindAll(t => ReferenceEquals(t.Target, target));
            foreach (Tween t in tweens) t.Kill(complete);
            return tweens.Count;
        }
    }
}

namespace TMPro
{
    public partial class TextMeshProUGUI : UnityEngine.UI.Graphic
    {
        public string text;
    }
}
