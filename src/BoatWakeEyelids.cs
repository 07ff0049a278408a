/*
 * Draws two screen-covering eyelids as a UI mesh, with a gap between them that widens as the
 * opening goes from 0 to 1. SetOpening clamps the value and marks the mesh for rebuild; at a full
 * opening of 1 nothing is drawn.
 */
using UnityEngine;
using UnityEngine.UI;

/// <summary>Two eyelid shapes that cover the view and part as the opening grows.</summary>
public sealed class BoatWakeEyelids : MaskableGraphic
{
    private float opening;

    public void SetOpening(float value)
    {
        opening = Mathf.Clamp01(value);
        SetVerticesDirty();
    }

    public static float HalfGapAt(float u, float height, float amount)
    {
        amount = Mathf.Clamp01(amount);
        // u from 0 to 1 across the width maps to -1 to 1, so the gap starts as a half-circle
        // profile.
        float normalized = (u - 0.5f) / 0.5f;
        // The gap is rounded at first and flattens to slightly past the full
        // height over the last 35% of the opening.
        float moundFloor = Mathf.Lerp(Mathf.Sqrt(Mathf.Max(0f, 1f - normalized * normalized)), 1.02f,
            Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(0.65f, 1f, amount)));
        // At amount 1 the half gap is 0.51 × 1.02 × height, about 0.52 of the height, wider than
        // half the rect, so both lids clear the edges. At amount 0.5 the center half gap is 0.255
        // of the height.
        return height * 0.51f * amount * moundFloor;
    }

    protected override void OnPopulateMesh(VertexHelper mesh)
    {
        mesh.Clear();
        if (opening >= 1f) return;
        Rect rect = rectTransform.rect;
        // Builds 65 columns of four vertices each, from the top edge down to the bottom edge;
        // extending one unit past each edge leaves no seam. Each pair of columns adds two
        // triangles for the top lid and two for the bottom lid.
        const int columns = 64;
        for (int i = 0; i <= columns; i++)
        {
            float u = i / (float)columns;
            float x = Mathf.Lerp(rect.xMin, rect.xMax, u);
            float half = HalfGapAt(u, rect.height, opening);
            mesh.AddVert(new Vector3(x, rect.yMax + 1f), color, Vector2.zero);
            mesh.AddVert(new Vector3(x, rect.center.y + half), color, Vector2.zero);
            mesh.AddVert(new Vector3(x, rect.center.y - half), color, Vector2.zero);
            mesh.AddVert(new Vector3(x, rect.yMin - 1f), color, Vector2.zero);
            if (i == 0) continue;
            int previous = (i - 1) * 4;
            int current = i * 4;
            mesh.AddTriangle(previous, current, previous + 1);
            mesh.AddTriangle(previous + 1, current, current + 1);
            mesh.AddTriangle(previous + 2, current + 2, previous + 3);
            mesh.AddTriangle(previous + 3, current + 2, current + 3);
        }
    }
}
