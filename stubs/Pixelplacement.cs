// Stand-in for the Pixelplacement tween library: Tween.Position, Tween.LocalPosition and
// Tween.Shake with the EaseIn and EaseOut curves, run as coroutines on the frame loop.
using System.Collections;
using UnityEngine;

namespace Pixelplacement
{
    public static class Tween
    {
        public static AnimationCurve EaseIn { get; } = new AnimationCurve(t => t * t);
        public static AnimationCurve EaseOut { get; } = new AnimationCurve(t => 1f - (1f - t) * (1f - t));

        private static TweenRunner _runner;

        private class TweenRunner : MonoBehaviour { }

        private static void Run(IEnumerator routine)
        {
            if (_runner == null) _runner = new GameObject("Tween").AddComponent<TweenRunner>();
            _runner.StartCoroutine(routine);
        }

        /// <summary>
        /// These methods return nothing in this stub. Pixelplacement's tween methods return a
        /// handle that can stop the tween, and they also take loop, callback and timescale
        /// arguments that are missing here.
        /// </summary>
        public static void Position(Transform target, Vector3 endValue, float duration, float delay, AnimationCurve easeCurve = null) =>
            Run(Move(target, false, endValue, duration, delay, easeCurve));

        public static void LocalPosition(Transform target, Vector3 endValue, float duration, float delay, AnimationCurve easeCurve = null) =>
            Run(Move(target, true, endValue, duration, delay, easeCurve));

        /// <summary>Jitters the local position around initialPosition, fading out, and ends on it.</summary>
        public static void Shake(Transform target, Vector3 initialPosition, Vector3 intensity, float duration, float delay) =>
            Run(ShakeRoutine(target, initialPosition, intensity, duration, delay));

        private static IEnumerator Move(Transform target, bool local, Vector3 end, float duration, float delay, AnimationCurve curve)
        {
            if (delay > 0f) yield return new WaitForSeconds(delay);
            if (target == null) yield break;
            Vector3 start = local ? target.localPosition : target.position;
            float t = 0f;
            while (t < duration && target != null)
            {
                yield return null;
                t += Time.deltaTime;
                if (target == null) yield break;
                float k = curve == null ? Mathf.Clamp01(t / duration) : curve.Evaluate(Mathf.Clamp01(t / duration));
                Set(target, local, Vector3.LerpUnclamped(start, end, k));
            }
            if (target != null) Set(target, local, end);
        }

        private static void Set(Transform target, bool local, Vector3 value)
        {
            if (local) target.localPosition = value;
            else target.position = value;
        }

        private static IEnumerator ShakeRoutine(Transform target, Vector3 initial, Vector3 intensity, float duration, float delay)
        {
            if (delay > 0f) yield return new WaitForSeconds(delay);
            var random = new System.Random(Time.frameCount);
            float t = 0f;
            while (t < duration && target != null)
            {
                yield return null;
                t += Time.deltaTime;
                if (target == null) yield break;
                float fade = 1f - Mathf.Clamp01(t / duration);
                Vector3 jitter = Vector3.Scale(intensity, new Vector3(Jit(random), Jit(random), Jit(random)));
                target.localPosition = initial + jitter * fade;
            }
            if (target != null) target.localPosition = initial;
        }

        private static float Jit(System.Random random) => (float)(random.NextDouble() * 2.0 - 1.0);
    }
}
