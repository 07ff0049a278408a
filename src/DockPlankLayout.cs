/*
 * Replaces the "Build Bridge" boards under BuiltDock/AnimLayer with the Boards prefab. The new
 * boards keep the old local transform, scale, sibling order and active state. The animator gets
 * the Reveal controller, and the dock is shifted 1.5 units left. If a resource or the animator is
 * missing, it logs an error and leaves the dock untouched.
 */
using UnityEngine;

/// <summary>
/// Swaps the finished dock's generic planks for a curving surface and its matching
/// reveal animation.
/// </summary>
public sealed class DockPlankLayout:MonoBehaviour
{
	public const string BoardsResource="Story/RefinedDock/Boards";
	public const string ControllerResource="Story/RefinedDock/Reveal";
	public const float ShorewardOffset=1.5f;

	public static void Ensure(GameObject finishedDock)
	{
		Transform animated=finishedDock!=null?finishedDock.transform.Find("BuiltDock/AnimLayer"):null;
		Transform legacy=animated!=null?animated.Find("Build Bridge"):null;
		if(legacy==null||legacy.GetComponent<DockPlankLayout>()!=null)return;
		GameObject boards=Resources.Load<GameObject>(BoardsResource);
		RuntimeAnimatorController controller=Resources.Load<RuntimeAnimatorController>(ControllerResource);
		Animator animator=animated.GetComponent<Animator>();
		if(boards==null||controller==null||animator==null)
		{
			Debug.LogError("Refined dock boards or matching reveal animation are missing.");return;
		}
		// This moves the parent of AnimLayer, not the boards.
		animated.parent.position+=Vector3.left*ShorewardOffset;
		bool wasActive=legacy.gameObject.activeSelf;
		// The replacement is created with false so it does not keep its world position, and the
		// local transform is copied from the old boards.
		GameObject replacement=Object.Instantiate(boards,legacy.parent,false);
		replacement.name="Build Bridge";
		replacement.transform.SetLocalPositionAndRotation(legacy.localPosition,legacy.localRotation);
		replacement.transform.localScale=legacy.localScale;
		replacement.transform.SetSiblingIndex(legacy.GetSiblingIndex());
		replacement.SetActive(wasActive);
		// Renaming and hiding the old boards first matters because Destroy only takes effect
		// later. This way, a Find("Build Bridge") in the same frame finds the replacement.
		legacy.name="Legacy Dock Boards";legacy.gameObject.SetActive(false);
		animator.runtimeAnimatorController=controller;
		// Edit mode uses DestroyImmediate, since Destroy is meant for play mode.
		if(Application.isPlaying)Destroy(legacy.gameObject);else DestroyImmediate(legacy.gameObject);
	}
}
