// Stand-in for UnityEngine (particle system and line modules): plain replacement so the game's scripts run without Unity.
// Nothing is drawn: the renderers keep their settings and points.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum ParticleSystemRenderMode { Billboard = 0, Stretch = 1, HorizontalBillboard = 2, VerticalBillboard = 3, Mesh = 4, None = 5 }
    public enum ParticleSystemSortMode { None = 0, Distance = 1, OldestInFront = 2, YoungestInFront = 3 }
    public enum LineAlignment { View = 0, TransformZ = 1 }

    public class ParticleSystemRenderer : Renderer
    {
        public ParticleSystemRenderMode renderMode { get; set; }
        public ParticleSystemSortMode sortMode { get; set; }
        public float sortingFudge { get; set; }
        public float velocityScale { get; set; }
        public float lengthScale { get; set; } = 2f;
        public Mesh mesh { get; set; }
    }

    public class LineRenderer : Renderer
    {
        List<Vector3> points = new List<Vector3>();
        public int positionCount
        {
            get => points.Count;
            set { value = Math.Max(0, value); while (points.Count > value) points.RemoveAt(points.Count - 1); while (points.Count < value) points.Add(Vector3.zero); }
        }
        public void SetPosition(int index, Vector3 position) => points[index] = position;
        public void SetPositions(Vector3[] positions) { for (int i = 0; i < Math.Min(positions.Length, points.Count); i++) points[i] = positions[i]; }
        // Drops points closer than tolerance to the line through their neighbours (Ramer-Douglas-Peucker).
        public void Simplify(float tolerance)
        {
            if (points.Count < 3) return;
            var keep = new bool[points.Count]; keep[0] = keep[points.Count - 1] = true;
            void Run(int a, int b)
            {
                if (b - a < 2) return;
                Vector3 ab = points[b] - points[a]; float best = -1; int at = -1;
                for (int i = a + 1; i < b; i++)
                {
                    Vector3 ap = points[i] - points[a];
                    float d = ab.sqrMagnitude < 1e-12f ? ap.magnitude : Vector3.Cross(ab, ap).magnitude / ab.magnitude;
                    if (d > best) { best = d; at = i; }
                }
                if (best > tolerance) { keep[at] = true; Run(a, at); Run(at, b); }
            }
            Run(0, points.Count - 1);
            var kept = new List<Vector3>();
            for (int i = 0; i < points.Count; i++) if (keep[i]) kept.Add(points[i]);
            points = kept;
        }
        public AnimationCurve widthCurve { get; set; } = new AnimationCurve(new Keyframe(0, 1), new Keyframe(1, 1));
        public bool useWorldSpace { get; set; } = true;
        public float widthMultiplier { get; set; } = 1f;
        /// <summary>
        /// startWidth and endWidth are kept separate from widthCurve here, whereas in Unity they
        /// read and write the curve's first and last keys.
        /// </summary>
        public float startWidth { get; set; } = 1f;
        public float endWidth { get; set; } = 1f;
        public Color startColor { get; set; } = Color.white;
        public Color endColor { get; set; } = Color.white;
        public int numCornerVertices { get; set; }
        public int numCapVertices { get; set; }
        public LineAlignment alignment { get; set; }
    }

    public class TrailRenderer : Renderer { } // the game only tells it apart from other renderers
}
