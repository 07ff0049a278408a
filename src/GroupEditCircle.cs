/*
 * Draws a filled ellipse inscribed in the RectTransform's rect as a 32-segment triangle fan around
 * a centre vertex, so a non-square rect gives an ellipse.
 */
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// A filled circle of the graphic's colour, inscribed in its rect.
/// </summary>
public sealed class GroupEditCircle : MaskableGraphic
{
    const int Segments = 32;

    protected override void OnPopulateMesh(VertexHelper vh)
    {
        vh.Clear();
        Rect r = rectTransform.rect;
        Vector2 radius = r.size * 0.5f;
        vh.AddVert(r.center, color, new Vector2(0.5f, 0.5f));
        // i runs up to Segments inclusive, so the last rim vertex repeats the first and closes the
        // fan. Rim vertex i sits at index i + 1, so triangle (0, i, i + 1) joins it to the
        // previous rim vertex.
        for (int i = 0; i <= Segments; i++)
        {
            float angle = i * Mathf.PI * 2f / Segments;
            Vector2 unit = new Vector2(Mathf.Cos(angle), Mathf.Sin(angle));
            vh.AddVert(r.center + Vector2.Scale(unit, radius), color, unit * 0.5f + Vector2.one * 0.5f);
            if (i > 0) vh.AddTriangle(0, i, i + 1);
        }
    }
}
