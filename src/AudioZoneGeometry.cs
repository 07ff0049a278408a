/*
 * Answers two queries for mesh-shaped audio zones, with meshes given as a vertex array plus index
 * triples: the nearest point on one triangle, and whether a point lies inside a closed mesh. The
 * inside test casts one fixed ray and counts crossings with a ray–triangle test, so parity is only
 * meaningful for a closed mesh.
 */
using UnityEngine;

namespace RenneLio.SoundShapes
{
    /// <summary>Point-versus-triangle-mesh queries for mesh-shaped audio zones.</summary>
    internal static class AudioZoneGeometry
    {
        /// <summary>The point of triangle abc nearest p (vertex, edge or face region).</summary>
        public static Vector3 ClosestPointOnTriangle(Vector3 a, Vector3 b, Vector3 c, Vector3 p)
        {
            Vector3 ab = b - a, ac = c - a, ap = p - a;
            float d1 = Vector3.Dot(ab, ap), d2 = Vector3.Dot(ac, ap);
            // p projects behind a along both edges, so the nearest point is vertex a.
            if (d1 <= 0f && d2 <= 0f) return a;
            Vector3 bp = p - b;
            float d3 = Vector3.Dot(ab, bp), d4 = Vector3.Dot(ac, bp);
            if (d3 >= 0f && d4 <= d3) return b;
            float vc = d1 * d4 - d3 * d2;
            // p lies over edge ab; d1/(d1 - d3) is the fraction along ab. For example, d1 = 2 and
            // d3 = -2 gives 0.5, the midpoint.
            if (vc <= 0f && d1 >= 0f && d3 <= 0f) return a + ab * (d1 / (d1 - d3));
            Vector3 cp = p - c;
            float d5 = Vector3.Dot(ab, cp), d6 = Vector3.Dot(ac, cp);
            if (d6 >= 0f && d5 <= d6) return c;
            float vb = d5 * d2 - d1 * d6;
            if (vb <= 0f && d2 >= 0f && d6 <= 0f) return a + ac * (d2 / (d2 - d6));
            float va = d3 * d6 - d5 * d4;
            if (va <= 0f && d4 - d3 >= 0f && d5 - d6 >= 0f) return b + (c - b) * ((d4 - d3) / ((d4 - d3) + (d5 - d6)));
            // p projects inside the face, where vb and vc divided by the sum of all three weights
            // are the barycentric weights of b and c.
            float denom = 1f / (va + vb + vc);
            return a + ab * (vb * denom) + ac * (vc * denom);
        }

        /// <summary>
        /// Inside a closed mesh when a ray from the point crosses its triangles an odd number of
        /// times.
        /// </summary>
        public static bool IsPointInsideMesh(Vector3 point, Vector3[] vertices, int[] triangles)
        {
            // A slightly skewed direction keeps the ray off shared edges of axis-aligned meshes.
            Vector3 direction = new Vector3(1f, 0.0013f, 0.0029f).normalized;
            int crossings = 0;
            // Trailing indices that do not form a full triple are skipped.
            for (int i = 0; i + 2 < triangles.Length; i += 3)
                if (RayHitsTriangle(point, direction, vertices[triangles[i]], vertices[triangles[i + 1]], vertices[triangles[i + 2]])) crossings++;
            return (crossings & 1) == 1;
        }

        static bool RayHitsTriangle(Vector3 origin, Vector3 direction, Vector3 a, Vector3 b, Vector3 c)
        {
            Vector3 e1 = b - a, e2 = c - a;
            Vector3 h = Vector3.Cross(direction, e2);
            float det = Vector3.Dot(e1, h);
            // A near-zero determinant means the ray runs parallel to the triangle's plane, which
            // counts as no hit.
            if (Mathf.Abs(det) < 1e-8f) return false;
            float inv = 1f / det;
            Vector3 s = origin - a;
            float u = Vector3.Dot(s, h) * inv;
            if (u < 0f || u > 1f) return false;
            Vector3 q = Vector3.Cross(s, e1);
            float v = Vector3.Dot(direction, q) * inv;
            if (v < 0f || u + v > 1f) return false;
            // Only hits ahead of the origin count, so triangles behind the point leave the parity
            // unchanged.
            return Vector3.Dot(e2, q) * inv > 0f;
        }
    }
}
