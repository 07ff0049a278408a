/*
 * Places a small graphic in the top corner of its parent Image and makes its mesh wobble with a
 * DialogueBubbleEdgeWave. Every LateUpdate, KeepInCorner cancels the parent's scale and bakes the
 * parent sprite's opaque outline into three edge profiles, once per sprite. It then searches for a
 * point just inside the wave-displaced outline. Update dirties the vertices each frame, so
 * ModifyMesh reruns and pushes each vertex outward by the wave at that vertex's angle. The bubble
 * reference is shared: whichever of KeepInCorner or ModifyMesh finds it first keeps it.
 */
using UnityEngine;
using UnityEngine.UI;

[DisallowMultipleComponent]
public sealed class DialogueBadgeFlow : BaseMeshEffect
{
    DialogueBubbleEdgeWave bubble;
    Sprite outlineSprite;
    /// <summary>
    /// Profiles baked from the sprite as 0..1 fractions: topEdge holds, per column, the largest
    /// opaque row; leftEdge and rightEdge hold, per row, the outermost opaque x.
    /// </summary>
    float[] topEdge;
    float[] leftEdge;
    float[] rightEdge;

    void Update()
    {
        if (graphic != null && graphic.isActiveAndEnabled)
        {
            // Marking vertices dirty every frame makes ModifyMesh run again, so the wobble follows
            // the wave as it animates.
            graphic.SetVerticesDirty();
        }
    }

    void LateUpdate()
    {
        KeepInCorner();
    }

    public void KeepInCorner()
    {
        var rectTransform = (RectTransform)transform;
        if (rectTransform.parent == null) return;
        var parentScale = rectTransform.parent.localScale;
        // A near-zero parent scale would make the 1/scale counter-scaling blow up, so placement is
        // skipped.
        if (Mathf.Abs(parentScale.x) < 0.001f || Mathf.Abs(parentScale.y) < 0.001f) return;
        // A negative x scale means the parent is mirrored: the badge anchors top-left instead of
        // top-right, and the target fraction becomes 0.08 instead of 0.92.
        var flipped = parentScale.x < 0f;
        rectTransform.anchorMin = rectTransform.anchorMax = new Vector2(flipped ? 0f : 1f, 1f);
        rectTransform.pivot = new Vector2(0.5f, 0.5f);
        // The inverse of the parent scale keeps the badge at its own size and unmirrored; e.g. a
        // parent scale of (-2, 0.5) gives (-0.5, 2).
        rectTransform.localScale = new Vector3(1f / parentScale.x, 1f / parentScale.y, 1f);
        var image = rectTransform.parent.GetComponent<Image>();
        if (image == null || image.overrideSprite == null) return;
        CacheOutline(image.overrideSprite);
        if (bubble == null) bubble = image.GetComponent<DialogueBubbleEdgeWave>();
        var bounds = image.rectTransform.rect;
        var tailScaleX = Mathf.Abs(parentScale.x);
        var tailScaleY = Mathf.Abs(parentScale.y);
        // Just over half the badge size plus a margin, in local units; e.g. a badge 40 wide gives
        // 0.53*40+10 = 31.2.
        var inset = rectTransform.rect.width * 0.53f + 10f;
        var gap = rectTransform.rect.height * 0.53f + 10f;
        var target = new Vector2(flipped ? 0.08f : 0.92f, 0.85f);
        // Each pass reads the displaced outline at the current target and steps inward by the
        // margins as fractions of the parent rect. It divides by parent scale because the badge is
        // counter-scaled, then moves the target halfway there.
        for (var guess = 0; guess < 32; guess++)
        {
            var edge = AnimatedEdge(target.y, false, flipped, bounds);
            var side = AnimatedEdge(target.x, true, flipped, bounds);
            var cornerX = edge + (flipped ? 1f : -1f) * inset / (bounds.width * tailScaleX);
            var cornerY = side - gap / (bounds.height * tailScaleY);
            target = Vector2.Lerp(target, new Vector2(cornerX, cornerY), 0.5f);
        }
        rectTransform.localPosition = new Vector3(
            Mathf.Lerp(bounds.xMin, bounds.xMax, target.x),
            Mathf.Lerp(bounds.yMin, bounds.yMax, target.y),
            rectTransform.localPosition.z);
    }

