/*
 * Gives the child sprite named FishingLine a material from a resource shader and adds a child copy
 * of the hull mesh, drawn with a mask shader on the hull's layer, to keep the line out of view
 * where the hull covers it. OnDisable undoes both changes.
 */
using UnityEngine;
using UnityEngine.Rendering;

// A mask copy of the hull mesh hides the fishing line where the hull covers it.
[DisallowMultipleComponent]
public sealed class BoatFishingLineOcclusion : MonoBehaviour
{
    private GameObject mask; private Material maskMaterial; private Material lineMaterial; private Material originalLineMaterial;
    private SpriteRenderer line;

    private void OnEnable()
    {
        // While a mask exists, enabling again does nothing.
        if (mask != null) return;
        Transform body=transform.Find("Model/Body_13_(2)"); MeshFilter source;
        // If the hull, the line or either shader is missing, the method returns before anything
        // has been changed.
        if(body==null || !body.TryGetComponent(out source))return;
        foreach(SpriteRenderer sprite in GetComponentsInChildren<SpriteRenderer>(true))if(sprite.name=="FishingLine"){line=sprite;break;}
        if(line==null)return;
        Shader maskShader=Resources.Load<Shader>("BoatHullLineMask"),
            lineShader=Resources.Load<Shader>("BoatFishingLine");
        if(maskShader==null||lineShader==null)return;
        maskMaterial=new Material(maskShader);
        lineMaterial=new Material(lineShader);
        // The original material is saved so OnDisable can put it back.
        originalLineMaterial=line.sharedMaterial; line.sharedMaterial=lineMaterial;
        // Parenting without keeping the world position places the mask exactly on the hull, and it
        // follows the hull as it moves.
        mask=new GameObject("Fishing Line Hull Occlusion"); mask.layer=body.gameObject.layer; mask.transform.SetParent(body,false); mask.AddComponent<MeshFilter>().sharedMesh=source.sharedMesh;
        MeshRenderer r=mask.AddComponent<MeshRenderer>(); r.sharedMaterial=maskMaterial; r.shadowCastingMode=ShadowCastingMode.Off; r.receiveShadows=false;
    }
    private void OnDisable()
    {
        // The original is restored only if the line still uses this material, so a material
        // swapped in by other code is left alone.
        if(line!=null && line.sharedMaterial==lineMaterial) line.sharedMaterial=originalLineMaterial;
        if(mask!=null)Destroy(mask);
        if(maskMaterial!=null)Destroy(maskMaterial);
        if(lineMaterial!=null)Destroy(lineMaterial);
    }
}
