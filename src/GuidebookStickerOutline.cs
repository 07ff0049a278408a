/*
 * Draws a dashed outline as a UI mesh. The outline is either a convex hull around sprite geometry
 * pushed outward by a margin, or the RectTransform's rectangle when no artwork is set. SetArtwork
 * builds the hull once and returns it as an Artwork, which the other SetArtwork overload can apply
 * as is. Every setter marks the vertices dirty, and OnPopulateMesh walks the loop and emits one
 * quad per dash. Selection widens the line, and the rectangle-only scales change the width, dash
 * and gap.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Dashed cut line in the Graphic's colour: around a sticker's artwork (the hull of its sprites,
/// a few units out), or, with no artwork, around the RectTransform as a rectangle.
/// </summary>
[RequireComponent(typeof(CanvasRenderer))]
public sealed class GuidebookStickerOutline : MaskableGraphic
{
    const float Margin = 5f, Thickness = 1.5f, Dash = 5f, Gap = 4f;

    /// <summary>A species' cut line, built once from its sprites and reused.</summary>
    public sealed class Artwork
    {
        public readonly Vector2[] points;
        public Artwork(Vector2[] points) { this.points = points; }
    }

    Artwork artwork;
    bool selected, solid;
    float dashScale = 1f, dashLengthScale = 1f;

    /// <summary>Builds the line from each sprite's vertices placed by its matrix, then offset.</summary>
    public Artwork SetArtwork(Sprite[] sprites, Matrix4x4[] placements, Vector2 offset)
    {
        var points = new List<Vector2>();
        // placements is indexed alongside sprites, so it must be at least as long. Null sprites
        // are skipped.
        for (int i = 0; i < sprites.Length; i++)
            if (sprites[i] != null)
                foreach (var vertex in sprites[i].vertices)
                    points.Add((Vector2)placements[i].MultiplyPoint3x4(vertex) + offset);
        var hull = Hull(points);
        Vector2 centre = Vector2.zero;
        foreach (var point in hull) centre += point;
        if (hull.Count > 0) centre /= hull.Count;
        // Each hull point moves 5 units away from the centroid of the hull points, not along the
        // edge normals. Example: centroid (0, 0) and point (10, 0) give (15, 0). A point at the
        // centroid has a zero direction and does not move.
        for (int i = 0; i < hull.Count; i++) hull[i] += (hull[i] - centre).normalized * Margin;
        var built = new Artwork(hull.ToArray());
        SetArtwork(built);
        return built;
    }

    public void SetArtwork(Artwork outline) { artwork = outline; SetVerticesDirty(); }
    public void SetSelected(bool value) { if (selected == value) return; selected = value; SetVerticesDirty(); }
    public void SetRectangleDashScale(float scale) { dashScale = scale; SetVerticesDirty(); }
    public void SetRectangleDashLengthScale(float scale) { dashLengthScale = scale; SetVerticesDirty(); }
    public void SetSolidRectangle(bool value) { solid = value; SetVerticesDirty(); }

    protected override void OnPopulateMesh(VertexHelper mesh)
    {
        mesh.Clear();
        Vector2[] loop;
        // Selection multiplies the width by 1.6; for example, 1.5 becomes 2.4.
        float width = Thickness * (selected ? 1.6f : 1f), dash = Dash, gap = Gap;
        if (artwork != null) loop = artwork.points;
        else
        {
            var r = rectTransform.rect;
            loop = new[] { new Vector2(r.xMin, r.yMin), new Vector2(r.xMin, r.yMax), new Vector2(r.xMax, r.yMax), new Vector2(r.xMax, r.yMin) };
            // dashScale scales the width and the gap, while dashLengthScale scales only the dash.
            // Artwork outlines ignore both.
            width *= dashScale;
            dash *= dashLengthScale;
            gap *= dashScale;
        }
        // Fewer than two points draw nothing. With exactly two points the loop runs there and
        // back.
        if (loop.Length < 2) return;
        // The dash pattern runs on round the loop, so corners do not restart it.
        float along = 0f;
        for (int i = 0; i < loop.Length; i++)
        {
            Vector2 from = loop[i], to = loop[(i + 1) % loop.Length];
            float length = Vector2.Distance(from, to);
            for (float t = 0f; t < length;)
            {
                // Example with dash 5 and gap 4 (period 9): along = 7 gives phase 7, which is in
                // the gap, so the step is 9 − 7 = 2, or less if the edge ends sooner.
                float phase = along % (dash + gap);
                if (dash + gap - phase < 1e-4f) phase = 0f; // rounding left a sliver of the last gap
                // The 1e-4 floor keeps t advancing, so a zero-length step cannot stall the loop.
                float step = Mathf.Max(1e-4f, Mathf.Min(length - t, phase < dash ? dash - phase : dash + gap - phase));
                // In solid mode every step is drawn, so the line is continuous but still made of
                // separate quads.
                if (solid || phase < dash) Segment(mesh, Vector2.Lerp(from, to, t / length), Vector2.Lerp(from, to, (t + step) / length), width);
                t += step;
                along += step;
            }
        }
    }

    void Segment(VertexHelper mesh, Vector2 a, Vector2 b, float width)
    {
        // side is the perpendicular half-width; the quad spans from a − side to b + side.
        Vector2 direction = (b - a).normalized, side = new Vector2(-direction.y, direction.x) * (width * 0.5f);
        int first = mesh.currentVertCount;
        mesh.AddVert(a - side, color, Vector2.zero);
        mesh.AddVert(a + side, color, Vector2.zero);
        mesh.AddVert(b + side, color, Vector2.zero);
        mesh.AddVert(b - side, color, Vector2.zero);
        mesh.AddTriangle(first, first + 1, first + 2);
        mesh.AddTriangle(first, first + 2, first + 3);
    }

    /// <summary>Convex hull, counter-clockwise (monotone chain).</summary>
    static List<Vector2> Hull(List<Vector2> points)
    {
        // With fewer than three points there is no hull, so a copy of the input is returned.
        if (points.Count < 3) return new List<Vector2>(points);
        // Sorts the caller's list in place, by x and then by y.
        points.Sort((p, q) => p.x != q.x ? p.x.CompareTo(q.x) : p.y.CompareTo(q.y));
        var hull = new List<Vector2>();
        // Pass 0 builds the lower chain from left to right and pass 1 the upper chain from right
        // to left. Each pass drops its last point because that point starts the other chain. Cross
        // ≤ 0 also removes collinear points.
        for (int pass = 0; pass < 2; pass++)
        {
            int start = hull.Count;
            for (int i = 0; i < points.Count; i++)
            {
                var point = points[pass == 0 ? i : points.Count - 1 - i];
                while (hull.Count >= start + 2 && Cross(hull[hull.Count - 2], hull[hull.Count - 1], point) <= 0f) hull.RemoveAt(hull.Count - 1);
                hull.Add(point);
            }
            hull.RemoveAt(hull.Count - 1);
        }
        return hull;
    }

    static float Cross(Vector2 o, Vector2 a, Vector2 b) => (a.x - o.x) * (b.y - o.y) - (a.y - o.y) * (b.x - o.x);
}
