/*
 * Builds and toggles two procedural highlight meshes for a storage box. One is a ring of flat
 * dashes tracing a rounded rectangle just above the base. The other is a dashed frame following
 * the box's top profile on both sides, with end posts and crossbars. Both are built lazily on the
 * first visible Show, as children of the owner sharing one material with shadows off. Later Show
 * calls only enable or disable the renderers. Geometry is computed in world space from the owner's
 * MeshFilter transform and the combined bounds from SelectionBounds, then stored in owner-local
 * space. Dispose destroys the objects and meshes and clears the fields, so a later Show rebuilds.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

public sealed class CardStorageBaseOutline : IDisposable
{
	GameObject visual, grid;
	Mesh mesh, gridMesh;
	MeshRenderer renderer, gridRenderer;
	public bool Visible => renderer != null && renderer.enabled;
	public bool GridVisible => gridRenderer != null && gridRenderer.enabled;

	public void Show(CardStorageBox owner, Material material, bool visible)
	{
		// If Build bails out, renderer stays null and the next visible Show retries.
		if (visible && renderer == null) Build(owner, material);
		if (renderer != null) renderer.enabled = visible;
		if (gridRenderer != null) gridRenderer.enabled = visible;
	}

	void Build(CardStorageBox owner, Material material)
	{
		var source = owner.GetComponent<MeshFilter>();
		if (material == null || source == null || source.sharedMesh == null) return;
		Bounds bounds = SelectionBounds(owner);
		Transform sourceTransform = source.transform;
		Vector3 right = sourceTransform.TransformVector(Vector3.right),
			forward = sourceTransform.TransformVector(Vector3.forward);
		// Bounds are local, so extents are scaled by the transform's axis lengths to get world
		// half-sizes. If either is under 0.001, nothing is built.
		float halfWidth = bounds.extents.x * right.magnitude,
			halfDepth = bounds.extents.z * forward.magnitude;
		if (halfWidth < .001f || halfDepth < .001f) return;
		right.Normalize(); forward.Normalize();
		Vector3 up = sourceTransform.TransformVector(Vector3.up).normalized;
		// Centred on the bottom face of the bounds and lifted 0.012 along the box's up axis.
		Vector3 center = sourceTransform.TransformPoint(new Vector3(
			bounds.center.x, bounds.min.y, bounds.center.z)) + up * .012f;
		// Example: half-sizes 0.3 and 0.2 give radius 0.2 × 0.14 = 0.028 and thickness 0.005 ×
		// 1.33 ≈ 0.0067.
		float radius = Mathf.Clamp(Mathf.Min(halfWidth, halfDepth) * .14f,
			.025f, .07f),
			thickness = Mathf.Clamp(Mathf.Min(halfWidth, halfDepth) * .025f,
				.005f, .012f) * 1.33f;
		// The straight edges total 4(x + z), and the four quarter arcs make one full circle. With
		// the sizes above the perimeter is about 2.18, which gives 22 dashes with a slot of about
		// 0.099.
		float perimeter = 4f * (halfWidth + halfDepth) +
			Mathf.PI * 2f * radius;
		int segments = Mathf.Max(12, Mathf.RoundToInt(perimeter / .1f));
		float slot = perimeter / segments;
		var vertices = new List<Vector3>();
		var triangles = new List<int>();
		for (int i = 0; i < segments; i++)
		{
			Vector2 a = Point(i * slot, halfWidth, halfDepth, radius);
			// Each dash spans 58% of its slot, and the rest is gap.
			Vector2 b = Point((i + .58f) * slot, halfWidth, halfDepth, radius);
			Vector3 p = center + right * a.x + forward * a.y,
				q = center + right * b.x + forward * b.y;
			Vector3 direction = (q - p).normalized,
				normal = Vector3.Cross(up, direction);
			int vertexStart = vertices.Count;
			// Each dash is a flat capsule fanned from its midpoint. It has 7 half-circle points
			// around q, then 7 mirrored around p, and 14 triangles wrap from the last rim point
			// back to the first.
			vertices.Add(owner.transform.InverseTransformPoint((p + q) * .5f));
			const int anglePairs = 7;
			const int startsPerPair = 2;
			const int sidesBetweenPair = anglePairs * 2;
			for (int set = 0; set < startsPerPair; set++)
				for (int angle = 0; angle < anglePairs; angle++)
				{
					float theta = -Mathf.PI * .5f + Mathf.PI * angle /
						(anglePairs - 1);
					Vector3 offset = (direction * Mathf.Cos(theta) +
						normal * Mathf.Sin(theta)) * thickness;
					// Positions are stored in owner-local space because the child keeps an
					// identity local transform.
					vertices.Add(owner.transform.InverseTransformPoint(
						set == 0 ? q + offset : p - offset));
				}
			for (int side = 0; side < sidesBetweenPair; side++)
			{
				triangles.Add(vertexStart);
				triangles.Add(vertexStart + 1 + side);
				triangles.Add(vertexStart + 1 + (side + 1) % sidesBetweenPair);
			}
		}
		visual = new GameObject("Storage box base dashes");
		visual.transform.SetParent(owner.transform, false);
		mesh = new Mesh { name = "Storage box interaction rectangle" };
		mesh.SetVertices(vertices); mesh.SetTriangles(triangles, 0);
		mesh.RecalculateBounds(); mesh.RecalculateNormals();
		visual.AddComponent<MeshFilter>().sharedMesh = mesh;
		renderer = visual.AddComponent<MeshRenderer>();
		renderer.sharedMaterial = material;
		renderer.shadowCastingMode = ShadowCastingMode.Off;
		renderer.receiveShadows = false;
		BuildGrid(owner, material, source);
	}

	void BuildGrid(CardStorageBox owner, Material material, MeshFilter source)
	{
		// The mesh's own bounds, used to remap rim samples into the wider selection bounds.
		Bounds sourceBounds = source.sharedMesh.bounds;
		var mesh = new TransformContext
		{
			owner = owner,
			bounds = SelectionBounds(owner),
			right = source.transform.TransformVector(Vector3.right),
			up = source.transform.TransformVector(Vector3.up),
			forward = source.transform.TransformVector(Vector3.forward),
		};
		mesh.upScale = mesh.up.magnitude;
		mesh.forwardScale = mesh.forward.magnitude;
		// The frame stands 0.025 outside each side of the box.
		float halfWidth = mesh.bounds.extents.x * mesh.right.magnitude + .025f,
			halfHeight = mesh.bounds.extents.y * mesh.upScale;
		mesh.right.Normalize(); mesh.up.Normalize(); mesh.forward.Normalize();
		mesh.center = source.transform.TransformPoint(mesh.bounds.center);
		mesh.vertices = new List<Vector3>(); mesh.triangles = new List<int>();
		// The profile source is, in order: the owner's preset if it has at least two points, a rim
		// captured from a readable mesh, or a flat line across the top.
		Vector2[] rim = owner.selectionRimProfile;
		if (rim == null || rim.Length < 2)
			rim = source.sharedMesh.isReadable ? CaptureUpperRim(source.sharedMesh) :
				new[] { new Vector2(mesh.bounds.min.z, mesh.bounds.max.y),
					new Vector2(mesh.bounds.max.z, mesh.bounds.max.y) };
		var forwardLoop = new List<Vector2>();
		var lid = owner.GetComponent<CardStorageLid>();
		// A closed lid flattens the whole profile to the top of the bounds.
		bool closedCover = lid != null && lid.lid != null &&
			lid.OpenAmount < .001f;
		// z is remapped from the mesh's range to the selection range, and y is shifted so the mesh
		// top meets the selection top. Example: source z −0.5..0.5, selection z −0.6..0.6, source
		// top 0.45, selection top 0.5, sample (0.25, 0.4) → (0.3, 0.45).
		foreach (var sample in rim)
			forwardLoop.Add(new Vector2(Mathf.Lerp(mesh.bounds.min.z,
				mesh.bounds.max.z, Mathf.InverseLerp(sourceBounds.min.z,
				sourceBounds.max.z, sample.x)), closedCover ? mesh.bounds.max.y :
				sample.y + mesh.bounds.max.y - sourceBounds.max.y));
		// The 0.025 extension is meant in world units, so it is divided by forwardScale because
		// Local multiplies by it again.
		forwardLoop.Insert(0, new Vector2(mesh.bounds.min.z - .025f / mesh.forwardScale,
			forwardLoop[0].y));
		forwardLoop.Add(new Vector2(mesh.bounds.max.z + .025f / mesh.forwardScale,
			forwardLoop[forwardLoop.Count - 1].y));
		float[] sides = { -halfWidth, halfWidth };
		foreach (float side in sides)
		{
			// Adds vertical posts at the first and last profile points on each side, dropping to
			// 0.012 above the bottom of the bounds.
			foreach (int endpoint in new[] { 0, forwardLoop.Count - 1 })
			{
				Vector3 sample = Local(side, forwardLoop[endpoint], ref mesh);
				Segment(sample - mesh.up * (Vector3.Dot(sample - mesh.center,
					mesh.up) + halfHeight - .012f), sample, 0, ref mesh);
			}
			// The phase carries over between profile pieces so the dash pattern continues around
			// bends.
			float phase = 0f;
			for (int i = 1; i < forwardLoop.Count; i++)
				phase = Segment(Local(side, forwardLoop[i - 1], ref mesh),
					Local(side, forwardLoop[i], ref mesh), phase, ref mesh);
		}
		// Crossbars join the two sides at the front and back ends of the profile.
		Segment(Local(-halfWidth, forwardLoop[0], ref mesh),
			Local(halfWidth, forwardLoop[0], ref mesh), 0, ref mesh);
		Segment(Local(-halfWidth, forwardLoop[forwardLoop.Count - 1], ref mesh),
			Local(halfWidth, forwardLoop[forwardLoop.Count - 1], ref mesh),
			0, ref mesh);
		grid = new GameObject("Storage box selection grid");
		grid.transform.SetParent(owner.transform, false);
		gridMesh = new Mesh { name = "Storage selection dashed frame" };
		gridMesh.SetVertices(mesh.vertices);
		gridMesh.SetTriangles(mesh.triangles, 0);
		gridMesh.RecalculateNormals(); gridMesh.RecalculateBounds();
		grid.AddComponent<MeshFilter>().sharedMesh = gridMesh;
		gridRenderer = grid.AddComponent<MeshRenderer>();
		gridRenderer.sharedMaterial = material;
		gridRenderer.shadowCastingMode = ShadowCastingMode.Off;
		gridRenderer.receiveShadows = false;
	}

	/// <summary>
	/// Combines the owner's mesh bounds with the eight transformed corners of each child mesh's
	/// bounds, in owner-local space. Bits 0–2 of i choose the sign per axis. Children under a
	/// PlacementProximity and the two generated outline objects are skipped, so they do not enlarge
	/// the result. The owner needs a MeshFilter with a mesh.
	/// </summary>
	public static Bounds SelectionBounds(CardStorageBox owner)
	{
		Bounds bounds = owner.GetComponent<MeshFilter>().sharedMesh.bounds;
		foreach (var filter in owner.GetComponentsInChildren<MeshFilter>(true))
			if (filter.sharedMesh != null &&
				filter.GetComponentInParent<PlacementProximity>() == null &&
				filter.name != "Storage box base dashes" &&
				filter.name != "Storage box selection grid")
			{
				Bounds b = filter.sharedMesh.bounds;
				for (int i = 0; i < 8; i++)
					bounds.Encapsulate(owner.transform.InverseTransformPoint(filter.transform.TransformPoint(
						b.center + Vector3.Scale(b.extents, new Vector3((i & 1) == 0 ? -1 : 1,
						(i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1)))));
			}
		return bounds;
	}
	/// <summary>
	/// Sorts vertices by z (Unity returns a copy, so the mesh is untouched) and groups those within
	/// tolerance of the group's first z, keeping the highest y of each group. The tolerance is
	/// 0.01% of the depth, at least 1e-7. Fewer than two groups falls back to a flat top line.
	/// </summary>
	public static Vector2[] CaptureUpperRim(Mesh source)
	{
		var vertices = source.vertices;
		Array.Sort(vertices, (a, b) => a.z.CompareTo(b.z));
		var culminations = new List<Vector2>();
		float throatTolerance = Mathf.Max(source.bounds.size.z * .0001f, 1E-7f);
		foreach (var point in vertices)
			if (culminations.Count == 0 || point.z - culminations[culminations.Count - 1].x > throatTolerance)
				culminations.Add(new Vector2(point.z, point.y));
			else if (point.y > culminations[culminations.Count - 1].y)
				culminations[culminations.Count - 1] = new Vector2(culminations[culminations.Count - 1].x, point.y);
		return culminations.Count >= 2 ? culminations.ToArray() : new[] {
			new Vector2(source.bounds.min.z, source.bounds.max.y),
			new Vector2(source.bounds.max.z, source.bounds.max.y) };
	}

	/// <summary>
	/// Maps a distance along the perimeter to a point on the rounded rectangle, going
	/// counterclockwise from (x + radius, z). The path is a quarter arc about (x, z), the top edge,
	/// an arc about (−x, z), the left edge, and so on. Example: distance 0 gives (x + radius, z).
	/// </summary>
	static Vector2 Point(float distance, float x, float z, float radius)
	{
		float arc = radius * Mathf.PI * .5f;
		for (int corner = 0; corner < 4; corner++)
		{
			if (distance <= arc)
			{
				float angle = corner * Mathf.PI * .5f + distance / radius;
				return new Vector2(corner == 0 || corner == 3 ? x : -x,
					corner < 2 ? z : -z) +
					new Vector2(Mathf.Cos(angle), Mathf.Sin(angle)) * radius;
			}
			distance -= arc;
			float side = 2f * (corner % 2 == 0 ? x : z);
			if (distance <= side) switch (corner)
				{
					case 0: return new Vector2(x - distance, z + radius);
					case 1: return new Vector2(-x - radius, z - distance);
					case 2: return new Vector2(-x + distance, -z - radius);
					default: return new Vector2(x + radius, -z + distance);
				}
			distance -= side;
		}
		// A distance past the full perimeter, as rounding can produce, returns the start point.
		return new Vector2(x + radius, z);
	}

	public void Dispose()
	{
		if (visual != null) UnityEngine.Object.Destroy(visual);
		if (mesh != null) UnityEngine.Object.Destroy(mesh);
		if (grid != null) UnityEngine.Object.Destroy(grid);
		if (gridMesh != null) UnityEngine.Object.Destroy(gridMesh);
		// Clearing the fields makes Visible report false and lets a later Show rebuild.
		grid = null; gridMesh = null; gridRenderer = null;
		visual = null; mesh = null; renderer = null;
	}

	/// <summary>
	/// Shared build state passed by ref through Local and Segment. Its lists collect the frame's
	/// vertices and triangles.
	/// </summary>
	struct TransformContext
	{
		public CardStorageBox owner;
		public Bounds bounds;
		public Vector3 center, right, forward, up;
		public float forwardScale, upScale;
		public List<Vector3> vertices;
		public List<int> triangles;
	}

	/// <summary>
	/// side is in world units. sample is an owner-local (z, y) pair that is offset from the bounds
	/// centre, scaled to world units and then lifted 0.025.
	/// </summary>
	static Vector3 Local(float side, Vector2 sample, ref TransformContext mesh) =>
		mesh.center + mesh.right * side +
		mesh.forward * ((sample.x - mesh.bounds.center.z) * mesh.forwardScale) +
		mesh.up * ((sample.y - mesh.bounds.center.y) * mesh.upScale + .025f);

	/// <summary>
	/// Lays dashes 0.055 long every 0.09 along a–b, each a box with a 0.012 square cross-section.
	/// Starting at −(phase mod 0.09) continues the previous pattern: phase 0.2 gives start −0.02,
	/// so the first dash is clipped to 0–0.035. Returns the accumulated length as the next phase.
	/// </summary>
	static float Segment(Vector3 a, Vector3 b, float phase, ref TransformContext mesh)
	{
		// Near-vertical directions cross with right instead of up, so the cross product never
		// collapses to zero.
		Vector3 direction = (b - a).normalized,
			side = Vector3.Cross(direction,
			Mathf.Abs(Vector3.Dot(direction, Vector3.up)) > .9f ?
			Vector3.right : Vector3.up) .normalized * .006f,
			cap = Vector3.Cross(direction, side).normalized * .006f;
		float length = Vector3.Distance(a, b);
		for (float start = -(phase % .09f); start < length; start += .09f)
		{
			float end = Mathf.Min(start + .055f, length);
			float from = Mathf.Max(0, start);
			if (end <= from) continue;
			Vector3 p = a + direction * from, q = a + direction * end;
			int first = mesh.vertices.Count;
			foreach (Vector3 at in new[] { p, q })
				foreach (Vector3 offset in new[] { side + cap, side - cap,
					-side - cap, -side + cap })
					mesh.vertices.Add(mesh.owner.transform.InverseTransformPoint(at + offset));
			// Twelve triangles cover both end caps and the four long faces of the eight corners.
			foreach (int index in new[] { 0, 2, 1, 0, 3, 2, 4, 5, 6, 4, 6, 7, 0, 1, 5,
				0, 5, 4, 1, 2, 6, 1, 6, 5, 2, 3, 7, 2, 7, 6, 3, 0, 4, 3, 4, 7 })
				mesh.triangles.Add(first + index);
		}
		return phase + length;
	}
}
