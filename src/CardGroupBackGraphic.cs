/*
 * Draws a filled disc inscribed in the rect, more opaque while focused, with three thick ink
 * strokes fanning out from a shared point left of centre. Hit testing is limited to the same
 * circle, so clicks in the rect's corners miss.
 */
using UnityEngine;
using UnityEngine.UI;

// A small round paper hub behind the group badge.
public sealed class CardGroupBackGraphic : MaskableGraphic
{
    bool focused;

    public bool Focused
    {
        get { return focused; }
        set
        {
            if (focused != value)
            {
                focused = value;
                // Only a real change rebuilds the mesh, because the disc's alpha values depend on
                // the focused flag.
                SetVerticesDirty();
            }
        }
    }

    protected override void OnPopulateMesh(VertexHelper mesh)
    {
        mesh.Clear();
        Rect rect = GetPixelAdjustedRect();
        Vector2 center = rect.center;
        float radius = Mathf.Min(rect.width, rect.height) * 0.5f;
        mesh.AddVert(center, new Color(1f, 1f, 1f, focused ? 0.93f : 0.76f), Vector2.zero);
        // The centre is vertex 0 and the loop adds 65 rim vertices for 64 segments. The first and
        // last rim vertices sit at angles 0 and 2π, which closes the fan; triangles start at i =
        // 1, the first being (0, 1, 2) and the last (0, 64, 65).
        for (int i = 0; i <= 64; i++)
        {
            float angle = i * Mathf.PI * 2f / 64f;
            mesh.AddVert(center + new Vector2(Mathf.Cos(angle), Mathf.Sin(angle)) * radius,
                new Color(1f, 1f, 1f, focused ? 1f : 0.9f), Vector2.zero);
            if (i > 0) mesh.AddTriangle(0, i, i + 1);
        }
        Color ink = new Color(0.39f, 0.34f, 0.28f, 1f);
        // One stroke runs horizontally from -0.38r to +0.38r, and the other two run from the left
        // end to (-0.02r, ±0.34r); every stroke is 0.11r wide.
        Vector2 tail = center + new Vector2(-radius * 0.38f, 0f);
        AddStroke(mesh, tail, center + new Vector2(radius * 0.38f, 0f), radius * 0.11f, ink);
        AddStroke(mesh, tail, center + new Vector2(-radius * 0.02f, radius * 0.34f), radius * 0.11f, ink);
        AddStroke(mesh, tail, center + new Vector2(-radius * 0.02f, -radius * 0.34f), radius * 0.11f, ink);
    }

    static void AddStroke(VertexHelper mesh, Vector2 start, Vector2 end, float width, Color color)
    {
        Vector2 normal = (end - start).normalized;
        Vector2 side = new Vector2(-normal.y, normal.x) * width * 0.5f;
        // The first index is read before the four corners are added so the two triangles can
        // address them; they split the quad along the start-minus-side to end-plus-side diagonal.
        int index = mesh.currentVertCount;
        mesh.AddVert(start - side, color, Vector2.zero);
        mesh.AddVert(start + side, color, Vector2.zero);
        mesh.AddVert(end + side, color, Vector2.zero);
        mesh.AddVert(end - side, color, Vector2.zero);
        mesh.AddTriangle(index, index + 1, index + 2);
        mesh.AddTriangle(index, index + 2, index + 3);
    }

    public override bool Raycast(Vector2 screenPoint, Camera eventCamera)
    {
        if (!base.Raycast(screenPoint, eventCamera)) return false;
        if (!RectTransformUtility.ScreenPointToLocalPointInRectangle(rectTransform, screenPoint, eventCamera, out Vector2 local)) return false;
        // Compares squared distances to avoid a square root. A point counts as inside when its
        // distance from the rect centre is at most half the shorter side, the same radius used for
        // the drawn disc.
        return (local - rectTransform.rect.center).sqrMagnitude <=
            Mathf.Pow(Mathf.Min(rectTransform.rect.width, rectTransform.rect.height) * 0.5f, 2f);
    }
}
