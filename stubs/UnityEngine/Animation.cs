// Stand-in for the engine's legacy animation (UnityEngine): a clip holds Transform curves by path and
// property, a curve evaluates its keys with their tangents (cubic Hermite; an infinite tangent steps),
// sampling a clip writes localPosition, localRotation (normalised) and localScale of the transforms
// that the paths name, and the Animation component plays its clips by the frame clock, sampled each
// frame between Update and LateUpdate.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum WrapMode { Once = 1, Loop = 2, ClampForever = 8 }
    public enum AnimationCullingType { AlwaysAnimate }

    public struct Keyframe
    {
        public float time, value, inTangent, outTangent;
        public Keyframe(float time, float value) { this.time = time; this.value = value; inTangent = outTangent = 0f; }
    }

    public class AnimationCurve
    {
        internal readonly Keyframe[] keys;
        public AnimationCurve(params Keyframe[] keys) { this.keys = keys.OrderBy(k => k.time).ToArray(); }

        public static AnimationCurve Linear(float timeStart, float valueStart, float timeEnd, float valueEnd)
        {
            float slope = (valueEnd - valueStart) / (timeEnd - timeStart);
            return new AnimationCurve(new Keyframe(timeStart, valueStart) { inTangent = slope, outTangent = slope },
                new Keyframe(timeEnd, valueEnd) { inTangent = slope, outTangent = slope });
        }

        /// <summary>The first key's value before it and the last's after it; between two keys the cubic
        /// Hermite of their values and of the left key's out and the right key's in tangent.</summary>
        internal float Evaluate(float time)
        {
            if (keys.Length == 0) return 0f;
            if (time <= keys[0].time) return keys[0].value;
            if (time >= keys[^1].time) return keys[^1].value;
            int i = 1;
            while (keys[i].time <= time) i++;
            Keyframe a = keys[i - 1], b = keys[i];
            if (float.IsInfinity(a.outTangent) || float.IsInfinity(b.inTangent)) return a.value;
            float dt = b.time - a.time, s = (time - a.time) / dt, s2 = s * s, s3 = s2 * s;
            return (2f * s3 - 3f * s2 + 1f) * a.value + (s3 - 2f * s2 + s) * dt * a.outTangent
                + (3f * s2 - 2f * s3) * b.value + (s3 - s2) * dt * b.inTangent;
        }
    }

    public class AnimationClip : Object
    {
        static readonly string[] Axes = { "x", "y", "z", "w" };
        readonly Dictionary<(string path, string property), AnimationCurve> curves = new Dictionary<(string, string), AnimationCurve>();
        public bool legacy;

        /// <summary>The time of the last key of any curve.</summary>
        public float length => curves.Values.Select(c => c.keys.Length > 0 ? c.keys[^1].time : 0f).DefaultIfEmpty(0f).Max();

        /// <summary>Transform curves: the property is localPosition, localRotation or localScale, then
        /// .x/.y/.z/.w. A second curve for the same path and property replaces the first.</summary>
        public void SetCurve(string relativePath, Type type, string propertyName, AnimationCurve curve) =>
            curves[(relativePath, propertyName)] = curve;

        /// <summary>Each rotation key takes the sign nearer to the key before it, so that the four curves
        /// interpolate along the short arc.</summary>
        public void EnsureQuaternionContinuity()
        {
            foreach (string path in curves.Keys.Select(k => k.path).Distinct().ToArray())
            {
                AnimationCurve[] q = Axes.Select(a => curves.GetValueOrDefault((path, "localRotation." + a))).ToArray();
                if (q.Any(c => c == null)) continue;
                for (int k = 1; k < q.Min(c => c.keys.Length); k++)
                    if (q.Sum(c => c.keys[k].value * c.keys[k - 1].value) < 0f)
                        foreach (AnimationCurve c in q)
                            (c.keys[k].value, c.keys[k].inTangent, c.keys[k].outTangent) = (-c.keys[k].value, -c.keys[k].inTangent, -c.keys[k].outTangent);
            }
        }

        /// <summary>The curves' values at that time, written into the transforms that their paths name
        /// under go ("" is go itself); a path that names nothing is skipped.</summary>
        public void SampleAnimation(GameObject go, float time)
        {
            foreach (IGrouping<string, KeyValuePair<(string path, string property), AnimationCurve>> target in curves.GroupBy(c => c.Key.path))
            {
                Transform t = target.Key.Length == 0 ? go.transform : go.transform.Find(target.Key);
                if (t == null) continue;
                Vector3 p = t.localPosition, s = t.localScale;
                Quaternion r = t.localRotation;
                float[] q = { r.x, r.y, r.z, r.w };
                foreach (KeyValuePair<(string path, string property), AnimationCurve> c in target)
                {
                    string[] part = c.Key.property.Split('.');
                    int i = Array.IndexOf(Axes, part[1]);
                    float v = c.Value.Evaluate(time);
                    if (part[0] == "localPosition") p[i] = v;
                    else if (part[0] == "localScale") s[i] = v;
                    else if (part[0] == "localRotation") q[i] = v;
                }
                float n = (float)Math.Sqrt(q.Sum(x => x * x));
                (t.localPosition, t.localScale, t.localRotation) = (p, s, new Quaternion(q[0] / n, q[1] / n, q[2] / n, q[3] / n));
            }
        }
    }

    public class AnimationState
    {
        public WrapMode wrapMode = WrapMode.Once;
        internal AnimationClip clip;
        internal float time;
        internal bool playing;
    }

    /// <summary>The legacy Animation component: Play starts one clip from its beginning and stops the others.</summary>
    public class Animation : Behaviour
    {
        readonly Dictionary<string, AnimationState> states = new Dictionary<string, AnimationState>();
        public bool playAutomatically = true;
        public AnimationCullingType cullingType;

        public AnimationState this[string name] => states.GetValueOrDefault(name);
        public void AddClip(AnimationClip clip, string newName) => states[newName] = new AnimationState { clip = clip };

        public void Play(string animation)
        {
            Stop();
            if (states.TryGetValue(animation, out AnimationState s)) s.playing = true;
        }

        /// <summary>Stops and rewinds every clip; the transforms keep their last pose.</summary>
        public void Stop()
        {
            foreach (AnimationState s in states.Values) (s.playing, s.time) = (false, 0f);
        }

        /// <summary>Samples each playing clip at its time, then advances it: Loop wraps round, ClampForever
        /// holds the end, Once stops once the end is sampled.</summary>
        internal void Step(float deltaTime)
        {
            foreach (AnimationState s in states.Values.Where(s => s.playing))
            {
                float length = s.clip.length;
                s.clip.SampleAnimation(gameObject, s.wrapMode == WrapMode.Loop && length > 0f ? Mathf.Repeat(s.time, length) : Mathf.Min(s.time, length));
                if (s.wrapMode == WrapMode.Once && s.time >= length) (s.playing, s.time) = (false, 0f);
                else s.time += deltaTime;
            }
        }
    }
}
