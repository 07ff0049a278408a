// Stand-in for UnityEngine.Splines and the bits of Unity.Mathematics it hands out: plain replacement so the game's scripts run without Unity.
// Splines are evaluated for real: cubic Bézier curves between knots, length by sampling, normalized t by distance.
using System;
using System.Collections;
using System.Collections.Generic;
using Unity.Mathematics;
using UnityEngine;

namespace Unity.Mathematics
{
    public struct float3 : IEquatable<float3>
    {
        public float x, y, z;
        public float3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
        public float3(float v) { x = y = z = v; }
        public static readonly float3 zero = default;
        public static implicit operator Vector3(float3 v) => new Vector3(v.x, v.y, v.z);
        public static implicit operator float3(Vector3 v) => new float3(v.x, v.y, v.z);
        public static implicit operator float3(float v) => new float3(v);
        public static float3 operator +(float3 a, float3 b) => new float3(a.x + b.x, a.y + b.y, a.z + b.z);
        public static float3 operator -(float3 a, float3 b) => new float3(a.x - b.x, a.y - b.y, a.z - b.z);
        public static float3 operator -(float3 a) => new float3(-a.x, -a.y, -a.z);
        public static float3 operator *(float3 a, float b) => new float3(a.x * b, a.y * b, a.z * b);
        public static float3 operator *(float b, float3 a) => a * b;
        public static float3 operator /(float3 a, float b) => new float3(a.x / b, a.y / b, a.z / b);
        public bool Equals(float3 o) => x == o.x && y == o.y && z == o.z;
        public override bool Equals(object o) => o is float3 f && Equals(f);
        public override int GetHashCode() => HashCode.Combine(x, y, z);
        public override string ToString() => $"float3({x}f, {y}f, {z}f)";
    }

    public struct quaternion : IEquatable<quaternion>
    {
        public float x, y, z, w;
        public quaternion(float x, float y, float z, float w) { this.x = x; this.y = y; this.z = z; this.w = w; }
        public static readonly quaternion identity = new quaternion(0, 0, 0, 1);
        public static implicit operator Quaternion(quaternion q) => new Quaternion(q.x, q.y, q.z, q.w);
        public static implicit operator quaternion(Quaternion q) => new quaternion(q.x, q.y, q.z, q.w);
        public bool Equals(quaternion o) => x == o.x && y == o.y && z == o.z && w == o.w;
        public override bool Equals(object o) => o is quaternion q && Equals(q);
        public override int GetHashCode() => HashCode.Combine(x, y, z, w);
    }
}

namespace UnityEngine.Splines
{
    public enum PathIndexUnit { Distance, Normalized, Knot }
    public enum TangentMode { AutoSmooth, Linear, Mirrored, Continuous, Broken }

    [Serializable]
    public struct BezierKnot
    {
        public float3 Position, TangentIn, TangentOut;
        public quaternion Rotation;
        public BezierKnot(float3 position) : this(position, default, default, quaternion.identity) { }
        public BezierKnot(float3 position, float3 tangentIn, float3 tangentOut) : this(position, tangentIn, tangentOut, quaternion.identity) { }
        public BezierKnot(float3 position, float3 tangentIn, float3 tangentOut, quaternion rotation)
        { Position = position; TangentIn = tangentIn; TangentOut = tangentOut; Rotation = rotation.Equals(default(quaternion)) ? quaternion.identity : rotation; }
    }

    public interface ISpline : IReadOnlyList<BezierKnot>
    {
        bool Closed { get; }
        float GetLength();
    }

