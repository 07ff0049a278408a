/*
 * Builds a walking route between the first and last of a set of points. It first checks whether
 * the given corners already pass, keeping them or patching them with nav mesh detours as a
 * fallback. It then runs a grid A* over nav mesh samples, weighted by terrain surface cost, and
 * simplifies and rounds the result. That route is returned only if every leg passes a capsule
 * collision test. A shared stopwatch bounds the search stages: once it exceeds the budget, each
 * stage gives up and the fallback is returned. Static helpers reuse the same clearance tests to
 * pick clear start and end points.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using UnityEngine;
using UnityEngine.AI;

/// <summary>Movement route through walkable geometry, smoothed close to its terrain/footpath baseline.</summary>
public sealed class MapRoutePath
{
    /// <summary>
    /// Grid spacing for the search, and the ring step used by TryDestination.
    /// </summary>
    const float CellSize = 2f;
    const int SearchLimit = 14000;
    /// <summary>
    /// Capsule radius for collision tests, also reused as the nav mesh snapping radius when
    /// rounding corners.
    /// </summary>
    const float Clearance = 0.3f;
    public const double BuildTimeBudgetMs = 8;
    readonly Stopwatch buildClock = new Stopwatch();
    /// <summary>
    /// False while the clock is stopped. Work done before the Restart in BuildInternal, and every
    /// static helper, therefore runs with no time limit.
    /// </summary>
    bool BudgetExceeded => buildClock.IsRunning && buildClock.Elapsed.TotalMilliseconds >= BuildTimeBudgetMs;
    /// <summary>
    /// A query that fills all 64 slots may have been cut short, so the callers treat a full buffer
    /// as blocked.
    /// </summary>
    readonly Collider[] overlaps = new Collider[64];
    readonly RaycastHit[] hits = new RaycastHit[64];
    Transform player;
    /// <summary>
    /// Caches each collider's verdict for the lifetime of one instance; every public entry point
    /// creates a fresh instance.
    /// </summary>
    readonly Dictionary<Collider, bool> ignored = new Dictionary<Collider, bool>();

    bool Ignore(Collider collider)
    {
        if (collider == null) return true;
        if (ignored.TryGetValue(collider, out bool ignore)) return ignore;
        ignore = collider.gameObject.layer == LayerMask.NameToLayer("EditorZone") || collider is TerrainCollider || player != null && collider.transform.IsChildOf(player);
        if (player != null && Physics.GetIgnoreLayerCollision(player.gameObject.layer, collider.gameObject.layer)) ignore = true;
        if (IsAutomaticGateLeaf(collider)) ignore = true;
        // Walks up from the collider. The first name containing "rail" ends the walk and keeps the
        // earlier verdict, while "stair" marks it ignorable. A lowercased name such as "stair
        // rail" hits the rail test first, so it is not ignored by this loop.
        for (Transform s = collider.transform; s != null; s = s.parent)
        {
            string n = s.name.ToLowerInvariant();
            if (n.Contains("rail")) break;
            if (n.Contains("stair")) { ignore = true; break; }
        }
        ignored[collider] = ignore;
        return ignore;
    }

    /// <summary>
    /// True when an unlocked GateInteract parent exists and some transform from the collider up to,
    /// but not including, the gate is named "Inner Gate".
    /// </summary>
    public static bool IsAutomaticGateLeaf(Collider collider)
    {
        if (collider == null) return false;
        GateInteract gate = collider.GetComponentInParent<GateInteract>();
        if (gate == null || gate.isLocked) return false;
        for (Transform s = collider.transform; s != null && s != gate.transform; s = s.parent)
            if (s.name == "Inner Gate") return true;
        return false;
    }

    /// <summary>
    /// Tests a capsule from 0.4 to 1.4 units above a: first an overlap at a, then a sweep toward b.
    /// Any collider that is not ignored blocks the segment. Running out of budget also counts as
    /// blocked.
    /// </summary>
    bool PhysicalSegment(Vector3 a, Vector3 b)
    {
        if (BudgetExceeded) return false;
        Vector3 bottom = a + Vector3.up * 0.4f, top = a + Vector3.up * 1.4f;
        int count = Physics.OverlapCapsuleNonAlloc(bottom, top, Clearance, overlaps, ~0, QueryTriggerInteraction.Ignore);
        if (count == overlaps.Length) return false;
        for (int i = 0; i < count; i++) if (!Ignore(overlaps[i])) return false;
        Vector3 delta = b - a;
        // For a zero-length segment only the overlap is tested, which is how callers pass (b, b)
        // as a point test.
        if (delta.sqrMagnitude < 1e-6f) return true;
        count = Physics.CapsuleCastNonAlloc(bottom, top, Clearance, delta.normalized, hits, delta.magnitude, ~0, QueryTriggerInteraction.Ignore);
        if (count == hits.Length) return false;
        for (int i = 0; i < count; i++) if (!Ignore(hits[i].collider)) return false;
        return true;
    }

    bool PhysicsClear(Vector3 a, Vector3 b)
    {
        // Splits the line into pieces of about one unit and snaps each one to the nav mesh within
        // 0.75, so the capsule follows floor height. For example, a 3.2 unit line gives 4 steps of
        // 0.8.
        int steps = Mathf.Max(1, Mathf.CeilToInt(Vector3.Distance(a, b)));
        Vector3 previous = a;
        for (int i = 1; i <= steps; i++)
        {
            if (BudgetExceeded) return false;
            Vector3 point = Vector3.Lerp(a, b, i / (float)steps);
            if (NavMesh.SamplePosition(point, out NavMeshHit hit, 0.75f, NavMesh.AllAreas)) point = hit.position;
            if (!PhysicalSegment(previous, point)) return false;
            previous = point;
        }
        // The overlap inside PhysicalSegment only covers each step's start, so the endpoint gets
        // its own overlap test.
        return PhysicalSegment(b, b);
    }

    public static bool HasColliderClearance(Vector3 a, Vector3 b, Transform player = null) => new MapRoutePath { player = player }.PhysicsClear(a, b);

    public static bool TryOrigin(Vector3 position, Vector3 toward, Transform player, out Vector3 origin)
    {
        origin = position;
        // Keeps the position itself if it is clear; otherwise it takes the nearest clear point
        // within 2 units, as measured from toward.
        return HasColliderClearance(position, position, player) || TryDestination(position, toward, player, out origin, 2f);
    }

    public static bool TryDestination(Vector3 position, Vector3 from, Transform player, out Vector3 destination, float maximumRadius = CellSize, bool requireCompletePath = false)
    {
        MapRoutePath searcher = new MapRoutePath { player = player };
        destination = position;
        float best = float.PositiveInfinity;
        NavMeshPath navigation = requireCompletePath ? new NavMeshPath() : null;
        // Number of rings, clamped to 1..8. A maximumRadius of 5 gives ceil(2.5) = 3 rings, at
        // distances 2, 4 and min(5, 6) = 5.
        int radius = Mathf.Clamp(Mathf.CeilToInt(maximumRadius / CellSize), 1, 8);
        for (int i = 0; i <= radius * 16; i++)
        {
            // Index 0 is the centre. Indices 1..16 form the first ring, 17..32 the second, and so
            // on. The angle i·π/8 gives 16 directions per ring.
            float distance = i == 0 ? 0 : Mathf.Min(maximumRadius, ((i - 1) / 16 + 1) * CellSize);
            Vector3 offset = new Vector3(Mathf.Cos(i * Mathf.PI / 8), 0, Mathf.Sin(i * Mathf.PI / 8)) * distance;
            if (!NavMesh.SamplePosition(position + offset, out NavMeshHit hit, CellSize, NavMesh.AllAreas) || !searcher.PhysicsClear(hit.position, hit.position)) continue;
            float fromDistance = Vector3.Distance(from, hit.position);
            // Checked before the costly CalculatePath. Only a strictly closer sample replaces the
            // best, so ties keep the earlier one.
            if (fromDistance >= best) continue;
            if (requireCompletePath && (!NavMesh.CalculatePath(from, hit.position, NavMesh.AllAreas, navigation) || navigation.status != NavMeshPathStatus.PathComplete)) continue;
            best = fromDistance;
            destination = hit.position;
        }
        // On failure, destination is left at position.
        return !float.IsPositiveInfinity(best);
    }

    /// <summary>
    /// Raw points are not nav mesh verified, so the fallback is kept only if every leg passes the
    /// full Clear test; otherwise it is null.
    /// </summary>
    public static List<Vector3> Build(Vector3[] fallback, Transform player = null) => new MapRoutePath { player = player }.BuildInternal(fallback, false);

    public static List<Vector3> Build(NavMeshPath path, Transform player = null)
    {
        if (path == null || path.status != NavMeshPathStatus.PathComplete) return null;
        return new MapRoutePath { player = player }.BuildInternal(path.corners, true);
    }

    List<Vector3> BuildInternal(Vector3[] fallback, bool verifiedNavMeshPath = false)
    {
        if (fallback == null || fallback.Length == 0) return null;
        // Reset leaves the clock stopped, so the fallback check and the repair below are not under
        // the build budget. The repair has its own 20 ms limit.
        buildClock.Reset();
        if (fallback.Length < 2) return new List<Vector3>(fallback);
        bool direct = true;
        // A complete nav mesh path already passes the nav mesh, so only the physics check is
        // needed. Raw points need both checks.
        for (int i = 1; i < fallback.Length && direct; i++) direct = verifiedNavMeshPath ? PhysicsClear(fallback[i - 1], fallback[i]) : Clear(fallback[i - 1], fallback[i]);
        List<Vector3> baked = direct ? new List<Vector3>(fallback) : verifiedNavMeshPath ? RepairBakedRoute(fallback) : null;
        // The budget starts here and covers only the search, simplify and rounding stages.
        buildClock.Restart();
        GroundCosts costs = new GroundCosts();
        // Searches the whole span first; if that fails, it falls back to searching shorter
        // sections.
        List<Vector3> search = Search(fallback, costs) ?? SearchSections(fallback, costs);
        if (search == null || BudgetExceeded) return baked;
        search = Simplify(search, costs);
        if (BudgetExceeded) return baked;
        search = RoundCorners(search, costs);
        if (BudgetExceeded) return baked;
        // Rounded curves can come close to obstacles, so the whole route is re-verified; any
        // failure falls back to the fallback route, which may be null.
        for (int i = 1; i < search.Count; i++) if (!PhysicsClear(search[i - 1], search[i])) return baked;
        return search;
    }

    List<Vector3> RepairBakedRoute(Vector3[] corners)
    {
        // For each blocked leg, tries to stitch two complete nav mesh paths through a sideways
        // meeting point. Null means the repair failed.
        List<Vector3> result = new List<Vector3> { corners[0] }, candidates; Stopwatch clock = Stopwatch.StartNew();
        for (int i = 1; i < corners.Length; i++)
        {
            Vector3 start = result[result.Count - 1], end = corners[i];
            if (PhysicsClear(start, end)) { result.Add(end); continue; }
            while (i < corners.Length - 1 && !PhysicsClear(end, end)) end = corners[++i];
            // Horizontal direction at right angles to the leg, used to offset meeting points to
            // either side.
            Vector3 side = Vector3.Cross(Vector3.ProjectOnPlane(end - start, Vector3.up).normalized, Vector3.up);
            candidates = null;
            // Tries offsets of 1, 2, 4, 8 and 16 units, at 25%, 50% and 75% along the leg, on one
            // side and then the other. The first fully clear detour wins.
            for (float distance = 1f; distance <= 16f && candidates == null; distance *= 2f)
                for (int division = 1; division <= 3 && candidates == null; division++)
                    for (int sign = -1; sign <= 1 && candidates == null; sign += 2)
                    {
                        // A separate clock is needed because buildClock is not running at this
                        // point.
                        if (clock.Elapsed.TotalMilliseconds > 20) return null;
                        if (!NavMesh.SamplePosition(Vector3.Lerp(start, end, division * 0.25f) + side * distance * sign, out NavMeshHit meeting, 1f, NavMesh.AllAreas)) continue;
                        NavMeshPath first = new NavMeshPath(), second = new NavMeshPath();
                        if (!NavMesh.CalculatePath(start, meeting.position, NavMesh.AllAreas, first) || first.status != NavMeshPathStatus.PathComplete ||
                            !NavMesh.CalculatePath(meeting.position, end, NavMesh.AllAreas, second) || second.status != NavMeshPathStatus.PathComplete) continue;
                        candidates = new List<Vector3>(first.corners);
                        // Skips second.corners[0] because it repeats the meeting point that ends
                        // first.
                        for (int j = 1; j < second.corners.Length; j++) candidates.Add(second.corners[j]);
                        bool clear = true;
                        for (int j = 1; j < candidates.Count && clear; j++) clear = PhysicsClear(candidates[j - 1], candidates[j]);
                        if (!clear) candidates = null;
                    }
            if (candidates == null) return null;
            // Skips candidates[0], which stands in for the start point already in result.
            for (int j = 1; j < candidates.Count; j++) result.Add(candidates[j]);
        }
        return result;
    }

    /// <summary>
    /// Cuts the fallback into points no more than 40 units apart and groups them into sections at
    /// least 40 units long that end on a clear point. Each section is searched on its own at cell
    /// sizes 2, 1 and 0.5. For example, a 100 unit leg gives 3 points 33.3 apart, and the section
    /// closes at the second point (66.7).
    /// </summary>
    List<Vector3> SearchSections(Vector3[] fallback, GroundCosts costs)
    {
        if (BudgetExceeded) return null;
        List<Vector3> result = new List<Vector3> { fallback[0] };
        List<Vector3> section = new List<Vector3> { fallback[0] };
        float pending = 0;
        for (int segment = 1; segment < fallback.Length; segment++)
        {
            Vector3 previous = fallback[segment - 1], next = fallback[segment];
            int steps = Mathf.Max(1, Mathf.CeilToInt(Vector3.Distance(previous, next) / 40));
            for (int step = 1; step <= steps; step++)
            {
                if (BudgetExceeded) return null;
                Vector3 point = Vector3.Lerp(previous, next, step / (float)steps);
                pending += Vector3.Distance(section[section.Count - 1], point);
                section.Add(point);
                // The final point always closes a section, whatever its length or clearance.
                if (segment != fallback.Length - 1 || step != steps)
                {
                    if (pending < 40 || !PhysicsClear(point, point)) continue;
                }
                List<Vector3> repaired = Search(section.ToArray(), costs) ?? Search(section.ToArray(), costs, 1f) ?? Search(section.ToArray(), costs, .5f);
                if (repaired == null)
                {
                    // If no search succeeds, the straight section is used, but only if it is
                    // physically clear.
                    for (int i = 1; i < section.Count; i++) if (!PhysicsClear(section[i - 1], section[i])) return null;
                    repaired = section;
                }
                for (int i = 1; i < repaired.Count; i++) result.Add(repaired[i]);
                // The next section starts at this joint so that the pieces connect; result skips
                // each section's first point to avoid duplicates.
                section = new List<Vector3> { point };
                pending = 0;
            }
        }
        return result;
    }

    /// <summary>
    /// A* over an 8-neighbour grid keyed by integer cell offsets from start. Each node sits on the
    /// nav mesh sample nearest its cell centre.
    /// </summary>
    List<Vector3> Search(Vector3[] fallback, GroundCosts costs, float cellSize = CellSize)
    {
        if (BudgetExceeded) return null;
        Vector3 start = fallback[0], end = fallback[fallback.Length - 1];
        Bounds limits = new Bounds(start, Vector3.zero);
        foreach (Vector3 point in fallback) limits.Encapsulate(point);
        // Expand grows the total size, so the search may reach 32 units past the points
        // horizontally and 50 vertically.
        limits.Expand(new Vector3(64, 100, 64));
        Dictionary<Vector2Int, Node> nodes = new Dictionary<Vector2Int, Node>();
        // Ties on f-score are broken by insertion order. Without this, the SortedSet would treat
        // equal entries as duplicates and drop them.
        SortedSet<(float fscore, int order, Node node)> open = new SortedSet<(float, int, Node)>(Comparer<(float, int, Node)>.Create((a, b) =>
        {
            int result = a.Item1.CompareTo(b.Item1);
            return result == 0 ? a.Item2.CompareTo(b.Item2) : result;
        }));
        Node first = new Node { key = Vector2Int.zero, point = start, cost = 0 };
        nodes.Add(first.key, first);
        int order = 0, searched = 0;
        open.Add((Vector3.Distance(start, end), order++, first));
        // The counter also counts stale entries, so SearchLimit bounds the number of pops, not the
        // number of unique nodes.
        while (open.Count > 0 && searched++ < SearchLimit)
        {
            if (BudgetExceeded) return null;
            var entry = open.Min;
            open.Remove(entry);
            Node node = entry.node;
            // Nodes are re-queued whenever their cost improves, so older queue entries for an
            // already-closed node are skipped here.
            if (node.closed) continue;
            node.closed = true;
            // Stops once within 1.6 cells (3.2 units at the default size) and the straight link to
            // the exact end is clear.
            if (Vector3.Distance(node.point, end) <= cellSize * 1.6f && Clear(node.point, end))
            {
                List<Vector3> route = new List<Vector3> { end };
                for (Node s = node; s != null; s = s.parent) route.Add(s.point);
                route.Reverse();
                return route;
            }
            for (int dx = -1; dx <= 1; dx++) for (int dz = -1; dz <= 1; dz++)
            {
                if (dx == 0 && dz == 0) continue;
                Vector2Int key = node.key + new Vector2Int(dx, dz);
                if (!nodes.TryGetValue(key, out Node neighbor))
                {
                    // Uses the current node's height so the sample picks the floor at a similar
                    // level on layered geometry. Samples more than 0.85 off the cell centre are
                    // rejected.
                    Vector3 region = new Vector3(start.x + key.x * cellSize, node.point.y, start.z + key.y * cellSize);
                    if (!limits.Contains(region) || !NavMesh.SamplePosition(region, out NavMeshHit hit, 2.5f, NavMesh.AllAreas) ||
                        Vector2.Distance(new Vector2(hit.position.x, hit.position.z), new Vector2(region.x, region.z)) > .85f) continue;
                    neighbor = new Node { key = key, point = hit.position };
                    nodes.Add(key, neighbor);
                }
                if (neighbor.closed || !Clear(node.point, neighbor.point)) continue;
                // Each unit of length costs between 1 and 1.6, so the straight-line distance used
                // as the heuristic never exceeds the true cost.
                float cost = node.cost + costs.Segment(node.point, neighbor.point);
                if (cost >= neighbor.cost) continue;
                neighbor.cost = cost; neighbor.parent = node; open.Add((cost + Vector3.Distance(neighbor.point, end), order++, neighbor));
            }
        }
        return null;
    }

    bool Clear(Vector3 a, Vector3 b) => !NavMesh.Raycast(a, b, out _, NavMesh.AllAreas) && PhysicsClear(a, b);

    /// <summary>
    /// Greedy shortcutting: from each point it looks up to 16 points ahead and jumps to the
    /// farthest one that is clear and costs at most 3% more than following the path. For example,
    /// an actual cost of 10 allows a shortcut costing up to 10.3.
    /// </summary>
    List<Vector3> Simplify(List<Vector3> points, GroundCosts costs)
    {
        List<Vector3> result = new List<Vector3> { points[0] };
        for (int start = 0; start < points.Count - 1; )
        {
            // If the budget runs out, the unsimplified points are returned.
            if (BudgetExceeded) return points;
            int farthest = start + 1;
            float actual = 0;
            for (int end = start + 1; end < points.Count && end <= start + 16; end++)
            {
                actual += costs.Segment(points[end - 1], points[end]);
                if (Clear(points[start], points[end]) && costs.Segment(points[start], points[end]) <= actual * 1.03f) farthest = end;
            }
            result.Add(points[farthest]);
            start = farthest;
        }
        return result;
    }

    /// <summary>
    /// Replaces each interior vertex with a quadratic Bézier curve, using the vertex as the control
    /// point. The radius is at most 2.5 units and at most 35% of each adjacent leg, and it is
    /// halved on each of up to 6 attempts.
    /// </summary>
    List<Vector3> RoundCorners(List<Vector3> points, GroundCosts costs)
    {
        List<Vector3> rounded = new List<Vector3> { points[0] };
        for (int corner = 1; corner < points.Count - 1; corner++)
        {
            if (BudgetExceeded) return points;
            Vector3 vertex = points[corner];
            float radius = Mathf.Min(2.5f, Vector3.Distance(points[corner - 1], vertex) * .35f, Vector3.Distance(points[corner + 1], vertex) * .35f);
            bool accepted = false;
            for (int attempt = 0; attempt < 6 && !accepted; attempt++)
            {
                Vector3 start = Vector3.MoveTowards(vertex, points[corner - 1], radius), end = Vector3.MoveTowards(vertex, points[corner + 1], radius);
                List<Vector3> curve = new List<Vector3>();
                bool valid = true;
                // The curve starts from the last accepted point, so it joins whatever the previous
                // corner produced.
                Vector3 previous = rounded[rounded.Count - 1];
                int steps = Mathf.Max(8, Mathf.CeilToInt(radius * 8));
                for (int i = 0; i <= steps; i++)
                {
                    float u = i / (float)steps;
                    Vector3 raw = (1 - u) * (1 - u) * start + 2 * (1 - u) * u * vertex + u * u * end;
                    // Each sample must snap to the nav mesh, connect clearly to the previous
                    // sample, and cost no more than 0.5 over the vertex. The last rule keeps
                    // curves from leaving the footpath.
                    if (!NavMesh.SamplePosition(raw, out NavMeshHit hit, Clearance, NavMesh.AllAreas) || !Clear(previous, hit.position) || costs.At(hit.position) > costs.At(vertex) + .5f)
                    { valid = false; break; }
                    curve.Add(hit.position); previous = hit.position;
                }
                if (valid && Clear(previous, points[corner + 1]))
                {
                    rounded.AddRange(curve);
                    accepted = true;
                }
                radius *= .5f;
            }
            // If no radius works, the sharp vertex is kept.
            if (!accepted) rounded.Add(vertex);
        }
        rounded.Add(points[points.Count - 1]);
        return rounded;
    }

    /// <summary>
    /// Gives a per-unit cost multiplier: 1 on full dirt or path, 1.6 on other ground or off all
    /// terrain, and 1.2 when the point is more than 0.6 above the terrain surface.
    /// </summary>
    sealed class GroundCosts
    {
        readonly Terrain[] terrains = Terrain.activeTerrains;
        readonly Dictionary<(TerrainData data, int x, int z), float[,,]> tiles = new Dictionary<(TerrainData, int, int), float[,,]>();
        readonly Dictionary<TerrainData, bool[]> dirtLayers = new Dictionary<TerrainData, bool[]>();
        public float At(Vector3 point)
        {
            foreach (Terrain terrain in terrains)
            {
                TerrainData data = terrain.terrainData; Vector3 local = point - terrain.transform.position;
                if (local.x < 0 || local.z < 0 || local.x >= data.size.x || local.z >= data.size.z) continue;
                float height = terrain.SampleHeight(point) + terrain.transform.position.y;
                if (point.y - height > .6f) return 1.2f;
                // A layer counts as dirt if its name contains "dirt" or "path" but not "mountain";
                // the flags are cached per TerrainData.
                if (!dirtLayers.TryGetValue(data, out bool[] isDirt))
                {
                    TerrainLayer[] layers = data.terrainLayers; isDirt = new bool[layers.Length];
                    for (int i = 0; i < layers.Length; i++)
                    { string name = layers[i] ? layers[i].name.ToLowerInvariant() : ""; isDirt[i] = (name.Contains("dirt") || name.Contains("path")) && !name.Contains("mountain"); }
                    dirtLayers.Add(data, isDirt);
                }
                // Maps the local position to an alphamap texel. For example, x = 500 on a terrain
                // 1000 wide with a 512 wide alphamap gives texel 256.
                int x = Mathf.Clamp((int)(local.x / data.size.x * data.alphamapWidth), 0, data.alphamapWidth - 1);
                int z = Mathf.Clamp((int)(local.z / data.size.z * data.alphamapHeight), 0, data.alphamapHeight - 1);
                // Alphamaps are read and cached in 32×32 tiles (texel 70 falls in the tile
                // starting at 64). Edge tiles are smaller, and the array is indexed [z, x, layer].
                int ox = x / 32 * 32, oz = z / 32 * 32;
                var key = (data, ox, oz);
                if (!tiles.TryGetValue(key, out float[,,] map)) { map = data.GetAlphamaps(ox, oz, Mathf.Min(32, data.alphamapWidth - ox), Mathf.Min(32, data.alphamapHeight - oz)); tiles.Add(key, map); }
                float dirt = 0; for (int i = 0; i < Mathf.Min(isDirt.Length, map.GetLength(2)); i++) if (isDirt[i]) dirt += map[z - oz, x - ox, i];
                // Adds up the dirt layer weights; a total of 0.5 gives a cost of 1.3.
                return Mathf.Lerp(1.6f, 1, Mathf.Clamp01(dirt));
            }
            return 1.6f;
        }
        public float Segment(Vector3 a, Vector3 b)
        {
            // Averages the cost at the midpoints of pieces about one unit long and multiplies by
            // the length. A 2.5 unit segment is sampled at 1/6, 1/2 and 5/6 of the way along.
            float distance = Vector3.Distance(a, b), weighted = 0; int steps = Mathf.Max(1, Mathf.CeilToInt(distance));
            for (int i = 0; i < steps; i++) weighted += At(Vector3.Lerp(a, b, (i + .5f) / steps));
            return distance * weighted / steps;
        }
    }
    sealed class Node { public Vector2Int key; public Vector3 point; public Node parent; public float cost = float.PositiveInfinity; public bool closed; }

    /// <summary>Snaps a point to the nearest walkable surface near it, lifted slightly along the surface normal.</summary>
    public static Vector3 Ground(Vector3 point, out Vector3 normal)
    {
        normal = Vector3.up;
        float closest = float.PositiveInfinity; Vector3 result = point;
        // Casts from 0.6 above the point down 2 units, covering 0.6 above to 1.4 below. It keeps
        // the hit closest in height to the point, skipping slopes steeper than 60° and the Water
        // layer.
        foreach (RaycastHit hit in Physics.RaycastAll(point + Vector3.up * .6f, Vector3.down, 2f, Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore))
        {
            float distance = Mathf.Abs(hit.point.y - point.y);
            if (hit.normal.y < .5f || distance >= closest || hit.collider.gameObject.layer == LayerMask.NameToLayer("Water")) continue;
            closest = distance; result = hit.point; normal = hit.normal;
        }
        // If nothing qualifies, the input point is lifted straight up by 0.045.
        return result + normal * .045f;
    }
}
