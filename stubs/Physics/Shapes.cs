// Stand-in for UnityEngine (physics module): plain replacement so the game's scripts run without Unity.
// The geometry the stand-in physics answers with: every collider is an oriented box, a sphere or a terrain heightfield.
using System;

namespace UnityEngine
{
    internal struct PhysShape
    {
        public int kind; // 0 oriented box, 1 sphere, 2 terrain heightfield
        public Vector3 c, h; public Quaternion r; public float rad; public TerrainCollider terrain;

        public static PhysShape Box(Vector3 c, Quaternion r, Vector3 h) => new PhysShape { kind = 0, c = c, r = r, h = Abs(h) };
        public static PhysShape Sphere(Vector3 c, float rad) => new PhysShape { kind = 1, c = c, r = Quaternion.identity, rad = Math.Abs(rad) };

        internal static Vector3 Abs(Vector3 v) => new Vector3(Math.Abs(v.x), Math.Abs(v.y), Math.Abs(v.z));
        Vector3 Ax(int i) => r * (i == 0 ? Vector3.right : i == 1 ? Vector3.up : Vector3.forward);

        public void Aabb(out Vector3 min, out Vector3 max)
        {
            if (kind == 1) { var e = new Vector3(rad, rad, rad); min = c - e; max = c + e; return; }
            if (kind == 2) { terrain.Rect(out min, out max); return; }
            Vector3 ext = Abs(Ax(0)) * h.x + Abs(Ax(1)) * h.y + Abs(Ax(2)) * h.z;
            min = c - ext; max = c + ext;
        }
        public Bounds ToBounds() { Aabb(out var mn, out var mx); return new Bounds((mn + mx) * 0.5f, mx - mn); }

        public Vector3 ClosestPoint(Vector3 p)
        {
            if (kind == 1) { var d = p - c; float m = d.magnitude; return m <= rad ? p : c + d * (rad / m); }
            if (kind == 2)
            {
                terrain.Rect(out var mn, out var mx);
                var q = new Vector3(Math.Clamp(p.x, mn.x, mx.x), 0, Math.Clamp(p.z, mn.z, mx.z));
                float s = terrain.Surface(q); q.y = s;
                return p.y <= s && q.x == p.x && q.z == p.z ? p : q;
            }
            var inv = Quaternion.Inverse(r); var l = inv * (p - c);
            l = new Vector3(Math.Clamp(l.x, -h.x, h.x), Math.Clamp(l.y, -h.y, h.y), Math.Clamp(l.z, -h.z, h.z));
            return c + r * l;
        }
        public bool Contains(Vector3 p) => (ClosestPoint(p) - p).sqrMagnitude < 1e-10f;

        // Ray (d normalized) against the shape grown by `grow`; inside = the ray starts inside it.
        public bool Ray(Vector3 o, Vector3 d, float max, float grow, out float t, out Vector3 n, out bool inside)
        {
            t = 0; n = -d; inside = false;
            if (kind == 1)
            {
                float R = rad + grow; var oc = o - c; float b = Vector3.Dot(oc, d), cc = Vector3.Dot(oc, oc) - R * R;
                if (cc <= 0) { inside = true; return true; }
                float disc = b * b - cc; if (disc < 0 || b > 0) return false;
                t = -b - (float)Math.Sqrt(disc); if (t > max) return false;
                n = (o + d * t - c).normalized; return true;
            }
            if (kind == 2) return terrain.RayTerrain(o, d, max, grow, out t, out n, out inside);
            var inv = Quaternion.Inverse(r); Vector3 lo = inv * (o - c), ld = inv * d, hh = h + new Vector3(grow, grow, grow);
            float tmin = float.NegativeInfinity, tmax = float.PositiveInfinity; int axis = 0; float sign = 1;
            for (int i = 0; i < 3; i++)
            {
                float oi = lo[i], di = ld[i], hi = hh[i];
                if (Math.Abs(di) < 1e-8f) { if (oi < -hi || oi > hi) return false; continue; }
                float t1 = (-hi - oi) / di, t2 = (hi - oi) / di; float s = -1;
                if (t1 > t2) { (t1, t2) = (t2, t1); s = 1; }
                if (t1 > tmin) { tmin = t1; axis = i; sign = s; }
                if (t2 < tmax) tmax = t2;
                if (tmin > tmax) return false;
            }
            if (tmax < 0) return false;
            if (tmin < 0) { inside = true; return true; }
            if (tmin > max) return false;
            t = tmin; var ln = Vector3.zero; ln[axis] = sign; n = r * ln; return true;
        }

        public bool Overlaps(PhysShape o)
        {
            if (kind == 2 && o.kind == 2) return false;
            if (kind == 2) return o.Overlaps(this);
            if (o.kind == 2) { Aabb(out var mn, out var mx); return o.terrain.Below(mn, mx); }
            if (kind == 1) return (o.ClosestPoint(c) - c).sqrMagnitude <= rad * rad;
            if (o.kind == 1) return (ClosestPoint(o.c) - o.c).sqrMagnitude <= o.rad * o.rad;
            return BoxBox(this, o);
        }

        static bool BoxBox(PhysShape a, PhysShape b)
        {
            var A = new[] { a.Ax(0), a.Ax(1), a.Ax(2) }; var B = new[] { b.Ax(0), b.Ax(1), b.Ax(2) };
            Vector3 T = b.c - a.c;
            bool Sep(Vector3 L)
            {
                if (L.sqrMagnitude < 1e-10f) return false;
                float ra = 0, rb = 0;
                for (int i = 0; i < 3; i++) { ra += a.h[i] * Math.Abs(Vector3.Dot(A[i], L)); rb += b.h[i] * Math.Abs(Vector3.Dot(B[i], L)); }
                return Math.Abs(Vector3.Dot(T, L)) > ra + rb + 1e-5f;
            }
            for (int i = 0; i < 3; i++) { if (Sep(A[i]) || Sep(B[i])) return false; }
            for (int i = 0; i < 3; i++) for (int j = 0; j < 3; j++) if (Sep(Vector3.Cross(A[i], B[j]))) return false;
            return true;
        }
    }
}
