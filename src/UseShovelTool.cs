/*
 * Animates a shovel dig. Its cue methods play three sounds once each as the normalized animation
 * time passes set points. During the scoop it raises the target's stump or tallest sprite, and it
 * can pin itself to a dig point. The caller calls BeginDigLift and BeginDigAudio at the start of a
 * dig, then feeds the same normalized time to UpdateDigLift and UpdateDigAudio. LateUpdate applies
 * the lift and follows the dig point, destroying the tool when that point is gone or inactive.
 */
using UnityEngine;
using UnityEngine.Audio;
using DG.Tweening;

/// <summary>
/// Order 100 runs this LateUpdate after default-order scripts, so the lift and follow positions are
/// applied last.
/// </summary>
[DefaultExecutionOrder(100)]
public class UseShovelTool : MonoBehaviour
{
    public Animator animator;
    /// <summary>
    /// Bit mask of cues already played this dig: 1 is the swoosh, 2 the impact, 4 the root pull.
    /// </summary>
    int playedCues;

    [Header("Dig audio timing (normalized animation time)")]
    [Range(0f, 1f)] public float swooshTime = 0.4f;
    [Range(0f, 1f)] public float impactTime = 0.6f;
    [Range(0f, 1f)] public float rootPullTime = 0.7f;

    [Header("Scoop presentation")]
    [Min(0f)] public float spriteBladeClearance = 0.045f;
    Transform digPoint;
    bool followingDigPoint;
    Vector3 digPointOffset;
    Transform liftedSprite;
    Vector3 spriteRestPosition;
    Vector3 spriteRestWorldPosition;
    float spriteBottomAtRest;
    Renderer shovelBlade;
    float digLiftProgress;
    float highestLift;
    bool liftingStump;
    /// <summary>
    /// Normalized time at which the lift curve reaches full height. The phase runs from
    /// rootPullTime (0.7 by default) to this value.
    /// </summary>
    const float ScoopFinishedTime = 0.81111115f;

    public void BeginDigLift(GameObject target)
    {
        // Any earlier lift is undone first, so only one object is ever raised and the previous one
        // returns to its resting local position.
        RestoreDigLift();
        if (target == null) return;

        if (target.TryGetComponent<TreeStumpRegrowth>(out _))
        {
            Transform stump = target.transform.Find("Stump");
            if (stump == null) return;
            // Lowest world-space bottom of the enabled stump meshes. If none is enabled the value
            // stays infinite and no lift starts.
            float bottom = Mathf.Infinity;
            foreach (MeshRenderer mesh in stump.GetComponentsInChildren<MeshRenderer>())
            {
                if (mesh.enabled) bottom = Mathf.Min(bottom, mesh.bounds.min.y);
            }
            if (float.IsPositiveInfinity(bottom)) return;
            liftingStump = true;
            BeginLift(stump, bottom);
            return;
        }

        // A sprite is lifted only for dead foliage marked as diggable or for objects with the
        // grass or mushroom interactive tags.
        bool canLiftSprite = (target.TryGetComponent<DeadFoliage>(out DeadFoliage foliage) && foliage.canDigWithShovel)
            || target.CompareTag("Grass-Interactive") || target.CompareTag("Mushroom-Interactive");
        if (!canLiftSprite) return;
        Transform model = target.transform.Find("Model");
        if (model == null) return;

        SpriteRenderer sprite = null;
        // Inactive sprites are included. Sprites whose object or sprite name contains "dirt" or
        // "shadow" are skipped, and the one with the tallest world bounds wins.
        foreach (SpriteRenderer candidate in model.GetComponentsInChildren<SpriteRenderer>(true))
        {
            if (candidate.sprite == null) continue;
            string name = (candidate.name + " " + candidate.sprite.name).ToLowerInvariant();
            if (name.Contains("dirt") || name.Contains("shadow")) continue;
            if (sprite == null || candidate.bounds.size.y > sprite.bounds.size.y) sprite = candidate;
        }
        if (sprite == null) return;
        BeginLift(sprite.transform, sprite.bounds.min.y);
    }

    void BeginLift(Transform model, float bottom)
    {
        liftedSprite = model;
        // Both rest positions are kept. The world position is the base for the lift, and the local
        // position is used to put the model back under its parent.
        spriteRestPosition = liftedSprite.localPosition;
        spriteRestWorldPosition = liftedSprite.position;
        spriteBottomAtRest = bottom;
        shovelBlade = null;
        // The blade is the first child mesh named "Shovel Top". Without it the lift follows only
        // the curve.
        foreach (MeshRenderer mesh in GetComponentsInChildren<MeshRenderer>(true))
        {
            if (mesh.name == "Shovel Top") {
                shovelBlade = mesh;
                break;
            }
        }
        digLiftProgress = 0f;
        highestLift = 0f;
    }