    [Serializable]
    public class Spline : ISpline, IList<BezierKnot>
    {
        List<BezierKnot> knots = new List<BezierKnot>();
        List<TangentMode> modes = new List<TangentMode>();
        bool closed;
        public Spline() { }
        public Spline(IEnumerable<BezierKnot> knots, bool closed = false) { foreach (var k in knots) Add(k); this.closed = closed; }
        public bool Closed { get => closed; set => closed = value; }
        public int Count => knots.Count;
        public bool IsReadOnly => false;
        public IEnumerable<BezierKnot> Knots { get => knots; set { Clear(); foreach (var k in value) Add(k); } }
        public BezierKnot this[int i] { get => knots[i]; set => knots[i] = value; }
        public void Add(BezierKnot item) => Add(item, TangentMode.Broken);
        public void Add(BezierKnot item, TangentMode mode) { knots.Add(item); modes.Add(mode); }
        public void Add(float3 position, TangentMode mode = TangentMode.AutoSmooth) => Add(new BezierKnot(position), mode);
        public void Insert(int index, BezierKnot item) { knots.Insert(index, item); modes.Insert(index, TangentMode.Broken); }
        public void Insert(int index, BezierKnot item, TangentMode mode) { knots.Insert(index, item); modes.Insert(index, mode); }
        public void RemoveAt(int index) { knots.RemoveAt(index); modes.RemoveAt(index); }
        public bool Remove(BezierKnot item) { int i = knots.IndexOf(item); if (i < 0) return false; RemoveAt(i); return true; }
        public void Clear() { knots.Clear(); modes.Clear(); }
        public bool Contains(BezierKnot item) => knots.Contains(item);
        public int IndexOf(BezierKnot item) => knots.IndexOf(item);
        public void CopyTo(BezierKnot[] array, int arrayIndex) => knots.CopyTo(array, arrayIndex);
        public IEnumerator<BezierKnot> GetEnumerator() => knots.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
        public TangentMode GetTangentMode(int index) => modes[index];
        public void SetTangentMode(int index, TangentMode mode) => modes[index] = mode;
        public void SetTangentMode(TangentMode mode) { for (int i = 0; i < modes.Count; i++) modes[i] = mode; }
        public float GetLength() => SplineMath.Length(this, Matrix4x4.identity);

        // Tangents as used for evaluation: auto-smooth knots derive theirs from their neighbours, linear knots have none.
        internal (Vector3 tin, Vector3 tout) Tangents(int i)
        {
            var k = knots[i];
            switch (modes[i])
            {
                case TangentMode.Linear: return (Vector3.zero, Vector3.zero);
                case TangentMode.AutoSmooth:
                    {
                        int n = knots.Count;
                        Vector3 p = k.Position, prev = i > 0 ? (Vector3)knots[i - 1].Position : closed ? (Vector3)knots[n - 1].Position : p;
                        Vector3 next = i < n - 1 ? (Vector3)knots[i + 1].Position : closed ? (Vector3)knots[0].Position : p;
                        var t = (next - prev) / 6f;
                        return (-t, t);
                    }
                default: return ((Quaternion)k.Rotation * (Vector3)k.TangentIn, (Quaternion)k.Rotation * (Vector3)k.TangentOut);
            }
        }
    }

    internal struct Bezier { public Vector3 p0, p1, p2, p3; public Vector3 up0, up1; }

