/*
 * Two UI graphics draw fixed icons as flat-coloured triangles. Each point is a fraction of the
 * RectTransform's width and height, so the icon stretches with the rect. The pen glyph builds its
 * mesh from one point table. The keyboard glyph builds a border frame and keys from axis-aligned
 * quads.
 */
using UnityEngine;
using UnityEngine.UI;

public sealed class PhotoTitlePenGlyph : MaskableGraphic
{
    protected override void OnPopulateMesh(VertexHelper mesh)
    {
        mesh.Clear();
        var rect = rectTransform.rect;
        Vector2[] points =
        {
            new Vector2(0.22f, .30f), new Vector2(.34f, .20f), new Vector2(.86f, .72f), new Vector2(.74f, .84f),
            new Vector2(.11f, .08f), new Vector2(.20f, .28f), new Vector2(.31f, .17f),
            new Vector2(.78f, .88f), new Vector2(.90f, .76f), new Vector2(.98f, .84f), new Vector2(.86f, .96f)
        };
        // Vertices are added in table order because the triangle indices below refer to it, e.g.
        // (.5, .5) lands at the rect's centre.
        foreach (var p in points) mesh.AddVert(new Vector3(rect.xMin + p.x * rect.width,
            rect.yMin + p.y * rect.height, 0), color, Vector2.zero);
        // Indices 0–3 form a diagonal band, 4–6 a triangle below its lower-left end, and 7–10 a
        // quad beyond its upper-right end.
        mesh.AddTriangle(0, 1, 2); mesh.AddTriangle(0, 2, 3);
        mesh.AddTriangle(4, 6, 5); mesh.AddTriangle(7, 8, 9); mesh.AddTriangle(7, 9, 10);
    }
}

public sealed class PhotoTitleKeyboardGlyph : MaskableGraphic
{
    protected override void OnPopulateMesh(VertexHelper mesh)
    {
        mesh.Clear();
        Quad(mesh, 0, 0, 1, .08f); Quad(mesh, 0, .92f, 1, 1); Quad(mesh, 0, .08f, .05f, .92f);
        Quad(mesh, .95f, .08f, 1, .92f);
        // Two rows of six keys, each .09 wide on a .13 step, so the last key spans .77–.86 and
        // stays inside the right border at .95.
        for (var row = 0; row < 2; row++)
            for (var key = 0; key < 6; key++)
                Quad(mesh, .12f + key * .13f, .46f + row * .23f, .21f + key * .13f, .61f + row * .23f);
        Quad(mesh, .25f, .18f, .75f, .32f);
    }

    void Quad(VertexHelper mesh, float x0, float y0, float x1, float y1)
    {
        var r = rectTransform.rect;
        // The base index is read before adding vertices so the triangle indices stay right after
        // earlier quads: 0 for the first quad, 4 for the next.
        var i = mesh.currentVertCount;
        mesh.AddVert(new Vector3(r.xMin + x0 * r.width, r.yMin + y0 * r.height), color, Vector2.zero);
        mesh.AddVert(new Vector3(r.xMin + x0 * r.width, r.yMin + y1 * r.height), color, Vector2.zero);
        mesh.AddVert(new Vector3(r.xMin + x1 * r.width, r.yMin + y1 * r.height), color, Vector2.zero);
        mesh.AddVert(new Vector3(r.xMin + x1 * r.width, r.yMin + y0 * r.height), color, Vector2.zero);
        mesh.AddTriangle(i, i + 1, i + 2); mesh.AddTriangle(i, i + 2, i + 3);
    }
}