    public void UpdateDigLift(float normalizedTime)
    {
        digLiftProgress = normalizedTime;
    }

    void ApplyDigLift()
    {
        // The object stays at rest until the animation reaches rootPullTime.
        if (liftedSprite == null || digLiftProgress < rootPullTime) return;

        // Example with defaults: at time 0.7556, InverseLerp gives (0.7556-0.7)/0.1111 = 0.5 and
        // SmoothStep(0.5) = 0.5, so a stump rises 0.35 and a sprite 0.175. At 0.8111 or later the
        // phase clamps to 1.
        float phase = Mathf.SmoothStep(
            0f, 1f, Mathf.InverseLerp(rootPullTime, ScoopFinishedTime, digLiftProgress));
        float desiredLift = (liftingStump ? 0.7f : 0.35f) * phase;
        if (shovelBlade != null) {
            // The lift must also keep the object's resting bottom above the blade's top plus the
            // clearance, so it rides on the blade instead of clipping through it.
            desiredLift = Mathf.Max(
                desiredLift,
                shovelBlade.bounds.max.y + spriteBladeClearance - spriteBottomAtRest);
        }
        // The lift only ratchets upward, so the object never sinks back while the blade moves
        // down.
        highestLift = Mathf.Max(highestLift, desiredLift);
        liftedSprite.position = spriteRestWorldPosition + Vector3.up * highestLift;
    }

    void RestoreDigLift()
    {
        if (liftedSprite != null)
            liftedSprite.localPosition = spriteRestPosition;
        liftedSprite = null;
        shovelBlade = null;
        highestLift = 0f;
        liftingStump = false;
    }

    /// <summary>
    /// Puts the lifted object back so it is not left floating when the tool is disabled.
    /// </summary>
    void OnDisable()
    {
        RestoreDigLift();
    }

    void OnDestroy()
    {
        RestoreDigLift();
    }

    // I know this code is a bit dogshit but we'll work around it.
    void Awake()
    {
        animator = GetComponentInChildren<Animator>();
    }

    public void BeginDigAudio()
    {
        playedCues = 0;
    }
 
    public void UpdateDigAudio(float normalizedTime)
    {
        PlayCue(1, normalizedTime >= swooshTime, "ShovelSwing");
        PlayCue(2, normalizedTime >= impactTime, "ShovelDigGroup");
        PlayCue(4, normalizedTime >= rootPullTime, "ShovelRootPull");
    }
 
    void PlayCue(int flag, bool reached, string group)
    {
        // Each cue fires on the first call at or past its time and then never again until
        // BeginDigAudio clears the mask.
        if (!reached || (playedCues & flag) != 0) return;
        playedCues |= flag;
        CardenSfx.PlayGroup(group);
    }
 
    public void FollowDigPoint(Transform point)
    {
        digPoint = point;
        // Kept separately from digPoint so that a point destroyed later is noticed in LateUpdate
        // instead of simply being ignored.
        followingDigPoint = point != null;
        digPointOffset = Vector3.zero;
    }

    public void AlignForStump()
    {
        if (digPoint == null || animator == null) return;

        // The scale multiplies each call, so calling this twice makes the tool four times its
        // size.
        transform.localScale *= 2f;
        // Put the dig on its downward stroke, where the head is lowest.
        animator.Play("shovelToolDigAnim", 0, impactTime);
        // Update(0) applies the pose at impactTime at once, so the blade bounds read below reflect
        // the head at its lowest.
        animator.Update(0f);

        foreach (MeshRenderer mesh in GetComponentsInChildren<MeshRenderer>(true))
        {
            if (mesh.name != "Shovel Top") continue;
            Vector3 top = new Vector3(
                mesh.bounds.center.x,
                mesh.bounds.max.y,
                mesh.bounds.center.z);
            // The offset moves the tool so that the blade's top centre lands on the dig point.
            digPointOffset = digPoint.position - top;
            break;
        }
        transform.position = digPoint.position + digPointOffset;
        // After measuring, the animation is rewound to its start so the real dig plays from the
        // beginning.
        animator.Play("shovelToolDigAnim", 0, 0f);
        animator.Update(0f);
    }

    void LateUpdate()
    {
        if (!followingDigPoint)
        {
            ApplyDigLift();
            return;
        }
        // Destroy is deferred, so returning here avoids moving a tool that is about to go away.
        if (digPoint == null || !digPoint.gameObject.activeInHierarchy)
        {
            Destroy(gameObject);
            return;
        }

        transform.position = digPoint.position + digPointOffset;
        ApplyDigLift();
    }
}
