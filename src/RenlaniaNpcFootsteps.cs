/*
 * Plays positional footstep sounds for a moving NPC and, for one tutorial character only, spawns
 * small dust puffs on dirt ground. Each frame, Update estimates planar speed from the NavMeshAgent
 * or from frame-to-frame displacement, and spaces steps by stride length. On each step it raycasts
 * down to classify the ground into a numbered cue, plays a random clip from the matching "SFX"
 * group, and may emit dust at the hit point. ResolveSurfaceCue stores the ground point, normal and
 * dirt flag in fields, and EmitDirtPuff reads them, so it must run after each classification.
 */
using UnityEngine;
using UnityEngine.AI;

/// <summary>
/// Dedicated footfall voice for an NPC, plus a ground-triggered dust cloud
/// staged where Cecil bares his boot.
/// </summary>
[DisallowMultipleComponent]
public sealed class RenlaniaNpcFootsteps : MonoBehaviour
{
    [Header("NPC Footsteps")]
    [SerializeField, Range(0f, 1f)] private float volume = 0.85f;
    /// <summary>
    /// Serves both as the AudioSource rolloff end and as the player-distance gate that decides
    /// whether a step is played at all.
    /// </summary>
    [SerializeField, Min(0.1f)] private float audibleDistance = 24f;
    /// <summary>
    /// Minimum planar speed counted as walking; also the floor for the stride division, so slow
    /// movement never yields an unbounded interval.
    /// </summary>
    [SerializeField, Min(0.05f)] private float movementThreshold = 0.15f;
    [SerializeField, Min(0.1f)] private float strideLength = 1.25f;

    private NavMeshAgent agent;
    private AudioSource footstepSource;
    /// <summary>
    /// Remembered so the next pick can avoid repeating the same clip twice in a row.
    /// </summary>
    private AudioClip lastClip;
    private Vector3 lastPosition;
    private float nextStepTime;
    private bool wasMoving;
    /// <summary>
    /// Fixed buffer reused by every downward raycast, so at most 16 hits are considered per step.
    /// </summary>
    private readonly RaycastHit[] groundHits = new RaycastHit[16];
    private ParticleSystem dirtPuffs;
    private Vector3 groundPoint;
    private Vector3 groundNormal = Vector3.up;
    private bool leftFoot;
    private bool groundProducesDirt;

    private void Awake()
    {
        // Suppressed NPCs disable themselves before any agent lookup or emitter creation happens.
        if (FootstepsSuppressed())
        {
            enabled = false;
            return;
        }

        agent = GetComponent<NavMeshAgent>();
        CreateFootstepEmitter();
        lastPosition = transform.position;
    }

    private void CreateFootstepEmitter()
    {
        // A child with this exact name is reused rather than duplicated, and OnEnable finds it by
        // the same name to silence it.
        Transform existingMount = transform.Find("NPC Footstep Emitter");
        GameObject mount = existingMount != null
            ? existingMount.gameObject
            : new GameObject("NPC Footstep Emitter");

        // Only a freshly created mount is parented and lifted 0.15 units; an existing one keeps
        // its authored placement.
        if (existingMount == null)
        {
            mount.transform.SetParent(transform, false);
            mount.transform.localPosition = Vector3.up * 0.15f;
        }

        footstepSource = mount.GetComponent<AudioSource>();
        if (footstepSource == null) footstepSource = mount.AddComponent<AudioSource>();
        footstepSource.playOnAwake = false;
        footstepSource.loop = false;
        // Fully 3D with linear falloff from 8 units out to audibleDistance, and no pitch shift
        // from relative motion.
        footstepSource.spatialBlend = 1f;
        footstepSource.rolloffMode = AudioRolloffMode.Linear;
        footstepSource.minDistance = 8f;
        footstepSource.maxDistance = audibleDistance;
        footstepSource.dopplerLevel = 0f;
    }

    private bool FootstepsSuppressed()
    {
        // Boat pose is cinematography on a docked prop, not autonomous locomotion.
        BoatCaptainMovement boatPose = GetComponentInParent<BoatCaptainMovement>();
        NPCSharedLogic npcData = GetComponentInParent<NPCSharedLogic>();
        // Any BoatCaptainMovement above this object suppresses steps outright; otherwise an
        // NPCSharedLogic ancestor can veto them through AllowsFootsteps.
        return boatPose != null || (npcData != null && !npcData.AllowsFootsteps);
    }

