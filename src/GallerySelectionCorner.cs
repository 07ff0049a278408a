/*
 * Fills the top-left half of the RectTransform with a triangle whose three corners are rounded,
 * drawn in the graphic's color. Each corner adds seven curve points in order around the edge, and
 * one fan of triangles from a centre vertex joins them.
 */
using UnityEngine;
using UnityEngine.UI;

[RequireComponent(typeof(CanvasRenderer))]
public sealed class GallerySelectionCorner : MaskableGraphic
{
    protected override void OnPopulateMesh(VertexHelper mesh)
    {
        mesh.Clear();
        Rect rect = rectTransform.rect;
        Vector2[] corners = { new Vector2(0f, 1f), new Vector2(1f, 1f), Vector2.zero };
        // The fan centre is the centroid (1/3, 2/3) of the three normalized corners, which keeps
        // every fan triangle inside the convex outline.
        mesh.AddVert(new Vector3(rect.xMin + rect.width / 3f, rect.yMin + rect.height * 2f / 3f), color, Vector2.zero);
        for (int side = 0; side < 3; side++)
        {
            Vector2 corner = corners[side];
            // For corner (0,1), start moves 16% toward (0,0), giving (0,0.84), and end moves
            // toward (1,1), giving (0.16,1). The curve below bends through the corner as its
            // control point.
            Vector2 start = Vector2.Lerp(corner, corners[(side + 2) % 3], 0.16f);
            Vector2 end = Vector2.Lerp(corner, corners[(side + 1) % 3], 0.16f);
            for (int step = 0; step <= 6; step++)
            {
                float t = step / 6f;
                Vector2 point = (1f - t) * (1f - t) * start + 2f * (1f - t) * t * corner + t * t * end;
                mesh.AddVert(new Vector3(rect.xMin + point.x * rect.width, rect.yMin + point.y * rect.height), color, Vector2.zero);
            }
        }
        // Three corners times seven steps gives 21 outline vertices, numbered 1 to 21 after the
        // centre vertex.
        int vertexCount = 21;
        for (int i = 0; i < vertexCount; i++)
        {
            // At i = 20 the modulo wraps vertex 21 back to vertex 1, which closes the outline.
            mesh.AddTriangle(0, i + 1, (i + 1) % vertexCount + 1);
        }
    }
}
