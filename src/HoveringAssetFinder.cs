/*
 * Editor context-menu check that logs every active, non-terrain object whose pivot sits more than
 * 0.1 units above the terrain layer.
 */
using UnityEngine;

public class HoveringAssetFinder : MonoBehaviour
{
    public float checkDistance = 100f;
    public LayerMask terrainLayer;

    [ContextMenu("Find Hovering Objects")]
    void FindHoveringObjects()
    {
        GameObject[] allObjects = FindObjectsByType<GameObject>(FindObjectsSortMode.None);

        foreach (GameObject obj in allObjects)
        {
            if (!obj.activeInHierarchy) continue;
            if (obj.GetComponent<Terrain>()) continue;

            Vector3 origin = obj.transform.position;

            // Objects with no terrain hit within checkDistance below their pivot, including ones
            // below the ground, are not reported.
            if (Physics.Raycast(origin, Vector3.down, out RaycastHit hit, checkDistance, terrainLayer))
            {
                float distToGround = origin.y - hit.point.y;

                if (distToGround > 0.1f)
                {
                    Debug.Log($"Hovering: {obj.name} at {distToGround:F2} units above ground", obj);
                }
            }
        }
    }
}