    internal static class SplineMath
    {
        const int Samples = 32;
        internal static Bezier Curve(ISpline s, int i, Matrix4x4 m)
        {
            var sp = s as Spline;
            int j = (i + 1) % s.Count;
            var a = s[i]; var b = s[j];
            (Vector3 tinA, Vector3 toutA) = sp != null ? sp.Tangents(i) : ((Quaternion)a.Rotation * (Vector3)a.TangentIn, (Quaternion)a.Rotation * (Vector3)a.TangentOut);
            (Vector3 tinB, Vector3 toutB) = sp != null ? sp.Tangents(j) : ((Quaternion)b.Rotation * (Vector3)b.TangentIn, (Quaternion)b.Rotation * (Vector3)b.TangentOut);
            Vector3 pa = a.Position, pb = b.Position;
            return new Bezier
            {
                p0 = m.MultiplyPoint3x4(pa), p1 = m.MultiplyPoint3x4(pa + toutA), p2 = m.MultiplyPoint3x4(pb + tinB), p3 = m.MultiplyPoint3x4(pb),
                up0 = m.MultiplyVector((Quaternion)a.Rotation * Vector3.up), up1 = m.MultiplyVector((Quaternion)b.Rotation * Vector3.up)
            };
        }
        internal static Vector3 Point(Bezier c, float t)
        {
            float u = 1 - t;
            return u * u * u * c.p0 + 3 * u * u * t * c.p1 + 3 * u * t * t * c.p2 + t * t * t * c.p3;
        }
        internal static Vector3 Tangent(Bezier c, float t)
        {
            float u = 1 - t;
            var d = 3 * u * u * (c.p1 - c.p0) + 6 * u * t * (c.p2 - c.p1) + 3 * t * t * (c.p3 - c.p2);
            return d.sqrMagnitude > 1e-12f ? d : c.p3 - c.p0;
        }
        internal static float CurveLength(Bezier c)
        {
            float len = 0; var prev = c.p0;
            for (int i = 1; i <= Samples; i++) { var p = Point(c, i / (float)Samples); len += Vector3.Distance(prev, p); prev = p; }
            return len;
        }
        internal static int CurveCount(ISpline s) => s.Count < 2 ? 0 : s.Closed ? s.Count : s.Count - 1;
        internal static float Length(ISpline s, Matrix4x4 m)
        {
            float len = 0; for (int i = 0; i < CurveCount(s); i++) len += CurveLength(Curve(s, i, m)); return len;
        }
        // Curve parameter at a distance along one curve, from a sampled table.
        internal static float CurveTAtDistance(Bezier c, float d)
        {
            if (d <= 0) return 0;
            float acc = 0; var prev = c.p0;
            for (int i = 1; i <= Samples; i++)
            {
                var p = Point(c, i / (float)Samples); float seg = Vector3.Distance(prev, p);
                if (acc + seg >= d) return (i - 1 + (seg > 0 ? (d - acc) / seg : 0)) / Samples;
                acc += seg; prev = p;
            }
            return 1f;
        }
        // Normalized spline t (by distance) to a curve and its parameter.
        internal static (int curve, float t) Locate(ISpline s, float t, Matrix4x4 m)
        {
            int n = CurveCount(s); if (n == 0) return (-1, 0);
            t = s.Closed ? t - Mathf.Floor(t) : Mathf.Clamp01(t);
            var lens = new float[n]; float total = 0;
            for (int i = 0; i < n; i++) { lens[i] = CurveLength(Curve(s, i, m)); total += lens[i]; }
            if (total <= 0) return (Mathf.Min(n - 1, (int)(t * n)), t * n - Mathf.Min(n - 1, (int)(t * n)));
            float d = t * total;
            for (int i = 0; i < n; i++)
            {
                if (d <= lens[i] || i == n - 1) return (i, CurveTAtDistance(Curve(s, i, m), Mathf.Min(d, lens[i])));
                d -= lens[i];
            }
            return (n - 1, 1f);
        }
        internal static Vector3 Position(ISpline s, float t, Matrix4x4 m)
        {
            if (s.Count == 0) return m.MultiplyPoint3x4(Vector3.zero);
            if (s.Count == 1) return m.MultiplyPoint3x4(s[0].Position);
            var (c, ct) = Locate(s, t, m); return Point(Curve(s, c, m), ct);
        }
        internal static Vector3 Tangent(ISpline s, float t, Matrix4x4 m)
        {
            if (s.Count < 2) return Vector3.zero;
            var (c, ct) = Locate(s, t, m); return Tangent(Curve(s, c, m), ct);
        }
        internal static Vector3 Up(ISpline s, float t, Matrix4x4 m)
        {
            if (s.Count == 0) return Vector3.up;
            if (s.Count == 1) return m.MultiplyVector((Quaternion)s[0].Rotation * Vector3.up).normalized;
            var (c, ct) = Locate(s, t, m); var cv = Curve(s, c, m);
            var up = Vector3.Lerp(cv.up0, cv.up1, ct); var tan = Tangent(cv, ct).normalized;
            var ortho = up - Vector3.Dot(up, tan) * tan;
            return ortho.sqrMagnitude > 1e-8f ? ortho.normalized : up.normalized;
        }
        internal static float Nearest(ISpline s, Vector3 point, Matrix4x4 m, out Vector3 nearest, int resolution = 64)
        {
            int steps = Mathf.Max(8, resolution * Mathf.Max(1, CurveCount(s)));
            float best = 0, bestD = float.MaxValue; nearest = Position(s, 0, m);
            for (int i = 0; i <= steps; i++)
            {
                float t = i / (float)steps; var p = Position(s, t, m); float d = (p - point).sqrMagnitude;
                if (d < bestD) { bestD = d; best = t; nearest = p; }
            }
            return best;
        }
    }