    private void OnEnable()
    {
        if (FootstepsSuppressed())
        {
            // The check is repeated on every enable, so an NPC that becomes suppressed later also
            // has its emitter stopped.
            Transform emitterTransform = transform.Find("NPC Footstep Emitter");
            if (emitterTransform != null && emitterTransform.TryGetComponent(out AudioSource emitter))
                emitter.Stop();
            enabled = false;
            return;
        }

        lastPosition = transform.position;
        // The short delay keeps a step from firing in the same frame the component comes back on.
        nextStepTime = Time.time + 0.15f;
        wasMoving = false;
    }

    private void Update()
    {
        Vector3 currentPosition = transform.position;
        // Agent velocity is used only when the agent is active and on the NavMesh; otherwise speed
        // is displacement over frame time, with 0.001 s as a floor against division by zero.
        Vector3 estimatedVelocity = (agent != null && agent.enabled && agent.isOnNavMesh)
            ? agent.velocity
            : (currentPosition - lastPosition) / Mathf.Max(Time.deltaTime, 0.001f);
        lastPosition = currentPosition;
        estimatedVelocity.y = 0f;

        float planarSpeed = estimatedVelocity.magnitude;
        // Speeds of 20 or more are treated as standing still, so a sudden large jump in position
        // does not produce a step.
        bool isMoving = planarSpeed >= movementThreshold && planarSpeed < 20f;
        if (!isMoving)
        {
            wasMoving = false;
            return;
        }

        if (!wasMoving)
        {
            wasMoving = true;
            // Starting to move schedules the first step 0.12 s later instead of firing
            // immediately.
            nextStepTime = Time.time + 0.12f;
        }

        // A character's audible spacing is its own stride, not an avatar's.
        // Every NPC therefore keeps the same gait through walks, task paths,
        // schedules, and cutscene movement rather than watching the player's
        // speed change and duplex into an inaudible sub-step tempo.
        if (Time.time < nextStepTime || !IsPlayerWithinRange()) return;

        int cue = ResolveSurfaceCue();
        // For example, stride 1.25 at speed 2.5 gives 0.5 s; at speed 5 it gives 0.25, clamped up
        // to 0.32; at speed 1 it gives 1.25, clamped down to 0.68.
        float stepInterval = Mathf.Clamp(strideLength / Mathf.Max(planarSpeed, movementThreshold), 0.32f, 0.68f);
        if (cue == 4) stepInterval = Mathf.Max(stepInterval, 0.48f); // SFX004 is a dense ~0.74s thud.
        nextStepTime = Time.time + stepInterval;

        // The cue is resolved before playing because ResolveSurfaceCue also refreshes groundPoint,
        // groundNormal and groundProducesDirt, which EmitDirtPuff reads next.
        PlaySurfaceCue(cue);
        EmitDirtPuff(estimatedVelocity);
    }

    private void EmitDirtPuff(Vector3 velocity)
    {
        // Dust is Cecil's own exposed-boot cue: ship, tutorial, and replica clips
        // must escort him without imprinting magic under crew or avatar feet.
        TutorialDialogueManager tutorial = TutorialDialogueManager.Instance;
        // Dust is emitted only on dirt ground and only when this object is the tutorial's NPCCecil
        // transform or a descendant of it.
        if (!groundProducesDirt || tutorial == null || tutorial.NPCCecil == null
            || (tutorial.NPCCecil != transform && !transform.IsChildOf(tutorial.NPCCecil))) return;

        if (dirtPuffs == null)
        {
            ParticleSystem prefab = Resources.Load<ParticleSystem>("Effects/CecilFootstepDirt");
            // If the prefab cannot be loaded, the method returns here, and the load is attempted
            // again on the next step.
            if (prefab == null) return;
            dirtPuffs = Instantiate(prefab, transform);
            dirtPuffs.transform.localPosition = Vector3.zero;
            dirtPuffs.transform.localRotation = Quaternion.identity;
            var emission = dirtPuffs.main;
            // World simulation space leaves emitted puffs where they landed instead of dragging
            // them along with the walking NPC.
            emission.simulationSpace = ParticleSystemSimulationSpace.World;
            emission.scalingMode = ParticleSystemScalingMode.Shape;
            WorldSmokeSorting.Apply(dirtPuffs.GetComponent<ParticleSystemRenderer>());
        }

        if (!dirtPuffs.isPlaying) dirtPuffs.Play();
        // The travel direction is flattened onto the ground plane, and the cross product gives the
        // sideways axis used to separate the left and right feet.
        Vector3 horizontalVelocity = Vector3.ProjectOnPlane(velocity, groundNormal).normalized;
        Vector3 sideways = Vector3.Cross(groundNormal, horizontalVelocity);
        // Toggled once per step, so successive puffs alternate 0.10 units to either side of the
        // path.
        leftFoot = !leftFoot;
        Color footprintColor = new Color(0.63f, 0.46f, 0.28f, 0.65f);
        lightingManager lighting = lightingManager.Instance;
        if (lighting != null)
        {
            float alpha = footprintColor.a;
            // Tints toward a dimmed night color by NightBlend while restoring the original 0.65
            // alpha afterwards.
            footprintColor *= Color.Lerp(Color.white, lighting.worldUINightColor * 0.65f, lighting.NightBlend);
            footprintColor.a = alpha;
        }
        // Three particles per step, each lifted 0.12 along the normal, set 0.24 behind the foot,
        // jittered sideways and drifting up and backward.
        for (int i = 0; i < 3; i++)
        {
            ParticleSystem.EmitParams dust = new ParticleSystem.EmitParams
            {
                position = groundPoint + groundNormal * 0.12f - horizontalVelocity * 0.24f
                           + sideways * ((leftFoot ? -0.10f : 0.10f) + Random.Range(-0.07f, 0.07f)),
                velocity = groundNormal * Random.Range(0.20f, 0.38f) - horizontalVelocity * Random.Range(0.15f, 0.35f),
                startSize = Random.Range(0.18f, 0.30f),
                startLifetime = Random.Range(0.35f, 0.55f),
                startColor = footprintColor,
                applyShapeToPosition = false
            };
            dirtPuffs.Emit(dust, 1);
        }
    }

