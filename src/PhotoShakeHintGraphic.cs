/*
 * Builds a monochrome line-art icon procedurally: a photo frame, a mirrored arrow on each side, an
 * angled arm shape and two concentric arcs. Each stroke is given in coordinates that are fractions
 * of the RectTransform size around its centre, so the drawing scales with the rect. A non-square
 * rect stretches the drawing. Line turns each stroke into one thin quad in the graphic's color,
 * and OnPopulateMesh rebuilds the whole mesh each time the canvas asks for it.
 */
using UnityEngine;
using UnityEngine.UI;

/// <summary>Draws a photo in a frame with a monochrome shake-up arrow.</summary>
[RequireComponent(typeof(CanvasRenderer))]
public sealed class PhotoShakeHintGraphic : MaskableGraphic
{
    protected override void OnPopulateMesh(VertexHelper mesh)
    {
        mesh.Clear();
        // Photo frame.
        Line(mesh, new Vector2(-0.18f, -0.24f), new Vector2(0.18f, -0.24f));
        Line(mesh, new Vector2(0.18f, -0.24f), new Vector2(0.18f, 0.24f));
        Line(mesh, new Vector2(0.18f, 0.24f), new Vector2(-0.18f, 0.24f));
        Line(mesh, new Vector2(-0.18f, 0.24f), new Vector2(-0.18f, -0.24f));
        // This extra horizontal line crosses the frame 0.1 above its bottom edge.
        Line(mesh, new Vector2(-0.18f, -0.14f), new Vector2(0.18f, -0.14f));
        // Motion lines with arrowheads on both sides of the photo.
        for (int side = -1; side <= 1; side += 2)
        {
            // With side at -1 and then +1, the shaft runs outward from 0.26 to 0.46, and two barbs
            // run back to 0.38 at ±0.08.
            Line(mesh, new Vector2(side * 0.26f, 0f), new Vector2(side * 0.46f, 0f));
            Line(mesh, new Vector2(side * 0.46f, 0f), new Vector2(side * 0.38f, 0.08f));
            Line(mesh, new Vector2(side * 0.46f, 0f), new Vector2(side * 0.38f, -0.08f));
        }
        // Behind/left arm; the hand and arrow come forward to the right and end at the evidence.
        Line(mesh, new Vector2(0.02f, -0.36f), new Vector2(0.02f, -0.02f));
        Line(mesh, new Vector2(0.02f, -0.02f), new Vector2(0.08f, 0.01f));
        Line(mesh, new Vector2(0.08f, 0.01f), new Vector2(0.13f, -0.03f));
        Line(mesh, new Vector2(0.13f, -0.03f), new Vector2(0.13f, -0.2f));
        Line(mesh, new Vector2(0.13f, -0.2f), new Vector2(0.25f, -0.26f));
        Line(mesh, new Vector2(0.25f, -0.26f), new Vector2(0.25f, -0.36f));
        // This draws two arcs around (0.08, 0.01), with radius 0.1 for the inner arc and 0.165 for
        // the outer arc.
        for (int extension = 0; extension < 2; extension++)
        {
            const int segments = 12;
            for (int i = 0; i < segments; i++)
            {
                // Each arc has 12 chords of 10°: i=0 starts at 35°, and i=11 runs from 145° to
                // 155°.
                float start = (35 + i * 10) * Mathf.Deg2Rad;
                // Dense overlapping segments are continuous after the canvas transform and translation.
                const float segment = 10f * Mathf.Deg2Rad;
                Vector2 center = new Vector2(0.08f, 0.01f);
                float stroke = 0.1f + extension * 0.065f;
                Line(
                    mesh,
                    center + new Vector2(Mathf.Cos(start), Mathf.Sin(start)) * stroke,
                    center + new Vector2(Mathf.Cos(start + segment), Mathf.Sin(start + segment)) * stroke);
            }
        }
    }

    /// <summary>
    /// Each endpoint maps from fractions to local space; for example, x 0.18 on a 200-wide rect
    /// centred at 0 becomes 36.
    /// </summary>
    private void Line(VertexHelper mesh, Vector2 from, Vector2 to)
    {
        Rect rect = rectTransform.rect;
        from = rect.center + Vector2.Scale(from, rect.size);
        to = rect.center + Vector2.Scale(to, rect.size);
        // The half-thickness is 1.2% of the shorter side, so a 100×100 rect gives a stroke 2.4
        // units wide; a zero-length segment gives a zero-width quad.
        Vector2 side = new Vector2(-(to - from).y, (to - from).x).normalized
            * Mathf.Min(rect.width, rect.height) * 0.012f;
        // The index is taken before the four vertices are added, so both triangles refer to this
        // quad only.
        int vertex = mesh.currentVertCount;
        mesh.AddVert(from - side, color, Vector2.zero);
        mesh.AddVert(from + side, color, Vector2.zero);
        mesh.AddVert(to + side, color, Vector2.zero);
        mesh.AddVert(to - side, color, Vector2.zero);
        mesh.AddTriangle(vertex, vertex + 1, vertex + 2);
        mesh.AddTriangle(vertex, vertex + 2, vertex + 3);
    }
}
