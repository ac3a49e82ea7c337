// Stand-in for DOTween (DG.Tweening), so that the screen can run here without it: a tween moves the Transform over its
// duration in the frame loop, linearly, and calls OnComplete at its end. Only the members that the project's code calls.
using System;
using System.Collections;
using UnityEngine;

namespace DG.Tweening
{
    public enum Ease
    {
        Linear
    }

    public class Tweener
    {
        private Action onComplete;

        public Tweener SetEase(Ease ease) => this;

        public Tweener OnComplete(Action action)
        {
            onComplete = action;
            return this;
        }

        internal Tweener Run(Vector3 from, Vector3 to, float duration, Action<Vector3> apply)
        {
            PlayerLoop.Schedule(new Coroutine(Play(from, to, duration, apply)));
            return this;
        }

        private IEnumerator Play(Vector3 from, Vector3 to, float duration, Action<Vector3> apply)
        {
            var start = Time.time;
            float t;
            do
            {
                yield return null;
                t = Math.Min(1f, (Time.time - start) / duration);
                apply(Vector3.Lerp(from, to, t));
            } while (t < 1f);
            onComplete?.Invoke();
        }
    }

    public static class ShortcutExtensions
    {
        public static Tweener DOMove(this Transform target, Vector3 endValue, float duration, bool snapping = false) =>
            new Tweener().Run(target.position, endValue, duration, v => target.position = v);

        public static Tweener DOScale(this Transform target, Vector3 endValue, float duration) =>
            new Tweener().Run(target.localScale, endValue, duration, v => target.localScale = v);
    }
}