    private void PlaySurfaceCue(int cue)
    {
        soundManager manager = soundManager.Instance;
        if (manager == null || manager.sounds == null || footstepSource == null) return;

        // The cue number becomes a zero-padded group id, for example 4 becomes "SFX004".
        string groupId = "SFX" + cue.ToString("000");
        var matchingSounds = manager.sounds.FindAll(sound => sound.groupId == groupId && sound.clip != null);
        if (matchingSounds.Count == 0) return;

        Sound selectedSound;
        do
        {
            selectedSound = matchingSounds[Random.Range(0, matchingSounds.Count)];
        } while (selectedSound.clip == lastClip && matchingSounds.Exists(sound => sound.clip != lastClip));

        lastClip = selectedSound.clip;
        footstepSource.outputAudioMixerGroup = manager.sfxGroup;
        // Distances are reapplied on every play so a changed audibleDistance takes effect without
        // re-creating the emitter.
        footstepSource.minDistance = 8f;
        footstepSource.maxDistance = audibleDistance;
        footstepSource.pitch = Mathf.Clamp(selectedSound.pitch, 0.1f, 3f) * Random.Range(0.97f, 1.03f);
        float attenuation = 4f;
        // Sound volume, component volume and the factor 4 are multiplied and then capped at 1; for
        // example 0.2 × 0.85 × 4 = 0.68, while 0.5 × 0.85 × 4 = 1.7 becomes 1.
        footstepSource.PlayOneShot(selectedSound.clip, Mathf.Clamp01(selectedSound.volume * volume * attenuation));
    }

    private void OnDisable()
    {
        if (footstepSource != null) footstepSource.Stop();
        // Clearing also removes puffs already in flight, not just future emission.
        if (dirtPuffs != null) dirtPuffs.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
    }

    private bool IsPlayerWithinRange()
    {
        Transform avatar = playerMovement.Instance != null
            ? playerMovement.Instance.transform
            : (Camera.main != null ? Camera.main.transform : null);
        // With neither a player nor a main camera present, the gate passes and steps still play.
        return avatar == null
               || (avatar.position - transform.position).sqrMagnitude <= audibleDistance * audibleDistance;
    }