    /// <summary>
    /// Finds where the animated outline crosses a coordinate. With top set, it samples topEdge at
    /// x=outline and returns the displaced height; otherwise it samples the left or right profile
    /// at y=outline and returns the displaced x. Six passes shift the sample parameter by the
    /// remaining error, because the wave also moves points along the outline.
    /// </summary>
    float AnimatedEdge(float coordinate, bool top, bool flipped, Rect bounds)
    {
        var outline = coordinate;
        var displaced = Vector2.zero;
        for (var i = 0; i < 6; i++)
        {
            var point = top ? new Vector2(outline, Sample(topEdge, outline)) :
                new Vector2(Sample(flipped ? leftEdge : rightEdge, outline), outline);
            var offset = bubble != null ? bubble.SampleRenderedDisplacement(point) : Vector2.zero;
            displaced = point + new Vector2(offset.x / bounds.width, offset.y / bounds.height);
            outline = Mathf.Clamp01(outline + coordinate - (top ? displaced.x : displaced.y));
        }
        return top ? displaced.y : displaced.x;
    }

    /// <summary>
    /// Linear lookup into a profile: t=0.5 over 512 entries gives 255.5, blending entries 255 and
    /// 256 equally. The upper index is clamped, so t=1 returns the last entry.
    /// </summary>
    static float Sample(float[] values, float t)
    {
        var exact = Mathf.Clamp01(t) * (values.Length - 1);
        var index = Mathf.FloorToInt(exact);
        return Mathf.Lerp(values[index], values[Mathf.Min(index + 1, values.Length - 1)], exact - index);
    }

    void CacheOutline(Sprite sprite)
    {
        // Baking is skipped while the same sprite is cached; a new sprite replaces all three
        // arrays.
        if (outlineSprite == sprite && topEdge != null) return;
        const int OutlineWidth = 512;
        const int OutlineHeight = 256;
        var previous = RenderTexture.active;
        var bakedSprite = RenderTexture.GetTemporary(OutlineWidth, OutlineHeight, 0, RenderTextureFormat.ARGB32);
        var pixels = new Texture2D(OutlineWidth, OutlineHeight, TextureFormat.RGBA32, false);
        try
        {
            var uv = UnityEngine.Sprites.DataUtility.GetOuterUV(sprite);
            // Only the sprite's own rectangle of its texture, taken from the outer UVs, is blitted
            // into a fixed 512x256 target, so the profiles are sprite-relative whatever the source
            // size.
            Graphics.Blit(sprite.texture, bakedSprite, new Vector2(uv.z - uv.x, uv.w - uv.y), new Vector2(uv.x, uv.y));
            RenderTexture.active = bakedSprite;
            pixels.ReadPixels(new Rect(0f, 0f, OutlineWidth, OutlineHeight), 0, 0);
            var colors = pixels.GetPixels32();
            topEdge = new float[OutlineWidth];
            leftEdge = new float[OutlineHeight];
            rightEdge = new float[OutlineHeight];
            for (var y = 0; y < OutlineHeight; y++)
            {
                leftEdge[y] = 1f;
                for (var x = 0; x < OutlineWidth; x++)
                {
                    // Alpha below 128 counts as empty. A row with no opaque pixel keeps leftEdge 1
                    // and rightEdge 0; a column with none keeps topEdge 0.
                    if (colors[y * OutlineWidth + x].a < 128) continue;
                    var normalizedX = x / (float)(OutlineWidth - 1);
                    leftEdge[y] = Mathf.Min(leftEdge[y], normalizedX);
                    rightEdge[y] = Mathf.Max(rightEdge[y], normalizedX);
                    topEdge[x] = y / (float)(OutlineHeight - 1);
                }
            }
            outlineSprite = sprite;
        }
        finally
        {
            RenderTexture.active = previous;
            RenderTexture.ReleaseTemporary(bakedSprite);
            Object.Destroy(pixels);
        }
    }

    public override void ModifyMesh(VertexHelper vertices)
    {
        if (!IsActive()) return;
        if (bubble == null) bubble = GetComponentInParent<DialogueBubbleEdgeWave>();
        if (bubble == null) return;
        var bounds = graphic.rectTransform.rect;
        var center = bounds.center;
        // The wobble amplitude is 4.5% of half the smaller side, so it scales with the badge; an
        // empty rect returns here.
        var radius = Mathf.Min(bounds.width, bounds.height) * 0.5f;
        if (radius <= 0f) return;
        var vertex = UIVertex.simpleVert;
        for (var i = 0; i < vertices.currentVertCount; i++)
        {
            vertices.PopulateUIVertex(ref vertex, i);
            var offset = (Vector2)vertex.position - center;
            // A vertex at the centre has no direction to push along.
            if (offset.sqrMagnitude < 0.001f) continue;
            // The angle is wrapped to a 0..1 turn: right is 0, up 0.25, left 0.5 and down 0.75.
            var angle = Mathf.Repeat(Mathf.Atan2(offset.y, offset.x) / (Mathf.PI * 2f), 1f);
            var outward = bubble.SampleWave(angle) * radius * 0.045f;
            vertex.position += (Vector3)(offset.normalized * outward);
            vertices.SetUIVertex(vertex, i);
        }
    }
}
