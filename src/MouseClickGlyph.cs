/*
 * Draws a mouse icon as a procedural UI mesh. The icon has a pulsing highlighted quarter-disc on
 * the left or right button, an outline made of two arcs, divider lines and a dark wheel stroke.
 * Update marks the vertices dirty every frame, so the pulse colour is recomputed on every rebuild.
 */
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Procedural proportional mouse glyph with only the relevant button highlighted.
/// A Canvas pulse directs attention without replacing an image asset.
/// </summary>
[RequireComponent(typeof(RectTransform), typeof(CanvasRenderer))]
public sealed class MouseClickGlyph : MaskableGraphic
{
    /// <summary>
    /// Indices 0 to 16 hold the upper arc and indices 17 to 33 hold the lower arc. The array is
    /// reused across rebuilds.
    /// </summary>
    private readonly Vector2[] outline = new Vector2[34];

    public bool RightButton { get; set; }

    private void Update() => SetVerticesDirty();

    protected override void OnPopulateMesh(VertexHelper mesh)
    {
        mesh.Clear();
        // The design space is 22 by 28 units, and taking the smaller ratio keeps the proportions.
        // For example, a 44x84 rect gives min(2, 3) = 2.
        float scale = Mathf.Min(rectTransform.rect.width / 22f, rectTransform.rect.height / 28f);
        Vector2 center = rectTransform.rect.center;
        Vector2 Point(float x, float y) => center + new Vector2(x, y) * scale;
        Color baseTint = color;
        // The lerp factor swings between 0.3 and 0.8 using unscaled time, so the pulse keeps going
        // while timeScale is 0.
        Color lit = Color.Lerp(baseTint, new Color(.9f, .62f, .25f, baseTint.a),
            .55f + .25f * Mathf.Sin(Time.unscaledTime * 4f));
        float side = RightButton ? 1f : -1f;
        Vector2 buttonCenter = Point(0, 2);
        Vector2 previous = Point(side * 8f, 2);
        // This builds a fan of 13 triangles from (0,2) that sweeps from (±8,5) up to (0,13). The
        // starting point (±8,2) closes the bottom edge of the button.
        for (int i = 0; i <= 12; i++)
        {
            float t = Mathf.Lerp(0f, Mathf.PI * .5f, i / 12f);
            Vector2 next = Point(side * 8f * Mathf.Cos(t), 5f + 8f * Mathf.Sin(t));
            Triangle(mesh, buttonCenter, previous, next, lit);
            previous = next;
        }
        for (int i = 0; i <= 16; i++)
        {
            float t = Mathf.PI * i / 16f;
            // The upper arc runs from (8,5) through (0,13) to (-8,5). The lower arc runs from
            // (-8,-5) through (0,-13) to (8,-5), and the straight joins between the arcs form the
            // sides.
            outline[i] = Point(8f * Mathf.Cos(t), 5f + 8f * Mathf.Sin(t));
            outline[17 + i] = Point(-8f * Mathf.Cos(t), -5f - 8f * Mathf.Sin(t));
        }
        for (int i = 0; i < outline.Length; i++)
            Line(mesh, outline[i], outline[(i + 1) % outline.Length], 1.7f * scale, baseTint);
        Line(mesh, Point(-8, 2), Point(8, 2), 1.4f * scale, baseTint);
        Line(mesh, Point(0, 2), Point(0, 13), 1.4f * scale, baseTint);
        // Small dark wheel cutout; avoids a low-resolution circle asset.
        Line(mesh, Point(0, 5), Point(0, 9), 3.3f * scale, new Color(.18f, .11f, .07f, baseTint.a));
    }

    private static void Triangle(VertexHelper mesh, Vector2 a, Vector2 b, Vector2 c, Color tint)
    {
        int i = mesh.currentVertCount;
        mesh.AddVert(a, tint, Vector2.zero); mesh.AddVert(b, tint, Vector2.zero); mesh.AddVert(c, tint, Vector2.zero);
        mesh.AddTriangle(i, i + 1, i + 2);
    }

    private static void Line(VertexHelper mesh, Vector2 a, Vector2 b, float width, Color tint)
    {
        // Both ends are shifted by half the width along the perpendicular to form a quad. A
        // zero-length segment gives a zero normal and therefore a flat quad.
        Vector2 normal = new Vector2(-(b - a).normalized.y, (b - a).normalized.x) * width * .5f;
        int i = mesh.currentVertCount;
        mesh.AddVert(a - normal, tint, Vector2.zero); mesh.AddVert(a + normal, tint, Vector2.zero);
        mesh.AddVert(b + normal, tint, Vector2.zero); mesh.AddVert(b - normal, tint, Vector2.zero);
        mesh.AddTriangle(i, i + 1, i + 2); mesh.AddTriangle(i + 2, i + 3, i);
    }
}
