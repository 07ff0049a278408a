/*
 * Draws a dashed ring as a UI mesh of sixty quads in the graphic's colour, centred on the rect's
 * local origin, with its radius set to half the rect's shorter side.
 */
using UnityEngine;
using UnityEngine.UI;

/// <summary>Dashed ring drawn as a UI mesh.</summary>
public sealed class LetterStampRing : MaskableGraphic
{
    protected override void OnPopulateMesh(VertexHelper vh)
    {
        vh.Clear();
        float radius = Mathf.Min(rectTransform.rect.width, rectTransform.rect.height) * 0.5f;
        // Ring thickness is 4.5 percent of the radius, with a minimum of 2 units; a 100-unit
        // radius gives 4.5.
        float width = Mathf.Max(2f, radius * 0.045f);
        const int segments = 20;
        for (int i = 0; i < segments; i++)
        {
            for (int dash = 0; dash < 3; dash++)
            {
                // Each of the 20 segments holds three dashes, each spanning 0.21 of the segment's
                // 18-degree arc, which leaves 0.37 of the arc blank before the next segment.
                float start = (i + dash * 0.21f) * Mathf.PI * 2f / segments;
                float end = (i + (dash + 1) * 0.21f) * Mathf.PI * 2f / segments;
                int vertex = vh.currentVertCount;
                // The outer edge comes first, then the inner edge; the two triangles below join
                // the four corners into one straight-edged quad.
                vh.AddVert(new Vector3(Mathf.Cos(start), Mathf.Sin(start)) * radius, color, Vector2.zero);
                vh.AddVert(new Vector3(Mathf.Cos(end), Mathf.Sin(end)) * radius, color, Vector2.zero);
                vh.AddVert(new Vector3(Mathf.Cos(start), Mathf.Sin(start)) * (radius - width), color, Vector2.zero);
                vh.AddVert(new Vector3(Mathf.Cos(end), Mathf.Sin(end)) * (radius - width), color, Vector2.zero);
                vh.AddTriangle(vertex, vertex + 1, vertex + 2);
                vh.AddTriangle(vertex + 2, vertex + 1, vertex + 3);
            }
        }
    }
}
