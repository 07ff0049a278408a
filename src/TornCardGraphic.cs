using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.UI;

/// <summary>A UI graphic which owns a clipped triangle-set captured from another painted graphic.</summary>
[RequireComponent(typeof(CanvasRenderer))]
public sealed class TornCardGraphic : MaskableGraphic {
    /// <summary>Untextured source geometry, retained after its original graphics are hidden.</summary>
    private List<UIVertex> vertices;

    /// <summary>
    /// A private reference to the painted source's texture. Keeping this pointer lets text fragments
    /// reuse their original SDF atlas even when the source graphic is disabled.
    /// </summary>
    private Texture texture;

    /// <summary>
    /// Supplies the texture which the UI material should sample: the captured source texture, or
    /// white when none was captured.
    /// </summary>
    public override Texture mainTexture =>
        texture != null ? texture : Texture2D.whiteTexture;

    /// <summary>
    /// Copies the source graphic's canvas mesh and keeps the part on one side of a zig-zag seam at
    /// cutY, spanning width from left in twelve notches.
    /// </summary>
    public void Capture(Graphic source, RectTransform origin, float cutY, float left, float width,
        bool upper) {
        raycastTarget = false;
        // TMP text materials are often canvas-material instances. Binding them directly allows their
        // SDF distance-field parameters, atlas coordinates, outlines and dynamic font programs to work.
        material = source is TMP_Text text ? text.fontSharedMaterial :
            (source is TMP_SubMeshUI subMesh ? subMesh.sharedMaterial : source.material);
        bool sourceIsText = source is TMP_Text || source is TMP_SubMeshUI;
        texture = sourceIsText && material != null && material.HasProperty("_MainTex")
            ? material.GetTexture("_MainTex") : source.mainTexture;

        // The UI canvas stores the exact glyph and graphic meshes after layout/batching. Copy its
        // triangles rather than asking TMP to re-compose a mesh with different vertex transforms.
        Mesh sourceMesh = source.canvasRenderer.GetMesh();
        if (sourceMesh == null) {
            // An empty vertex list still gets a rebuild so the graphic draws nothing rather than
            // stale geometry.
            vertices = new List<UIVertex>(); SetAllDirty(); return;
        }
        Vector3[] positions = sourceMesh.vertices;
        int[] triangles = sourceMesh.triangles;
        Color32[] colors = sourceMesh.colors32;
        Vector3[] meshNormals = sourceMesh.normals;
        Vector4[] meshTangents = sourceMesh.tangents;
        // TMP can keep extra glyph data in auxiliary UV streams, so copy every available UI-mesh stream
        // rather than constructing the ghost from vertex positions and colors alone.
        var uv0Source = new List<Vector4>();
        var uv1Source = new List<Vector4>();
        var uv2Source = new List<Vector4>();
        var uv3Source = new List<Vector4>();
        sourceMesh.GetUVs(0, uv0Source);
        sourceMesh.GetUVs(1, uv1Source);
        sourceMesh.GetUVs(2, uv2Source);
        sourceMesh.GetUVs(3, uv3Source);
        var triangles0 = new List<UIVertex>(triangles.Length);
        for (int start = 0; start + 2 < triangles.Length; start += 3) {
            int a = triangles[start], b = triangles[start + 1], c = triangles[start + 2];
            // Triangles indexing outside the vertex array are dropped rather than throwing.
            if (a < 0 || b < 0 || c < 0 || a >= positions.Length || b >= positions.Length || c >= positions.Length) continue;
            for (int i = 0; i < 3; i++) {
                int index = triangles[start + i];
                UIVertex vertex = UIVertex.simpleVert;
                vertex.position = positions[index];
                // Streams shorter than the positions fall back to white colour or the simpleVert
                // defaults.
                vertex.color = index < colors.Length ? colors[index] : (Color32)Color.white;
                if (index < meshNormals.Length) vertex.normal = meshNormals[index];
                if (index < meshTangents.Length) vertex.tangent = meshTangents[index];
                if (index < uv0Source.Count) vertex.uv0 = uv0Source[index];
                if (index < uv1Source.Count) vertex.uv1 = uv1Source[index];
                if (index < uv2Source.Count) vertex.uv2 = uv2Source[index];
                if (index < uv3Source.Count) vertex.uv3 = uv3Source[index];
                triangles0.Add(vertex);
            }
        }
        // Keep the fragment in its parent's graphic space while retaining the live source transform.
        for (int i = 0; i < triangles0.Count; i++) {
            UIVertex vertex = triangles0[i];
            // Moves vertices from the source graphic's local space into the card's space, where
            // cutY and left were measured.
            vertex.position = origin.InverseTransformPoint(source.rectTransform.TransformPoint(vertex.position));
            triangles0[i] = vertex;
        }

        vertices = new List<UIVertex>();
        // Each triangle is clipped against twelve vertical strips, so a triangle crossing n strips
        // produces up to n pieces.
        float notchWidth = width / 12f;
        for (int start = 0; start + 2 < triangles0.Count; start += 3) {
            for (int notch = 0; notch < 12; notch++) {
                // The perforated seam interlocks on the shared centre line, yet retains the
                // deterministic stepping.  A small opposed phase ensures that the two halves
                // can be seen to fit together as they peel away, rather than mirroring each
                // other's raw torn letters.
                float left0 = left + notch * notchWidth;
                // Even notches put the seam 1.2% of the width below cutY and odd ones above; for
                // width 300 that is ±3.6 units.
                float lowStep = cutY + (notch % 2 == 0 ? -1f : 1f) * width * 0.012f;
                // Slope of the seam across one notch, rising on even notches and falling on odd
                // ones, so the seam zig-zags.
                float vertical = ((cutY + (notch % 2 == 0 ? 1f : -1f) * width * 0.012f)
                    - lowStep) / notchWidth;
                var part = new List<UIVertex> { triangles0[start], triangles0[start + 1], triangles0[start + 2] };
                part = Clip(part, Vector2.right, left0);
                part = Clip(part, Vector2.left, -(left0 + notchWidth));
                // Upper keeps points above the seam line and lower keeps points below, so the
                // halves share the same edge.
                float side = upper ? 1f : -1f;
                part = Clip(part, new Vector2(-vertical, 1f) * side,
                    (lowStep - vertical * left0) * side);
                // Clipped convex polygons are fanned back into triangles from their first vertex.
                for (int i = 1; i + 1 < part.Count; i++) {
                    vertices.Add(part[0]); vertices.Add(part[i]); vertices.Add(part[i + 1]);
                }
            }
        }
        SetAllDirty();
    }

