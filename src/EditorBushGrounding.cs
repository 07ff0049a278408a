/*
 * Snaps exterior ground-card objects so they rest on the terrain or on ground-layer surfaces
 * beneath them. Prepare is the entry point. It finishes any settling in progress, reuses or adds
 * this component, fits a solid box collider to the visible renderers once, and then snaps.
 * SnapToGround turns the object so its forward axis points up, measures the renderer bounds with
 * TryVisualBounds, and casts five downward rays across the footprint. It then shifts the object so
 * its lowest visual point sits GroundClearance above the highest valid hit. The pose of the last
 * snap is cached, so later calls return early while the object has not moved.
 */
using System.Collections.Generic;
using UnityEngine;

/// <summary>Grounds editor-placed tree/stump/bush models.</summary>
public sealed class EditorBushGrounding : MonoBehaviour
{
    public const float GroundClearance=.006f;
    /// <summary>
    /// RaycastNonAlloc writes at most 64 hits per ray into this shared buffer, and any hits beyond
    /// that are not seen.
    /// </summary>
    readonly List<Renderer>renderers=new();readonly RaycastHit[]hits=new RaycastHit[64];
    Vector3 lastPosition,lastScale;Quaternion lastRotation;bool initialized,grounded;
    public float GroundHeight{get;private set;}
    public bool IsGrounded=>grounded;

    public static EditorBushGrounding Prepare(GameObject item)
    {
        // Returns null for a null item and for any item whose card is not an exterior ground card,
        // including items without a PlacedObject, where the card id passed in is null.
        if(item==null||!HomeEditorManager.IsExteriorGroundCard(item.GetComponent<PlacedObject>()?.cardID))return null;
        var falling=item.GetComponent<EditorFurnitureSettling>();
        // A running settle is finished first, so the snap works from the object's end pose.
        if(falling!=null&&falling.IsSettling)falling.CompleteImmediately();
        var grounding=item.TryGetComponent(out EditorBushGrounding existing)?existing:item.AddComponent<EditorBushGrounding>();
        if(!grounding.initialized)grounding.FitCollider();
        grounding.SnapToGround();
        return grounding;
    }

    public bool TryVisualBounds(out Bounds world,out Bounds local)
    {
        bool found=false;local=world=new Bounds();
        GetComponentsInChildren(false,renderers);
        foreach(var renderer in renderers)
        {
            if(!renderer.enabled||renderer.name.Contains("Outline")||PlacementProximity.IsProxyRenderer(renderer))continue;
            Bounds rb=renderer.localBounds;
            for(int i=0;i<8;i++)
            {
                // Bits 0, 1 and 2 of i pick the sign on x, y and z, so i=0 is the min corner and
                // i=7 the max corner. All eight corners are transformed, so the bounds stay tight
                // under rotation and scale.
                Vector3 point=rb.center+Vector3.Scale(rb.extents,new Vector3((i&1)==0?-1:1,(i&2)==0?-1:1,(i&4)==0?-1:1));
                Vector3 worldPoint=renderer.transform.TransformPoint(point);
                Vector3 localPoint=transform.InverseTransformPoint(worldPoint);
                if(!found){world=new Bounds(worldPoint,Vector3.zero);local=new Bounds(localPoint,Vector3.zero);found=true;}
                else{world.Encapsulate(worldPoint);local.Encapsulate(localPoint);}
            }
        }
        return found;
    }

    void FitCollider()
    {
        if(!TryVisualBounds(out _,out var local))return;
        BoxCollider collider=null;
        foreach(var box in GetComponents<BoxCollider>())if(!box.isTrigger){collider=box;break;}
        if(collider==null)collider=gameObject.AddComponent<BoxCollider>();
        collider.center=local.center;
        // Each axis is at least 0.01, so a flat renderer still gives the collider some thickness.
        collider.size=Vector3.Max(local.size,Vector3.one*.01f);
        initialized=true;
    }

    public bool SnapToGround(bool force=false)
    {
        HomeEditorManager.FaceHQMailboxOutward(gameObject);
        // When forward is not within a tiny tolerance of world up, the shortest-arc rotation
        // brings it up and clears grounded, so the cache check below cannot skip the snap.
        if(Vector3.Dot(transform.forward,Vector3.up)<.99999f)
        {
            transform.rotation=Quaternion.FromToRotation(transform.forward,Vector3.up)*transform.rotation;
            grounded=false;
        }
        // The snap is skipped only when a previous snap succeeded and position, rotation and lossy
        // scale all match it exactly.
        if(!force&&grounded&&transform.position==lastPosition&&transform.rotation==lastRotation&&transform.lossyScale==lastScale)return true;
        grounded=false;
        if(!TryVisualBounds(out var world,out _))return false;
        float highest=float.NegativeInfinity;
        for(int sample=0;sample<5;sample++)
        {
            Vector3 origin=world.center;
            // Sample 0 is the centre. Samples 1 to 4 are offset by 60% of the extents: odd samples
            // go +x and even ones -x, while samples 1 and 2 go -z and 3 and 4 go +z. For example,
            // sample 1 lands at (+0.6ex, -0.6ez) and sample 4 at (-0.6ex, +0.6ez).
            if(sample>0){origin.x+=world.extents.x*.6f*((sample&1)==0?-1:1);origin.z+=world.extents.z*.6f*(sample<3?-1:1);}
            origin.y=world.max.y+20f;
            int count=Physics.RaycastNonAlloc(origin,Vector3.down,hits,100f,~0,QueryTriggerInteraction.Ignore);
            float grass=float.NegativeInfinity,stack=float.NegativeInfinity;
            for(int i=0;i<count;i++)
            {
                var hit=hits[i];var collider=hit.collider;
                // Ignores the object's own colliders and any surface steeper than a normal y of
                // 0.6.
                if(collider==null||collider.transform.IsChildOf(transform)||hit.normal.y<.6f)continue;
                if(collider is TerrainCollider)grass=Mathf.Max(grass,hit.point.y);
                else if(LayerMask.LayerToName(collider.gameObject.layer)=="Ground"
                    &&collider.GetComponentInParent<PlacedObject>()==null
                    &&collider.GetComponentInParent<CardStorageSurface>()==null)
                    stack=Mathf.Max(stack,hit.point.y);
            }
            // Within one ray a terrain hit outranks a ground-layer hit, and across all rays the
            // highest result wins.
            highest=Mathf.Max(highest,float.IsNegativeInfinity(grass)?stack:grass);
        }
        if(float.IsNegativeInfinity(highest))return false;
        // For example, highest 1.0 and world.min.y 0.7 move the object up by 0.306, leaving its
        // bottom at 1.006.
        transform.position+=Vector3.up*(highest+GroundClearance-world.min.y);
        GroundHeight=highest;grounded=true;
        lastPosition=transform.position;lastRotation=transform.rotation;lastScale=transform.lossyScale;
        return true;
    }
}