    public static class SplineUtility
    {
        public static float3 EvaluatePosition<T>(this T spline, float t) where T : ISpline => SplineMath.Position(spline, t, Matrix4x4.identity);
        public static float3 EvaluateTangent<T>(this T spline, float t) where T : ISpline => SplineMath.Tangent(spline, t, Matrix4x4.identity);
        public static float3 EvaluateUpVector<T>(this T spline, float t) where T : ISpline => SplineMath.Up(spline, t, Matrix4x4.identity);
        public static bool Evaluate<T>(this T spline, float t, out float3 position, out float3 tangent, out float3 upVector) where T : ISpline
        {
            position = spline.EvaluatePosition(t); tangent = spline.EvaluateTangent(t); upVector = spline.EvaluateUpVector(t); return spline.Count > 0;
        }
        public static float CalculateLength<T>(T spline) where T : ISpline => SplineMath.Length(spline, Matrix4x4.identity);
        /// <summary>
        /// resolution and iterations are ignored in this stub, unlike Unity, which uses them for
        /// its sampling and refinement passes. Here SplineMath.Nearest always scans max(8, 64 ×
        /// curve count) evenly spaced normalized t values and does no refinement, so t and nearest
        /// land only on that grid. For example, a three-curve spline is checked at 193 points.
        /// </summary>
        public static float GetNearestPoint<T>(T spline, float3 point, out float3 nearest, out float t, int resolution = 4, int iterations = 2) where T : ISpline
        {
            t = SplineMath.Nearest(spline, point, Matrix4x4.identity, out var n); nearest = n; return Vector3.Distance(n, point);
        }
        public static float ConvertIndexUnit<T>(T spline, float value, PathIndexUnit fromPathUnit, PathIndexUnit targetPathUnit) where T : ISpline
        {
            if (fromPathUnit == targetPathUnit) return value;
            float t = ToNormalized(spline, value, fromPathUnit);
            return FromNormalized(spline, t, targetPathUnit);
        }
        public static float ConvertIndexUnit<T>(T spline, float value, PathIndexUnit targetPathUnit) where T : ISpline => ConvertIndexUnit(spline, value, PathIndexUnit.Normalized, targetPathUnit);
        internal static float ToNormalized(ISpline s, float value, PathIndexUnit unit)
        {
            switch (unit)
            {
                case PathIndexUnit.Distance: { float len = s.GetLength(); return len > 0 ? Mathf.Clamp01(value / len) : 0f; }
                case PathIndexUnit.Knot:
                    {
                        int n = SplineMath.CurveCount(s); if (n == 0) return 0f;
                        value = Mathf.Clamp(value, 0, n); int c = Mathf.Min(n - 1, (int)value);
                        float before = 0, total = 0;
                        for (int i = 0; i < n; i++) { float l = SplineMath.CurveLength(SplineMath.Curve(s, i, Matrix4x4.identity)); if (i < c) before += l; total += l; }
                        var cv = SplineMath.Curve(s, c, Matrix4x4.identity); float frac = value - c, inCurve = 0; var prev = cv.p0;
                        for (int i = 1; i <= 32; i++) { float tt = frac * i / 32f; var p = SplineMath.Point(cv, tt); inCurve += Vector3.Distance(prev, p); prev = p; }
                        return total > 0 ? (before + inCurve) / total : 0f;
                    }
                default: return value;
            }
        }
        internal static float FromNormalized(ISpline s, float t, PathIndexUnit unit)
        {
            switch (unit)
            {
                case PathIndexUnit.Distance: return Mathf.Clamp01(t) * s.GetLength();
                case PathIndexUnit.Knot: { var (c, ct) = SplineMath.Locate(s, t, Matrix4x4.identity); return c < 0 ? 0 : c + ct; }
                default: return t;
            }
        }
    }

    public class SplineContainer : MonoBehaviour
    {
        [SerializeField] List<Spline> m_Splines = new List<Spline> { new Spline() };
        public Spline Spline { get => m_Splines.Count > 0 ? m_Splines[0] : null; set { if (m_Splines.Count == 0) m_Splines.Add(value); else m_Splines[0] = value; } }
        public IReadOnlyList<Spline> Splines { get => m_Splines; set => m_Splines = new List<Spline>(value); }
        public BezierKnot this[int index] => Spline[index];
        Matrix4x4 M => transform.localToWorldMatrix;
        public float3 EvaluatePosition(float t) => EvaluatePosition(0, t);
        public float3 EvaluatePosition(int splineIndex, float t) => SplineMath.Position(m_Splines[splineIndex], t, M);
        public float3 EvaluateTangent(float t) => EvaluateTangent(0, t);
        public float3 EvaluateTangent(int splineIndex, float t) => SplineMath.Tangent(m_Splines[splineIndex], t, M);
        public float3 EvaluateUpVector(float t) => EvaluateUpVector(0, t);
        public float3 EvaluateUpVector(int splineIndex, float t) => SplineMath.Up(m_Splines[splineIndex], t, M);
        public bool Evaluate(float t, out float3 position, out float3 tangent, out float3 upVector) => Evaluate(0, t, out position, out tangent, out upVector);
        public bool Evaluate(int splineIndex, float t, out float3 position, out float3 tangent, out float3 upVector)
        {
            position = EvaluatePosition(splineIndex, t); tangent = EvaluateTangent(splineIndex, t); upVector = EvaluateUpVector(splineIndex, t);
            return m_Splines.Count > splineIndex && m_Splines[splineIndex].Count > 0;
        }
        public float CalculateLength() => CalculateLength(0);
        public float CalculateLength(int splineIndex) => SplineMath.Length(m_Splines[splineIndex], M);
    }
}
