// EN: Interactive HQ3 windows. The house shell remains in HQ3's existing
// transparent glass geometry; only the frame/transom pair for each window pivots
// about its outline center. FR: fenêtres interactives HQ3. La
// coque maison reste dans la géométrie vitre transparente de HQ3; seuls les
// cadres/soubassements de chaque fenêtre pivotent sur le centre de leur contour.
using System.Linq;
using UnityEngine;
using UnityEngine.SceneManagement;

public sealed class HQ3WindowInteraction : MonoBehaviour
{
	private Transform hinge; private GameObject house; private Quaternion openRotation;
	private string saveKey; private float progress;
	public bool IsOpen { get; private set; }
	public Bounds ClosedPlacementBounds { get; private set; }
	public bool IsAnimating => Mathf.Abs(progress - (IsOpen ? 1f : 0f)) > .0001f;

	public static void Install(GameObject hq3)
	{
		// The HQ3WindowSet marker makes Install run only once per house, so calling it again never
		// builds a second set of hinges.
		if (hq3 == null || hq3.GetComponent<HQ3WindowSet>() != null) return;
		var pairs = new string[,] { {"Body_57","Body_57_(1)_(2)"},{"Body_57_(1)","Body_57_(2)"},{"Body_57_(3)","Body_57_(4)_(3)"},
			{"Body_57_(4)","Body_57_(5)_(4)"},{"Body_57_(4)_(2)","Body_57_(5)"},{"Body_57_(5)_(2)","Body_57_(6)_(3)"},
			{"Body_57_(5)_(3)","Body_57_(6)_(2)"},{"Body_57_(6)","Body_57_(7)"},{"Body_67","Body_67_(1)_(2)"},{"Body_67_(1)","Body_67_(2)"}};
		// Matching child names must be unique, because ToDictionary throws when a key repeats.
		var parts = hq3.GetComponentsInChildren<Transform>(true).Where(t => t.name.StartsWith("Body_57") || t.name.StartsWith("Body_67")).ToDictionary(t => t.name, t => t);
		if (parts.Count == 0) return;
		var root = new GameObject("HQ3 interactive windows"); SceneManager.MoveGameObjectToScene(root, hq3.scene); var marker = hq3.AddComponent<HQ3WindowSet>(); marker.windows = root;
		for (int i = 0; i < pairs.GetLength(0); i++)
		{
			if (!parts.TryGetValue(pairs[i, 0], out var frame) || !parts.TryGetValue(pairs[i, 1], out var transom)) continue;
			var frameRenderer = frame.GetComponent<Renderer>(); var transomRenderer = transom.GetComponent<Renderer>(); if (frameRenderer == null || transomRenderer == null) continue;
			var bounds = transomRenderer.bounds;
			// The axis follows the pane's thinner horizontal dimension. Its sign points away from
			// the house origin, so it faces outside.
			Vector3 axis = bounds.size.x < bounds.size.z ? Vector3.right * Mathf.Sign(bounds.center.x - hq3.transform.position.x) : Vector3.forward * Mathf.Sign(bounds.center.z - hq3.transform.position.z);
			Vector3 edgeAxis = EdgeCenter(transom, true) - EdgeCenter(transom, false);
			Quaternion edgeRotation = Quaternion.FromToRotation(edgeAxis.normalized, Vector3.up);
			// An outline edge tilted more than 3 degrees from vertical is straightened upright.
			// Inverse(edgeRotation) then restores the modelled tilt as the open pose, so these
			// windows default to open.
			bool useEdgeRotation = Quaternion.Angle(edgeRotation, Quaternion.identity) > 3f;
			Vector3 pivot = EdgeCenter(frame, true);
			var window = new GameObject("HQ3 window " + (i + 1)); window.layer = frame.gameObject.layer; window.transform.SetParent(root.transform, false); window.transform.position = pivot;
			var hinge = new GameObject("Window hinge").transform; hinge.SetParent(window.transform, false);
			// Each part turns about the pivot by edgeRotation and keeps its world offset from the
			// pivot, so the pair stays together.
			foreach (var part in new[] { frame, transom }) { part.SetParent(hinge, true); part.SetPositionAndRotation(pivot + edgeRotation * (part.position - pivot), edgeRotation * part.rotation); }
			// These bounds are read after straightening, so they describe the closed pose.
			var compoundBounds = frameRenderer.bounds; compoundBounds.Encapsulate(transomRenderer.bounds);
			var collider = window.AddComponent<BoxCollider>(); collider.isTrigger = true;
			collider.center = window.transform.InverseTransformPoint(compoundBounds.center);
			// The collider is at least 0.18 on every side, so thin panes can still be hit.
			collider.size = Vector3.Max(compoundBounds.size, Vector3.one * .18f);
			var component = window.AddComponent<HQ3WindowInteraction>(); component.ClosedPlacementBounds = compoundBounds; component.hinge = hinge; component.house = hq3;
			component.saveKey = "HQ3.Windows." + pairs[i, 0] + ".Open";
			// The tilt sign is taken from the measured wall outside axis.
			component.openRotation = useEdgeRotation ? Quaternion.Inverse(edgeRotation) : Quaternion.FromToRotation(Vector3.up, Vector3.up * Mathf.Cos(Mathf.Deg2Rad * 25f) - axis * Mathf.Sin(Mathf.Deg2Rad * 25f));
			// A saved value wins over the default. Progress starts at the end state, so loading
			// never animates.
			component.IsOpen = CardenSave.GetInt(component.saveKey, useEdgeRotation ? 1 : 0) != 0; component.progress = component.IsOpen ? 1 : 0; component.ApplyPose();
		}
		root.SetActive(hq3.activeInHierarchy);
	}

