using UnityEngine;
using UnityEngine.UI;

// Adds one smooth, soap-like edge oscillation without affecting the dialogue
// bubble's text layout.
[DisallowMultipleComponent, RequireComponent(typeof(Image))]
public sealed class DialogueBubbleEdgeWave : BaseMeshEffect
{
	[SerializeField, Min(0f)] private float amplitude = 2.7f;
	[SerializeField, Min(0f)] private float rotationsPerSecond = 0.11f;
	[SerializeField, Range(1f, 8f)] private int wavesAroundEdge = 5;
	[SerializeField, Range(4f, 40f)] private int horizontalSegments = 32;
	[SerializeField, Range(4f, 24f)] private int verticalSegments = 12;
	[SerializeField, Range(0.05f, 0.5f)] private float edgeDepth = 0.28f;
	private Image image;

	// One organic traveling wave with a much slower, related drift.
	public float SampleWave(float perimeterPosition)
	{
		// Unscaled time keeps the edge moving while the game is paused with timeScale 0.
		float phase = Time.unscaledTime * rotationsPerSecond * Mathf.PI * 2f;
		// The integer wave counts make both terms periodic in perimeterPosition, so 0 and 1 sample
		// the same value and the contour closes without a seam.
		return Mathf.Sin(perimeterPosition * wavesAroundEdge * Mathf.PI * 2f - phase) +
			Mathf.Sin(perimeterPosition * (wavesAroundEdge + 2) * Mathf.PI * 2f + phase * 0.63f + 1.2f) * 0.32f;
	}

	private Vector2 VertexDisplacement(float normalizedX, float normalizedY)
	{
		float left = normalizedX;
		float right = 1f - normalizedX;
		float bottom = normalizedY;
		float top = 1f - normalizedY;
		// Edge distance is in normalized units, so edgeDepth is a fraction of width or height, not
		// pixels; a wide bubble gets a wider moving band horizontally.
		float distanceFromEdge = Mathf.Min(Mathf.Min(left, right), Mathf.Min(bottom, top));
		// Only the immediate border moves. Flat fill vertices stay together, so
		// the semi-transparent center does not tear into visible sub-bubbles.
		float edgeInfluence = 1f - Mathf.SmoothStep(0f, edgeDepth, distanceFromEdge);

		Vector2 direction;
		float perimeterPosition;
		// This walks around the outline once. Adjacent mesh cells therefore
		// have closely related offsets, producing a single closed contour.
		if (bottom <= left && bottom <= right && bottom <= top)
		{
			direction = Vector2.down;
			// Each side takes a quarter of the perimeter; bottom runs 0 to 0.25, right 0.25 to
			// 0.5, top 0.5 to 0.75 going right to left, left 0.75 to 1 going top to bottom, so
			// position is continuous around the loop.
			perimeterPosition = normalizedX * 0.25f;
		}
		else if (right <= left && right <= top)
		{
			direction = Vector2.right;
			perimeterPosition = 0.25f + normalizedY * 0.25f;
		}
		else if (top <= left)
		{
			direction = Vector2.up;
			perimeterPosition = 0.75f - normalizedX * 0.25f;
		}
		else
		{
			direction = Vector2.left;
			perimeterPosition = 1f - normalizedY * 0.25f;
		}

		// Use one coherent traveling wave for the whole perimeter.
		float wave = SampleWave(perimeterPosition);
		return direction * (wave * amplitude * edgeInfluence);
	}

