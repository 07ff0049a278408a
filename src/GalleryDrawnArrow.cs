/*
 * Builds the arrow in OnPopulateMesh from a cubic Bézier, sampled in coordinates normalised to the
 * rect and joined by quad strokes, plus two head strokes that meet at its end; PointRight stores
 * the flag and marks the vertices dirty so the mesh is rebuilt.
 */
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Hand-drawn curved arrow, built as a mesh of short strokes in the graphic's
/// colour. PointRight mirrors it horizontally.
/// </summary>
[RequireComponent(typeof(CanvasRenderer))]
public sealed class GalleryDrawnArrow : MaskableGraphic {
    private bool pointRight;

    public void PointRight(bool value) {
        pointRight = value;
        SetVerticesDirty();
    }

    protected override void OnPopulateMesh(VertexHelper mesh) {
        mesh.Clear();
        var rect = rectTransform.rect;

        Vector2 Point(float x, float y) {
            // x is mirrored unless pointRight, so by default the curve ends near the left edge; y
            // runs up from the bottom.
            return new Vector2(rect.xMin + (pointRight ? x : 1 - x) * rect.width, rect.yMin + y * rect.height);
        }

        var start = Point(.16f, .96f);
        var controlA = Point(.10f, .47f);
        var controlB = Point(.34f, .13f);
        var end = Point(.86f, .14f);
        // Three percent of the shorter side, e.g. a 200 by 100 rect gives strokes 3 units wide.
        var width = Mathf.Min(rect.width, rect.height) * .03f;
        var previous = start;
        const int steps = 28;
        for (var step = 1; step <= steps; step++) {
            var time = step / (float)steps;
            var inverse = 1 - time;
            var current = inverse * inverse * inverse * start
                + 3 * inverse * inverse * time * controlA
                + 3 * inverse * time * time * controlB
                + time * time * time * end;
            // The sine varies each segment's width by up to 12 percent for a hand-drawn look.
            Stroke(previous, current, width * (1 + .12f * Mathf.Sin(time * 13)), mesh);
            previous = current;
        }

        Stroke(Point(.67f, .31f), end, width, mesh);
        Stroke(end, Point(.63f, .04f), width, mesh);
    }

    private void Stroke(Vector2 a, Vector2 b, float width, VertexHelper mesh) {
        var n = (b - a).normalized;
        // Half the width along the perpendicular on each side gives the quad its full width.
        var normal = new Vector2(-n.y, n.x) * width * .5f;
        // Triangles use this base index so they refer only to the four vertices added here.
        var index = mesh.currentVertCount;
        mesh.AddVert(a - normal, color, Vector2.zero);
        mesh.AddVert(a + normal, color, Vector2.zero);
        mesh.AddVert(b + normal, color, Vector2.zero);
        mesh.AddVert(b - normal, color, Vector2.zero);
        mesh.AddTriangle(index, index + 1, index + 2);
        mesh.AddTriangle(index, index + 2, index + 3);
    }
}