	private static Vector3 EdgeCenter(Transform part, bool upper)
	{
		var filter = part.GetComponent<MeshFilter>(); var renderer = part.GetComponent<Renderer>();
		// If the mesh can't be read, this uses the top or bottom face centre of the renderer
		// bounds.
		if (filter == null || filter.sharedMesh == null || !filter.sharedMesh.isReadable) return renderer.bounds.center + Vector3.up * renderer.bounds.extents.y * (upper ? 1f : -1f);
		var vertices = filter.sharedMesh.vertices; float target = upper ? renderer.bounds.max.y : renderer.bounds.min.y;
		// The tolerance is 1.5% of the height, but never below 0.005. For example, a height of 2
		// gives 0.03.
		float tolerance = Mathf.Max(.005f, renderer.bounds.size.y * .015f); Vector3 sum = Vector3.zero; int count = 0;
		foreach (var vertex in vertices) { var world = filter.transform.TransformPoint(vertex); if (Mathf.Abs(world.y - target) <= tolerance) { sum += world; count++; } }
		// If no vertex falls within the tolerance, this uses the bounds centre.
		return count > 0 ? sum / count : renderer.bounds.center;
	}

	public bool TryToggle()
	{
		if (!isActiveAndEnabled || house == null || !house.activeInHierarchy || CardenPauseMenu.IsPaused || CardenPauseMenu.IsConversationBlockingMenu || HomeEditorManager.Instance?.isEditorOpen == true || systemManager.Instance != null && systemManager.Instance.IsFieldGuideVisible) return false;
		// Only opening is checked against the ladder mount. Closing is always allowed.
		if (!IsOpen && FlowerLadderWallMount.BlocksOpening(this)) { CardenSfx.PlayEditorDenied(); return false; }
		IsOpen = !IsOpen; CardenSave.SetInt(saveKey, IsOpen ? 1 : 0); CardenSave.RequestCheckpoint(); return true;
	}

	private void Update()
	{
		// While the game is paused, the animation holds its current progress.
		if (!IsAnimating || CardenPauseMenu.IsPaused) return;
		// A full swing takes 0.4 s. At 60 fps, each step is about 0.042.
		progress = Mathf.MoveTowards(progress, IsOpen ? 1f : 0f, Time.deltaTime / .4f); ApplyPose();
	}

	private void ApplyPose()
	{
		// Hinge local axis is the projected outline edge, so the same quaternion
		// works for left/right upper window sets without duplicating scene data.
		// Pivot horizontal du centre mesuré du cadre; l'axe local est l'arête
		// projetée du contour. La même rotation s'applique aux fenêtres gauche/droite.
		if (hinge != null) hinge.localRotation = Quaternion.Slerp(Quaternion.identity, openRotation, Mathf.SmoothStep(0f, 1f, progress));
	}

	/// <summary>
	/// Disabling snaps the window to its target pose, so it never stays half open.
	/// </summary>
	private void OnDisable() { progress = IsOpen ? 1 : 0; ApplyPose(); }
}

// The generated root lives in HQ3's scene and follows HQ3's enable/disable
// lifecycle, so hiding or destroying HQ3 hides or destroys these colliders too.
// La racine générée vit dans la scène de HQ3 et suit son cycle
// activation/désactivation; ses colliders sont cachés ou détruits avec HQ3.
public sealed class HQ3WindowSet : MonoBehaviour
{
	public GameObject windows;
	private void OnEnable() { if (windows != null) windows.SetActive(true); }
	private void OnDisable() { if (windows != null) windows.SetActive(false); }
	private void OnDestroy() { if (windows != null) Destroy(windows); }
}