    /// <summary>
    /// Sutherland–Hodgman clip of a convex polygon against one half-plane; points with dot(normal,
    /// p) &gt;= distance are kept.
    /// </summary>
    private static List<UIVertex> Clip(List<UIVertex> input, Vector2 normal, float distance) {
        var output = new List<UIVertex>();
        if (input.Count == 0) return output;
        UIVertex previous = input[input.Count - 1];
        float previousValue = Vector2.Dot(normal, previous.position) - distance;
        foreach (UIVertex vertex in input) {
            float value = Vector2.Dot(normal, vertex.position) - distance;
            if ((value >= 0f) != (previousValue >= 0f)) {
                // Fraction along the edge where the signed distance crosses zero; both signs
                // differ, so the divisor is never zero.
                float amount = previousValue / (previousValue - value);
                var intersection = previous;
                intersection.position = Vector3.LerpUnclamped(previous.position, vertex.position, amount);
                intersection.uv0 = Vector4.LerpUnclamped(previous.uv0, vertex.uv0, amount);
                intersection.uv1 = Vector4.LerpUnclamped(previous.uv1, vertex.uv1, amount);
                intersection.uv2 = Vector4.LerpUnclamped(previous.uv2, vertex.uv2, amount);
                intersection.uv3 = Vector4.LerpUnclamped(previous.uv3, vertex.uv3, amount);
                intersection.color = Color.LerpUnclamped(previous.color, vertex.color, amount);
                output.Add(intersection);
            }
            if (value >= 0f) output.Add(vertex);
            previous = vertex; previousValue = value;
        }
        return output;
    }

    protected override void OnPopulateMesh(VertexHelper vh) {
        vh.Clear();
        if (vertices == null) return;
        for (int i = 0; i < vertices.Count; i++) vh.AddVert(vertices[i]);
        // Vertices are stored as independent triples, so triangles index them in order.
        for (int i = 0; i + 2 < vertices.Count; i += 3) vh.AddTriangle(i, i + 1, i + 2);
    }
}