    // Sand/wood/stone share one painted terrain but need different steps (a
    // dull wooden dock in SFX003/SFX004 would be immersion-breaking); unknown
    // ground keeps the grass cue.
    private int ResolveSurfaceCue()
    {
        // Reset first so the flag is false whenever no dirt surface is found below.
        groundProducesDirt = false;
        // The ray starts 1.5 units above the pivot and travels 4 units, so it reaches ground up to
        // 2.5 units below the NPC.
        int hitCount = Physics.RaycastNonAlloc(transform.position + Vector3.up * 1.5f, Vector3.down,
                                               groundHits, 4f, ~0, QueryTriggerInteraction.Ignore);
        Collider surface = null;
        float nearest = float.MaxValue;
        for (int i = 0; i < hitCount; i++)
        {
            Collider hitCollider = groundHits[i].collider;
            // Colliders belonging to this NPC's own hierarchy are skipped, and only the nearest
            // remaining hit is kept, along with its point and normal.
            if (hitCollider == null || hitCollider.transform.IsChildOf(transform) || groundHits[i].distance >= nearest) continue;
            nearest = groundHits[i].distance;
            surface = hitCollider;
            groundPoint = groundHits[i].point;
            groundNormal = groundHits[i].normal;
        }
        // With no ground hit, the default cue is returned and the previous groundPoint is left
        // unchanged.
        if (surface == null) return 1;

        Terrain terrain = surface.GetComponent<Terrain>();
        if (terrain != null) return ResolveTerrainCue(terrain, groundHits, hitCount);
        // Keyword groups are tried in order, so an object matching both a wood and a stone word
        // gets the wood cue, 5.
        if (SurfaceContains(surface, "wood", "dock", "plank", "bridge", "boat", "deck")) return 5;
        if (SurfaceContains(surface, "rock", "stone", "cliff", "boulder", "mountain", "stair")) return 4;
        if (SurfaceContains(surface, "dirt", "path", "soil"))
        {
            groundProducesDirt = true;
            return 2;
        }
        return 1;
    }

    private int ResolveTerrainCue(Terrain terrain, RaycastHit[] hits, int hitCount)
    {
        // Take the dominant paint layer only at the locally snapped contact;
        // worst-case weights painted anywhere on the asset both oversound
        // sand and mute the grass/dirt/rock material change Cecil walks over.
        Vector3 contact = transform.position;
        for (int i = 0; i < hitCount; i++)
        {
            if (hits[i].collider != null && hits[i].collider.GetComponent<Terrain>() == terrain)
            {
                // The first hit on this terrain supplies the sample position; the NPC's own
                // position is the fallback.
                contact = hits[i].point;
                break;
            }
        }

        TerrainData data = terrain.terrainData;
        Vector3 local = contact - terrain.transform.position;
        // World offset is converted to alphamap cells and clamped to the grid; for example 25
        // units into a 100-unit terrain with a 512-wide map gives cell 128.
        int x = Mathf.Clamp((int)(local.x / data.size.x * data.alphamapWidth), 0, data.alphamapWidth - 1);
        int z = Mathf.Clamp((int)(local.z / data.size.z * data.alphamapHeight), 0, data.alphamapHeight - 1);
        float[,,] weights = data.GetAlphamaps(x, z, 1, 1);
        int dominant = 0;
        for (int i = 1; i < data.alphamapLayers; i++)
            if (weights[0, 0, i] > weights[0, 0, dominant]) dominant = i;
        string layer = data.terrainLayers[dominant].name.ToLowerInvariant();
        groundProducesDirt = layer.Contains("dirt") || layer.Contains("path") || layer.Contains("soil");

        // Sand is tested before the dirt flag, so a layer named with both words returns the sand
        // cue while groundProducesDirt stays true.
        if (layer.Contains("sand")) return 3;
        if (groundProducesDirt) return 2;
        if (layer.Contains("rock") || layer.Contains("stone")) return 4;
        return 1;
    }

    private static bool SurfaceContains(Collider collider, params string[] keywords)
    {
        // Walk up the owning hierarchy because collider names are often generic
        // ("Mesh"/"Colliders"); the tagged whole carries the material meaning.
        Transform candidate = collider.transform;
        // Checks the collider and up to seven ancestors, matching keywords against the lowercased
        // name plus tag.
        for (int depth = 0; candidate != null && depth < 8; depth++, candidate = candidate.parent)
        {
            string name = (candidate.name + " " + candidate.gameObject.tag).ToLowerInvariant();
            for (int i = 0; i < keywords.Length; i++)
                if (name.Contains(keywords[i])) return true;
        }

        // Ashvale's scene colliders rarely carry meaningful names, but their
        // imported material (Asset_Wood_Wall, Rock_MAT, etc.) is authored for
        // exactly this class of change. Scan nearby hierarchy materials only
        // after tags/names fail, so ordinary props stay ground material while
        // tavern/ship structures stop sounding like bare soil.
        foreach (Renderer candidateRenderer in collider.GetComponentsInParent<Renderer>(true))
        {
            foreach (Material material in candidateRenderer.sharedMaterials)
            {
                if (material == null) continue;
                string materialName = (material.name + " " + (material.shader != null ? material.shader.name : ""))
                    .ToLowerInvariant();
                for (int i = 0; i < keywords.Length; i++)
                    if (materialName.Contains(keywords[i])) return true;
            }
        }
        return false;
    }
}
