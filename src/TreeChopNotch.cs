/*
 * Cuts a wedge-shaped notch into a tree's bark meshes at runtime and puts them back on reset. On
 * the first hit that counts, ApplyCut collects each readable mesh under the Model child whose
 * renderer has a bark-shader material and spans the hit height. It gives each one an extra wood
 * material slot and a fresh output mesh. Every deeper hit rebuilds those meshes from the untouched
 * originals: triangles are clipped against two slanted planes that meet inside the trunk, and the
 * notch faces are filled in as an extra submesh. ResetCut, which also runs on disable and destroy,
 * restores the original meshes and materials and frees the runtime objects.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

[DisallowMultipleComponent]
public sealed class TreeChopNotch : MonoBehaviour
{
    /// <summary>
    /// Hit point in this transform's local space, captured when trunks are collected; later hits
    /// reuse it, so the notch stays where it started and follows the tree if it moves.
    /// </summary>
    Vector3 localContact;
    /// <summary>
    /// Highest clamped damage applied so far; a hit only rebuilds when it is larger than this, and
    /// ResetCut sets it back to zero.
    /// </summary>
    float progress;
    /// <summary>
    /// One entry per collected bark mesh; while this is empty, the next ApplyCut collects again
    /// from its own contact.
    /// </summary>
    readonly List<Trunk> trunks = new List<Trunk>();

    public static Color ExposedWoodColor => new Color(0.76f, 0.49f, 0.24f);
    public float Progress => progress;

    /// <summary>
    /// Adds the component on demand; for a dead tree it only undoes an existing notch and never
    /// adds the component.
    /// </summary>
    public static void Show(GameObject tree, Vector3 contact, float damage)
    {
        if (tree == null) return;
        if (IsDeadTree(tree))
        {
            tree.GetComponent<TreeChopNotch>()?.ResetCut();
            return;
        }
        var notch = tree.GetComponent<TreeChopNotch>();
        if (notch == null) notch = tree.AddComponent<TreeChopNotch>();
        notch.ApplyCut(contact, damage);
    }

    public void ApplyCut(Vector3 contact, float damage)
    {
        if (IsDeadTree(gameObject))
        {
            ResetCut();
            return;
        }
        // Damage is a 0..1 fraction of full notch depth; values equal to or below what is already
        // shown are ignored, so the notch never shrinks.
        damage = Mathf.Clamp01(damage);
        if (damage <= progress) return;

        if (trunks.Count == 0)
        {
            // If Model is missing, the method returns before progress changes, so the next hit
            // tries again.
            localContact = transform.InverseTransformPoint(contact);
            var model = transform.Find("Model");
            if (model == null) return;
            foreach (var filter in model.GetComponentsInChildren<MeshFilter>(true))
            {
                var renderer = filter.GetComponent<MeshRenderer>();
                // Rebuild reads vertex and triangle data from the mesh, so meshes that are not
                // readable are skipped.
                if (renderer == null || filter.sharedMesh == null || !filter.sharedMesh.isReadable) continue;
                Material[] materials = renderer.sharedMaterials;
                Material bark = Array.Find(materials, material => material != null && material.shader.name.Contains("Bark"));
                // Only renderers whose world bounds straddle the hit height are cut.
                if (bark == null || contact.y < renderer.bounds.min.y || contact.y > renderer.bounds.max.y) continue;
                // The wood material copies the bark material with a flat color and a white
                // texture, and is appended as a new last material slot.
                var wood = new Material(bark) { name = "Tree notch exposed wood (runtime)" };
                wood.SetColor("_BaseColor", ExposedWoodColor);
                wood.SetTexture("_BaseMap", Texture2D.whiteTexture);
                if (wood.HasProperty("_BarkFade")) wood.SetFloat("_BarkFade", 0f);
                Material[] updated = new Material[materials.Length + 1];
                materials.CopyTo(updated, 0);
                updated[materials.Length] = wood;
                renderer.sharedMaterials = updated;
                // The original mesh and material array are kept for ResetCut. The output mesh uses
                // 32-bit indices because Rebuild gives each triangle its own three vertices, which
                // can push the count past 65535.
                trunks.Add(new Trunk { filter = filter, renderer = renderer, original = filter.sharedMesh, materials = materials, wood = wood, cut = new Mesh { name = "Tree chop notch (runtime)", indexFormat = UnityEngine.Rendering.IndexFormat.UInt32 } });
            }
        }
        // If no mesh qualified, progress still advances but trunks stays empty.
        progress = damage;
        // Once trunks exist, the position passed for this hit is replaced by the stored local
        // point.
        contact = transform.TransformPoint(localContact);
        foreach (var trunk in trunks) Rebuild(trunk, contact, damage);
    }

    static bool IsDeadTree(GameObject tree) => tree.CompareTag("DeadTree-Interactive") || tree.GetComponent<DeadTreeBreak>() != null;

    /// <summary>
    /// Regenerates trunk.cut from the original mesh each time, so hits never stack geometry;
    /// clipping is done in world space and the result is converted back to the filter's local
    /// space.
    /// </summary>
    static void Rebuild(Trunk trunk, Vector3 contact, float damage)
    {
        Mesh mesh = trunk.original;
        Transform transform = trunk.filter.transform;
        Vector3[] positions = mesh.vertices;
        Vector2[] uvs = mesh.uv;
        Color[] colors = mesh.colors;
        Vertex[] world = new Vertex[positions.Length];
        // Meshes without UVs or colors return empty arrays, so missing entries default to zero UV
        // and white.
        for (int i = 0; i < positions.Length; i++)
            world[i] = new Vertex { position = transform.TransformPoint(positions[i]), uv = i < uvs.Length ? uvs[i] : Vector2.zero, color = i < colors.Length ? colors[i] : Color.white };

        // Horizontal cross-section at the contact height; with fewer than three points the mesh
        // does not reach that height and is left as it was.
        var contactSection = Section(mesh, world, new Plane(Vector3.up, contact));
        if (contactSection.Count < 3) return;
        Bounds bounds = new Bounds(contactSection[0].position, Vector3.zero);
        foreach (var point in contactSection) bounds.Encapsulate(point.position);

        // Outward is the horizontal direction from the section centre to the contact; a contact
        // within 1 cm of the centre falls back to -transform.forward.
        Vector3 outward = contact - bounds.center;
        outward.y = 0f;
        if (outward.sqrMagnitude < 0.0001f) outward = -transform.forward;
        outward.Normalize();
        float contactMin = float.MaxValue;
        float contactMax = float.MinValue;
        foreach (var point in contactSection)
        {
            float extent = Vector3.Dot(point.position - bounds.center, outward);
            contactMax = Mathf.Max(contactMax, extent);
            contactMin = Mathf.Min(contactMin, extent);
        }
        // Width of the section along outward, at least 0.1. For example, width 1.0 and damage 0.5
        // give depth 0.39 and height 0.135, so the tip sits 0.39 inside the outer edge and the
        // notch mouth there is 0.27 tall.
        float radius = Mathf.Max(0.1f, contactMax - contactMin);
        float depth = radius * Mathf.Lerp(0.06f, 0.72f, damage);
        float height = radius * Mathf.Lerp(0.04f, 0.23f, damage);
        Vector3 tip = bounds.center + outward * (contactMax - depth);
        float slope = height / depth;
        // Both planes pass through the tip. A point is inside the notch when it is on the negative
        // side of both, meaning within slope times its outward distance from the tip, above or
        // below the tip height.
        Plane[] cuts = { new Plane(Vector3.up - outward * slope, tip), new Plane(-Vector3.up - outward * slope, tip) };

        var vertices = new List<Vertex>();
        var triangles = new List<int>[mesh.subMeshCount + 1];
        for (int i = 0; i < triangles.Length; i++) triangles[i] = new List<int>();
        for (int sub = 0; sub < mesh.subMeshCount; sub++)
        {
            int[] source = mesh.GetTriangles(sub);
            for (int t = 0; t < source.Length; t += 3)
            {
                var polygon = new List<Vertex> { world[source[t]], world[source[t + 1]], world[source[t + 2]] };
                // Each cut peels off the part outside the notch into the triangle's own submesh.
                // What stays inside both planes is dropped, which removes the wedge, and an empty
                // remainder stops early.
                foreach (var cut in cuts)
                {
                    Emit(Clip(polygon, cut, false), vertices, triangles[sub]);
                    polygon = Clip(polygon, cut, true);
                    if (polygon.Count < 3) break;
                }
            }
        }
        // Each notch face is a section of the original mesh along one plane, sorted into a fan and
        // clipped to the notch side of the other plane; both faces go into the extra last submesh.
        for (int i = 0; i < 2; i++)
        {
            var capSection = Section(mesh, world, cuts[i]);
            SortSection(capSection, -cuts[i].normal);
            Emit(Clip(capSection, cuts[1 - i], true), vertices, triangles[triangles.Length - 1]);
        }

        var cutVertices = new List<Vector3>(vertices.Count);
        var cutUvs = new List<Vector2>(vertices.Count);
        var cutColors = new List<Color>(vertices.Count);
        foreach (var vertex in vertices)
        {
            cutVertices.Add(transform.InverseTransformPoint(vertex.position));
            cutUvs.Add(vertex.uv);
            cutColors.Add(vertex.color);
        }
        trunk.cut.Clear();
        trunk.cut.SetVertices(cutVertices);
        trunk.cut.SetUVs(0, cutUvs);
        trunk.cut.SetColors(cutColors);
        trunk.cut.subMeshCount = triangles.Length;
        for (int i = 0; i < triangles.Length; i++) trunk.cut.SetTriangles(triangles[i], i);
        // Emit never shares vertices between triangles, so the recalculated normals are per face
        // and the whole output mesh shades faceted.
        trunk.cut.RecalculateNormals();
        trunk.cut.RecalculateTangents();
        trunk.cut.RecalculateBounds();
        trunk.filter.sharedMesh = trunk.cut;
    }

    /// <summary>
    /// Clips a polygon against one plane. keepInside true keeps distance &lt;= 0 and false keeps
    /// distance &gt;= 0, so points on the plane land on both sides. Each side change inserts a
    /// crossing point at t = d_prev / (d_prev - d_cur); for example, 0.2 then -0.6 gives t = 0.25.
    /// </summary>
    static List<Vertex> Clip(List<Vertex> polygon, Plane plane, bool keepInside)
    {
        var result = new List<Vertex>();
        if (polygon.Count == 0) return result;
        var previous = polygon[polygon.Count - 1];
        float previousDistance = plane.GetDistanceToPoint(previous.position);
        bool previousInside = keepInside ? previousDistance <= 0f : previousDistance >= 0f;
        foreach (var current in polygon)
        {
            float distance = plane.GetDistanceToPoint(current.position);
            bool inside = keepInside ? distance <= 0f : distance >= 0f;
            if (inside != previousInside)
                result.Add(Vertex.Lerp(previous, current, previousDistance / (previousDistance - distance)));
            if (inside) result.Add(current);
            previous = current;
            previousDistance = distance;
            previousInside = inside;
        }
        return result;
    }

    /// <summary>
    /// Fan-triangulates from the first vertex, skips slivers whose cross product is below 1e-4 in
    /// length, and appends three new vertices per triangle.
    /// </summary>
    static void Emit(List<Vertex> polygon, List<Vertex> vertices, List<int> indices)
    {
        for (int i = 1; i + 1 < polygon.Count; i++)
        {
            Vector3 area = Vector3.Cross(polygon[i].position - polygon[0].position, polygon[i + 1].position - polygon[0].position);
            if (area.sqrMagnitude < 0.00000001f) continue;
            int start = vertices.Count;
            vertices.Add(polygon[0]);
            vertices.Add(polygon[i]);
            vertices.Add(polygon[i + 1]);
            indices.Add(start);
            indices.Add(start + 1);
            indices.Add(start + 2);
        }
    }

    /// <summary>
    /// Collects, in no particular order, the points where mesh edges cross a plane. Points within 1
    /// mm of an earlier one are merged, which drops the duplicates that come from edges shared by
    /// two triangles.
    /// </summary>
    static List<Vertex> Section(Mesh mesh, Vertex[] vertices, Plane plane)
    {
        var points = new List<Vertex>();
        for (int sub = 0; sub < mesh.subMeshCount; sub++)
        {
            int[] triangles = mesh.GetTriangles(sub);
            for (int t = 0; t < triangles.Length; t += 3)
            {
                for (int edge = 0; edge < 3; edge++)
                {
                    Vertex a = vertices[triangles[t + edge]];
                    Vertex b = vertices[triangles[t + (edge + 1) % 3]];
                    float distanceA = plane.GetDistanceToPoint(a.position);
                    float distanceB = plane.GetDistanceToPoint(b.position);
                    if (distanceA * distanceB > 0f || Mathf.Abs(distanceA - distanceB) < 0.000001f) continue;
                    Vertex point = Vertex.Lerp(a, b, distanceA / (distanceA - distanceB));
                    if (!points.Exists(v => (v.position - point.position).sqrMagnitude < 0.000001f)) points.Add(point);
                }
            }
        }
        return points;
    }

    /// <summary>
    /// Orders points by angle around their centroid in the plane perpendicular to normal, so Emit
    /// can fan them. The helper axis avoids Vector3.up when the normal is nearly vertical, where
    /// the cross product would vanish.
    /// </summary>
    static void SortSection(List<Vertex> points, Vector3 normal)
    {
        if (points.Count < 3) return;
        Vector3 center = Vector3.zero;
        foreach (var point in points) center += point.position;
        center /= points.Count;
        Vector3 axis = Vector3.Cross(normal, Mathf.Abs(normal.y) < 0.9f ? Vector3.up : Vector3.right).normalized;
        Vector3 other = Vector3.Cross(normal, axis);
        points.Sort((a, b) => Mathf.Atan2(Vector3.Dot(a.position - center, other), Vector3.Dot(a.position - center, axis))
            .CompareTo(Mathf.Atan2(Vector3.Dot(b.position - center, other), Vector3.Dot(b.position - center, axis))));
    }

    /// <summary>
    /// After the first call the list is empty, so repeated calls change nothing.
    /// </summary>
    public void ResetCut()
    {
        foreach (var trunk in trunks)
        {
            if (trunk.filter != null) trunk.filter.sharedMesh = trunk.original;
            if (trunk.renderer != null) trunk.renderer.sharedMaterials = trunk.materials;
            Release(trunk.cut);
            Release(trunk.wood);
        }
        trunks.Clear();
        progress = 0f;
    }

    static void Release(UnityEngine.Object resource)
    {
        // Destroy is deferred and meant for play mode; in the editor the object is destroyed
        // immediately.
        if (Application.isPlaying) Destroy(resource);
        else DestroyImmediate(resource);
    }

    /// <summary>
    /// Restoring here keeps renderers from being left on meshes and materials this component
    /// created.
    /// </summary>
    void OnDisable() => ResetCut();
    void OnDestroy() => ResetCut();

    sealed class Trunk
    {
        public MeshFilter filter;
        public MeshRenderer renderer;
        public Mesh original;
        public Material[] materials;
        public Mesh cut;
        public Material wood;
    }
    /// <summary>
    /// World-space vertex; Lerp blends position, UV and color together, so clipped points get
    /// matching attributes.
    /// </summary>
    struct Vertex
    {
        public Vector3 position;
        public Vector2 uv;
        public Color color;
        public static Vertex Lerp(Vertex a, Vertex b, float t) => new Vertex { position = Vector3.Lerp(a.position, b.position, t), uv = Vector2.Lerp(a.uv, b.uv, t), color = Color.Lerp(a.color, b.color, t) };
    }
}