	public Vector2 SampleRenderedDisplacement(Vector2 uv)
	{
		// Use the same triangle diagonal the mesh generator creates, so the
		// result matches where the animated mesh is actually drawn.
		if (!isActiveAndEnabled) return Vector2.zero;
		// Out-of-range UV is clamped to the mesh edge; uv of exactly 1 lands in the last cell with
		// a local fraction of 1 instead of indexing past the grid.
		float fractionalX = Mathf.Clamp01(uv.x) * horizontalSegments;
		float fractionalY = Mathf.Clamp01(uv.y) * verticalSegments;
		int firstX = Mathf.Min(Mathf.FloorToInt(fractionalX), horizontalSegments - 1);
		int firstY = Mathf.Min(Mathf.FloorToInt(fractionalY), verticalSegments - 1);
		float localX = fractionalX - firstX;
		float localY = fractionalY - firstY;
		Vector2 bottomLeft = VertexDisplacement((float)firstX / horizontalSegments, (float)firstY / verticalSegments);
		Vector2 topRight = VertexDisplacement((firstX + 1f) / horizontalSegments, (firstY + 1f) / verticalSegments);
		// The cell is split along bottom-left to top-right, matching the two triangles added in
		// ModifyMesh, so the weights here are barycentric for whichever triangle holds the point.
		if (localY >= localX)
		{
			Vector2 topLeft = VertexDisplacement((float)firstX / horizontalSegments, (firstY + 1f) / verticalSegments);
			return bottomLeft * (1f - localY) + topLeft * (localY - localX) + topRight * localX;
		}

		Vector2 bottomRight = VertexDisplacement((firstX + 1f) / horizontalSegments, (float)firstY / verticalSegments);
		return bottomLeft * (1f - localX) + topRight * localY + bottomRight * (localX - localY);
	}

	protected override void Awake()
	{
		base.Awake();
		image = GetComponent<Image>();
	}

	private void Update()
	{
		// Mesh effects are cached by UI layout. Mark only actively rendered
		// dialogue visuals dirty so the animation continues while its canvas
		// updates normally without pegging every inactive/offscreen entity.
		if (graphic != null && graphic.isActiveAndEnabled && !graphic.canvasRenderer.cull)
			graphic.SetVerticesDirty();
	}

	public override void ModifyMesh(VertexHelper vertexHelper)
	{
		// Without a sprite there are no outer UVs, so the Image's own mesh is left in place.
		if (!IsActive() || image == null || image.overrideSprite == null) return;

		Rect rect = graphic.rectTransform.rect;
		// A zero-size rect would collapse every vertex to one point.
		if (rect.width <= 0f || rect.height <= 0f) return;

		// Replace the rectangular Image mesh. Vertices near the perimeter are
		// displaced along the edge normal while every vertex keeps its normal UV.
		Vector4 uvBounds = UnityEngine.Sprites.DataUtility.GetOuterUV(image.overrideSprite);
		Color32 color = graphic.color;
		vertexHelper.Clear();

		for (int y = 0; y <= verticalSegments; y++)
		{
			float normalizedY = (float)y / verticalSegments;
			for (int x = 0; x <= horizontalSegments; x++)
			{
				float normalizedX = (float)x / horizontalSegments;
				Vector2 position = new Vector2(Mathf.Lerp(rect.xMin, rect.xMax, normalizedX),
					Mathf.Lerp(rect.yMin, rect.yMax, normalizedY));
				position += VertexDisplacement(normalizedX, normalizedY);

				UIVertex vertex = UIVertex.simpleVert;
				vertex.position = position;
				vertex.color = color;
				vertex.uv0 = new Vector2(Mathf.Lerp(uvBounds.x, uvBounds.z, normalizedX),
					Mathf.Lerp(uvBounds.y, uvBounds.w, normalizedY));
				vertexHelper.AddVert(vertex);
			}
		}

		// Vertices were added row by row with columns per row, so index = y * columns + x; with 32
		// by 12 segments that is 33 * 13 = 429 vertices and 768 triangles.
		int columns = horizontalSegments + 1;
		for (int y = 0; y < verticalSegments; y++)
		{
			for (int x = 0; x < horizontalSegments; x++)
			{
				int bottomLeft = y * columns + x;
				int bottomRight = bottomLeft + 1;
				int topLeft = bottomLeft + columns;
				int topRight = topLeft + 1;
				vertexHelper.AddTriangle(bottomLeft, topLeft, topRight);
				vertexHelper.AddTriangle(bottomLeft, topRight, bottomRight);
			}
		}
	}
}
