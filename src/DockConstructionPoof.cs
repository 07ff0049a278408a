/*
 * Plays the dock build puff over each visible mesh of a fence. Enabled MeshRenderers not named
 * "PlaceCheck" or "Outline" and with non-tiny bounds are handed to BoatDockAccessoryPoof. Play
 * returns false if it is not in play mode, if the tools or poof are missing, or if no mesh
 * qualifies.
 */
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Dedicated Build Dock/Fence lifecycle: small boat-style puff on each visible mesh.
/// </summary>
public static class DockConstructionPoof
{
	public const float LeadSeconds=.2f;

	public static bool Play(GameObject fence)
	{
		if(!Application.isPlaying||fence==null)return false;
		// When ToolSystem.Instance is unset, it falls back to a scene search that includes
		// inactive objects.
		ToolSystem tools=ToolSystem.Instance!=null?ToolSystem.Instance:Object.FindAnyObjectByType<ToolSystem>(FindObjectsInactive.Include);
		if(tools==null||tools.poof==null)return false;
		List<Bounds> shownMeshes=new List<Bounds>();
		MeshRenderer[] renderers=fence.GetComponentsInChildren<MeshRenderer>();
		for(int j=0;j<renderers.Length;j++)
		{
			MeshRenderer r=renderers[j];
			if(!r.enabled||r.name=="PlaceCheck"||r.name=="Outline")continue;
			// Bounds whose squared size is 0.001 or less are skipped as too small to show.
			if(r.bounds.size.sqrMagnitude>.001f)shownMeshes.Add(r.bounds);
		}
		if(shownMeshes.Count==0)return false;
		BoatDockAccessoryPoof.Play(shownMeshes,fence.transform.position);
		return true;
	}
}
