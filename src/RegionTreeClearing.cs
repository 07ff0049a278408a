/*
 * Splits each scene into regions from zone trigger colliders and gives each region a tree-removal
 * budget of half the trees counted in it. The census runs once per scene, on load or at the first
 * At call, and is dropped when the scene unloads. A point belongs to the first region containing
 * it in the XZ plane, smallest footprint first, or else to the nearest region.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.SceneManagement;

public static class RegionTreeClearing
{
    private static readonly Dictionary<Scene, List<Region>> scenes = new Dictionary<Scene, List<Region>>();

    public sealed class Budget
    {
        public int StartingTrees { get; private set; }
        public int Removed { get; private set; }
        /// <summary>
        /// Integer division rounds down: 7 trees give a limit of 3, and a single tree gives 0.
        /// </summary>
        public int Limit { get { return StartingTrees / 2; } }
        public bool CanRemove { get { return Removed < Limit; } }
        public Budget(int startingTrees) { StartingTrees = Mathf.Max(0, startingTrees); }
        /// <summary>
        /// With a limit of 3, the fourth call returns false and Removed stays at 3.
        /// </summary>
        public bool TryRemove()
        {
            if (!CanRemove) { return false; }
            Removed++;
            return true;
        }
    }

    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
    private static void Reset()
    {
        scenes.Clear();
        // Removing before adding leaves exactly one subscription for each handler if this runs
        // again.
        SceneManager.sceneLoaded -= Loaded;
        SceneManager.sceneUnloaded -= Unloaded;
        SceneManager.sceneLoaded += Loaded;
        SceneManager.sceneUnloaded += Unloaded;
    }

    private static void Loaded(Scene scene, LoadSceneMode mode)
    {
        // Trees are counted before TreeWorldProgress.RestoreScene runs, so its changes do not
        // alter the starting budgets.
        EnsureCensus(scene);
        TreeWorldProgress.RestoreScene(scene);
    }
    private static void Unloaded(Scene scene) => scenes.Remove(scene);

    public static void EnsureCensus(Scene scene)
    {
        // Later calls reuse the cached regions and their budgets, including their Removed counts.
        if (scenes.ContainsKey(scene)) { return; }
        List<Region> regions = new List<Region>();
        foreach (ZoneTrigger zone in Object.FindObjectsByType<ZoneTrigger>(FindObjectsInactive.Include))
        {
            if (zone.gameObject.scene != scene) { continue; }
            Collider c = zone.GetComponent<Collider>();
            if (c == null) { continue; }
            Region r = new Region { Zone = zone, Bounds = c.bounds };
            MeshCollider mesh = c as MeshCollider;
            // Only a readable mesh gets exact triangle tests; other colliders fall back to
            // ZoneTrigger.ContainsPosition.
            if (mesh != null && mesh.sharedMesh != null && mesh.sharedMesh.isReadable)
            {
                // Vertices are converted to world space once, and the bounds are rebuilt from
                // them.
                r.Vertices = mesh.sharedMesh.vertices.Select(v => mesh.transform.TransformPoint(v)).ToArray();
                r.Triangles = mesh.sharedMesh.triangles;
                if (r.Vertices.Length > 0)
                {
                    r.Bounds = new Bounds(r.Vertices[0], Vector3.zero);
                    foreach (Vector3 v in r.Vertices) { r.Bounds.Encapsulate(v); }
                }
            }
            regions.Add(r);
        }
        // Smallest footprint first, so a point inside nested zones goes to the inner one; equal
        // areas are ordered by zone name.
        regions = regions.OrderBy(r => r.Bounds.size.x * r.Bounds.size.z).ThenBy(r => r.Zone.name, System.StringComparer.Ordinal).ToList();
        scenes.Add(scene, regions);
        Dictionary<Region, int> trees = new Dictionary<Region, int>();
        // Unlike the zone search, this call does not ask for inactive objects.
        foreach (TreeChopPresentation tree in Object.FindObjectsByType<TreeChopPresentation>())
        {
            if (tree.gameObject.scene != scene) { continue; }
            Region owner = ResolveRegion(regions, tree.transform.position);
            if (owner != null) { trees.TryGetValue(owner, out int c); trees[owner] = c + 1; }
        }
        foreach (Region r in regions)
        {
            // Every region gets a budget, zero if it holds no trees, so At never returns a null
            // budget for a region it finds.
            r.Budget = new Budget(trees.TryGetValue(r, out int count) ? count : 0);
        }
    }

    public static Budget At(GameObject source)
    {
        if (source == null) { return null; }
        EnsureCensus(source.scene);
        Region region = ResolveRegion(scenes[source.scene], source.transform.position);
        return region == null ? null : region.Budget;
    }

    private sealed class Region
    {
        public ZoneTrigger Zone;
        public Budget Budget;
        public Vector3[] Vertices;
        public int[] Triangles;
        public Bounds Bounds;

        public bool Contains(Vector3 point)
        {
            if (point.x < Bounds.min.x || point.x > Bounds.max.x || point.z < Bounds.min.z || point.z > Bounds.max.z) { return false; }
            if (Vertices == null) { return Zone != null && Zone.ContainsPosition(point); }
            // The i + 2 < Length test skips a trailing incomplete triangle.
            for (int i = 0; i + 2 < Triangles.Length; i += 3)
            {
                if (InsideTriangle(point, Vertices[Triangles[i]], Vertices[Triangles[i + 1]], Vertices[Triangles[i + 2]])) { return true; }
            }
            return false;
        }

        public float DistanceSquared(Vector3 point)
        {
            if (Vertices == null || Triangles == null || Triangles.Length < 3)
            {
                Vector3 b = Bounds.ClosestPoint(point);
                return new Vector2(b.x - point.x, b.z - point.z).sqrMagnitude;
            }
            float best = float.PositiveInfinity;
            for (int i = 0; i + 2 < Triangles.Length; i += 3)
            {
                Vector3 a = Vertices[Triangles[i]], b = Vertices[Triangles[i + 1]], c = Vertices[Triangles[i + 2]];
                best = Mathf.Min(best, EdgeDistance(point, a, b), EdgeDistance(point, b, c), EdgeDistance(point, c, a));
            }
            return best;
        }
    }

    private static Region ResolveRegion(List<Region> regions, Vector3 point)
    {
        // Returns null only when the scene has no regions.
        return regions.Find(r => r.Contains(point)) ?? regions.OrderBy(r => r.DistanceSquared(point)).FirstOrDefault();
    }

    private static float EdgeDistance(Vector3 point, Vector3 a, Vector3 b)
    {
        Vector2 p = new Vector2(point.x, point.z), s = new Vector2(a.x, a.z), e = new Vector2(b.x - a.x, b.z - a.z);
        // t is clamped so the closest point stays on the segment, and edges shorter than 0.001 use
        // endpoint a. For point (5,5) and edge (0,0)-(10,0), t = 0.5 and the squared distance is
        // 25.
        float t = e.sqrMagnitude > 0.000001f ? Mathf.Clamp01(Vector2.Dot(p - s, e) / e.sqrMagnitude) : 0f;
        return ((p - s) - e * t).sqrMagnitude;
    }

    private static float Cross(Vector3 a, Vector3 b, Vector3 p) { return (b.x - a.x) * (p.z - a.z) - (b.z - a.z) * (p.x - a.x); }
    private static bool InsideTriangle(Vector3 p, Vector3 a, Vector3 b, Vector3 c)
    {
        // Triangles that are flat in XZ, such as vertical faces, never contain a point.
        if (Mathf.Abs(Cross(a, b, c)) < 0.0001f) { return false; }
        float c0 = Cross(a, b, p), c1 = Cross(b, c, p), c2 = Cross(c, a, p);
        // Accepts either winding order, and the small tolerance counts points on an edge as
        // inside.
        return c0 >= -0.001f && c1 >= -0.001f && c2 >= -0.001f || c0 <= 0.001f && c1 <= 0.001f && c2 <= 0.001f;
    }
}
