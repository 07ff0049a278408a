/*
 * Plays footstep sounds while a grounded character controller moves, choosing clips by the terrain
 * texture underfoot. A timer counts down only while the controller is grounded and moving
 * horizontally. When it expires, a downward ray finds the terrain and the alphamap at this
 * object's position gives the most heavily painted layer. The first group whose layerName matches
 * that layer's name then supplies a random clip.
 */
using UnityEngine;

public class TerrainFootsteps : MonoBehaviour
{
    [Header("Settings")]
    public float stepInterval = 0.5f;
    public float movementThreshold = 0.1f;
    public float rayDistance = 3f;

    [Header("References")]
    public CharacterController controller;
    public AudioSource audioSource;
    public Transform footRayPoint;

    [Header("Layer Mask")]
    public LayerMask terrainMask;

    [System.Serializable]
    public class FootstepGroup
    {
        public string layerName;
        public AudioClip[] clips;
    }

    [Header("Footstep Audio")]
    public FootstepGroup[] footstepGroups;

    /// <summary>
    /// Starts at zero, so the first step sounds on the first grounded, moving frame.
    /// </summary>
    private float stepTimer;
    /// <summary>
    /// Limits the missing-reference warning to one log instead of one per frame.
    /// </summary>
    private bool warnedMissingReferences;

    private void Awake()
    {
        if (controller == null)
        {
            TryGetComponent(out controller);
        }

        if (audioSource == null)
        {
            TryGetComponent(out audioSource);
        }

        if (footRayPoint == null)
        {
            footRayPoint = transform;
        }
    }

    void Update()
    {
        if (!HasRequiredReferences())
        {
            return;
        }

        HandleFootsteps();
    }

    private bool HasRequiredReferences()
    {
        if (controller != null && audioSource != null && footRayPoint != null)
        {
            return true;
        }

        if (!warnedMissingReferences)
        {
            Debug.LogWarning(
                "TerrainFootsteps is missing controller, audioSource, or footRayPoint. Footstep audio disabled until references are assigned.",
                this);
            warnedMissingReferences = true;
        }

        return false;
    }

    private void HandleFootsteps()
    {
        Vector3 horizontalVelocity = controller.velocity;
        // Vertical speed is dropped so that falling or jumping does not count as walking: velocity
        // (0.05, -3, 0) has a horizontal magnitude of 0.05, which is below the default threshold
        // of 0.1.
        horizontalVelocity.y = 0;
        bool isMoving = horizontalVelocity.magnitude > movementThreshold;

        // The timer pauses, rather than resets, while the character is airborne or idle, so
        // stepping resumes with whatever time was left.
        if (!controller.isGrounded)
        {
            return;
        }

        if (!isMoving)
        {
            return;
        }

        stepTimer -= Time.deltaTime;

        if (stepTimer <= 0)
        {
            PlayFootstep();
            // With stepInterval 0.5 and steady walking, a step sounds on the first frame and then
            // about every half second.
            stepTimer = stepInterval;
        }
    }

    void PlayFootstep()
    {
        Terrain terrain = GetCurrentTerrain();

        if (terrain == null)
        {
            return;
        }

        string terrainLayerName = GetMainTerrainLayerName(terrain);

        // If no group matches, or the first match has an empty clip list, nothing plays.
        for (int i = 0; i < footstepGroups.Length; i++)
        {
            if (footstepGroups[i].layerName == terrainLayerName)
            {
                AudioClip[] clips = footstepGroups[i].clips;

                if (clips.Length == 0)
                {
                    return;
                }

                AudioClip clip = clips[Random.Range(0, clips.Length)];

                audioSource.pitch = Random.Range(0.95f, 1.05f);
                audioSource.PlayOneShot(clip);

                return;
            }
        }
    }

    string GetMainTerrainLayerName(Terrain terrain)
    {
        TerrainData terrainData = terrain.terrainData;
        // World position becomes a fraction of terrain size, then an alphamap index. For a terrain
        // at the origin with size 100 and alphamapWidth 512, x = 25 gives 0.25 and index 128.
        // Clamp keeps positions at the edge inside the map.
        Vector3 localPos = transform.position - terrain.transform.position;
        float normalizedX = localPos.x / terrainData.size.x;
        float normalizedZ = localPos.z / terrainData.size.z;



        int mapX = Mathf.Clamp(
            Mathf.RoundToInt(normalizedX * terrainData.alphamapWidth),
            0,
            terrainData.alphamapWidth - 1
        );

        int mapZ = Mathf.Clamp(
            Mathf.RoundToInt(normalizedZ * terrainData.alphamapHeight),
            0,
            terrainData.alphamapHeight - 1
        );

        float[,,] alphaMaps = terrainData.GetAlphamaps(mapX, mapZ, 1, 1);

        int dominantLayerIndex = 0;
        float maxAlpha = 0f;

        // The third dimension holds one weight per painted layer. The strictly highest weight
        // wins, ties keep the earlier layer, and all-zero weights fall back to layer 0.
        for (int i = 0; i < alphaMaps.GetLength(2); i++)
        {
            if (alphaMaps[0, 0, i] > maxAlpha)
            {
                maxAlpha = alphaMaps[0, 0, i];
                dominantLayerIndex = i;
            }
        }

        TerrainLayer layer = terrainData.terrainLayers[dominantLayerIndex];

        if (layer != null)
        {
            return layer.name;
        }
    
        return "";
    }

    Terrain GetCurrentTerrain()
    {
        Ray ray = new Ray(footRayPoint.position, Vector3.down);
        Debug.DrawRay(ray.origin, ray.direction * rayDistance, Color.red);

        // Only colliders on terrainMask within rayDistance count, and the Terrain must sit on the
        // hit collider's own GameObject.
        if (Physics.Raycast(ray, out RaycastHit hit, rayDistance, terrainMask))
        {
            Terrain terrain = hit.collider.GetComponent<Terrain>();

            if (terrain != null)
            {
                return terrain;
            }
        }


        return null;
    }
}
