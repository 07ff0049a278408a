/*
 * Gives a rock two one-shot hit reactions: RockHitChips.Play fires a burst of ten tinted, tumbling
 * mesh chips from the side of the rock's largest renderer facing the camera, and
 * RockImpactShake.Play makes the rock's Model child jitter briefly. The chip mesh and material are
 * built on first use and shared by later bursts, while each burst gets its own particle object
 * that destroys itself after a second. The shake component is added once and restarts from the
 * settled pose on each hit.
 */
using UnityEngine;

/// <summary>
/// Lightweight Stone-style hit feedback: ten angular coloured chips from the selected rock.
/// </summary>
public static class RockHitChips
{
    /// <summary>
    /// Built once and kept across calls and scene loads; HideAndDontSave keeps them out of the
    /// hierarchy and unsaved.
    /// </summary>
    static Mesh chipMesh;
    static Material chipMaterial;

    public static void Play(GameObject rock, Vector3 fallback)
    {
        if (rock == null) return;

        Transform model = rock.transform.Find("Model");
        // Renderers under Model are preferred, inactive ones included; the one with the largest
        // bounds diagonal sets position, size and colour.
        MeshRenderer[] renderers = (model != null ? model : rock.transform).GetComponentsInChildren<MeshRenderer>(true);
        MeshRenderer largest = null;
        foreach (MeshRenderer renderer in renderers)
            if (largest == null || renderer.bounds.size.sqrMagnitude > largest.bounds.size.sqrMagnitude) largest = renderer;

        Bounds bounds = largest != null ? largest.bounds : new Bounds(fallback, Vector3.one);
        Vector3 awayFromCamera = Camera.main != null
            ? Camera.main.transform.position - bounds.center
            : Vector3.forward;
        awayFromCamera.y = 0f;
        // The vector points from the rock toward the camera, flattened to the ground plane; a
        // missing camera or one straight above leaves forward.
        awayFromCamera = awayFromCamera.sqrMagnitude > .001f ? awayFromCamera.normalized : Vector3.forward;
        // Clamping a far point into the box lands on the face turned to the camera, then the
        // height is set 35% of the half-height above centre: centre (0,1,0), extents (1,1,1),
        // camera along +z gives (0,1,1), then y 1.35.
        Vector3 impactPoint = bounds.ClosestPoint(bounds.center + awayFromCamera * bounds.extents.magnitude * 2f);
        impactPoint.y = bounds.center.y + bounds.extents.y * .35f;

        Color rockColor = new Color(.48f, .47f, .44f);
        if (largest != null && largest.sharedMaterial != null)
        {
            Material source = largest.sharedMaterial;
            if (source.HasProperty("_BaseColor")) rockColor = source.GetColor("_BaseColor");
            else if (source.HasProperty("_Color")) rockColor = source.GetColor("_Color");
        }
        rockColor.a = 1f;
        if (chipMaterial == null)
        {
            Shader shader = Shader.Find("Universal Render Pipeline/Particles/Unlit");
            if (shader == null) shader = Shader.Find("Universal Render Pipeline/Unlit");
            // Without either URP shader nothing is spawned, and the lookup is retried on the next
            // hit.
            if (shader == null) return;
            chipMaterial = new Material(shader) { name = "Rock hit chips", hideFlags = HideFlags.HideAndDontSave };
            chipMaterial.SetColor("_BaseColor", Color.white);
        }

        if (chipMesh == null)
        {
            chipMesh = new Mesh { name = "Angular rock chip", hideFlags = HideFlags.HideAndDontSave };
            chipMesh.vertices = new[]
            {
                new Vector3(0, .6f, 0), new Vector3(-.5f, -.4f, .35f),
                new Vector3(.5f, -.4f, .3f), new Vector3(0, -.3f, -.5f)
            };
            chipMesh.triangles = new[] { 0, 2, 1, 0, 3, 2, 0, 1, 3, 1, 2, 3 };
            chipMesh.RecalculateNormals();
        }

        GameObject go = new GameObject("Rock hit chips");
        // The cone axis tilts upward toward the camera: (0,0,1) plus 1.5 up normalises to about
        // (0,0.83,0.55), roughly 56° above level.
        go.transform.SetPositionAndRotation(impactPoint, Quaternion.LookRotation((awayFromCamera + Vector3.up * 1.5f).normalized));
        ParticleSystem ps = go.AddComponent<ParticleSystem>();
        // Stopping and clearing first lets duration be set below, which Unity allows only on a
        // stopped system.
        ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);

        ParticleSystem.MainModule main = ps.main;
        main.playOnAwake = false;
        main.loop = false;
        main.duration = .1f;
        main.simulationSpace = ParticleSystemSimulationSpace.World;
        main.maxParticles = 12;
        main.startLifetime = new ParticleSystem.MinMaxCurve(.3f, .6f);
        main.startSpeed = new ParticleSystem.MinMaxCurve(2f, 3.8f);
        // Chip size follows rock size: a 2×2×2 box has diagonal 3.46, giving 0.087; the 1-unit
        // fallback box gives 0.043, raised to the 0.055 floor.
        float chipSize = Mathf.Clamp(bounds.size.magnitude * .025f, .055f, .13f);
        main.startSize = new ParticleSystem.MinMaxCurve(chipSize * .55f, chipSize);
        main.startColor = new ParticleSystem.MinMaxGradient(rockColor * new Color(.7f, .7f, .7f), rockColor);
        main.gravityModifier = 1.8f;
        main.startRotation3D = true;
        main.startRotationX = new ParticleSystem.MinMaxCurve(0f, Mathf.PI * 2f);
        main.startRotationY = new ParticleSystem.MinMaxCurve(0f, Mathf.PI * 2f);

        ParticleSystem.EmissionModule emission = ps.emission;
        emission.rateOverTime = 0f;
        emission.SetBursts(new[] { new ParticleSystem.Burst(0f, (short)10) });

        ParticleSystem.ShapeModule shape = ps.shape;
        shape.shapeType = ParticleSystemShapeType.Cone;
        shape.angle = 48f;
        shape.radius = chipSize * .7f;

        ParticleSystem.RotationOverLifetimeModule rotation = ps.rotationOverLifetime;
        rotation.enabled = true;
        rotation.z = new ParticleSystem.MinMaxCurve(-9f, 9f);

        ParticleSystem.SizeOverLifetimeModule size = ps.sizeOverLifetime;
        size.enabled = true;
        size.size = new ParticleSystem.MinMaxCurve(1f, new AnimationCurve(
            new Keyframe(0f, 1f), new Keyframe(.65f, 1f), new Keyframe(1f, 0f)));

        ParticleSystemRenderer particleRenderer = ps.GetComponent<ParticleSystemRenderer>();
        particleRenderer.renderMode = ParticleSystemRenderMode.Mesh;
        particleRenderer.mesh = chipMesh;
        particleRenderer.sharedMaterial = chipMaterial;
        particleRenderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        particleRenderer.receiveShadows = false;

        ps.Play();
        // Lifetime is at most 0.6 s, so every chip has faded before the object is destroyed.
        Object.Destroy(go, 1f);
    }
}

/// <summary>
/// Tiny non-persistent tremor for rock art. The renderer returns to its settled origin once the
/// short, decaying burst ends; only the "Model" child is moved.
/// </summary>
public sealed class RockImpactShake : MonoBehaviour
{
    const float Duration = .22f;

    Vector3 restPosition;
    Quaternion restRotation;
    Vector3 localDirection;
    float elapsed;
    bool shaking;

    public static void Play(GameObject rock)
    {
        // Only active rocks with an active Model child shake; the component is added on the first
        // hit and reused after.
        if (rock == null || !rock.activeInHierarchy) return;
        Transform model = rock.transform.Find("Model");
        if (model == null || !model.gameObject.activeInHierarchy) return;

        RockImpactShake shake = model.GetComponent<RockImpactShake>();
        if (shake == null) shake = model.gameObject.AddComponent<RockImpactShake>();
        shake.Begin();
    }

    void Begin()
    {
        // Restoring first puts an interrupted shake back to rest, so the pose captured next is the
        // settled one and repeated hits don't drift.
        Restore();
        restPosition = transform.localPosition;
        restRotation = transform.localRotation;
        Vector3 awayFromCamera = Camera.main != null
            ? transform.position - Camera.main.transform.position
            : Vector3.forward;
        awayFromCamera.y = 0f;
        awayFromCamera = awayFromCamera.sqrMagnitude > .001f ? awayFromCamera.normalized : Vector3.forward;
        // A 0.035-world-unit push away from the camera, converted into parent space so the local
        // offset matches that distance.
        localDirection = transform.parent != null
            ? transform.parent.InverseTransformVector(awayFromCamera * .035f)
            : awayFromCamera * .035f;
        elapsed = 0f;
        shaking = true;
    }

    void LateUpdate()
    {
        if (!shaking) return;
        elapsed += Time.deltaTime;
        float normalized = Mathf.Clamp01(elapsed / Duration);
        // Two full sine cycles under a (1 − t)² envelope: at t = 0.125 the factor is 0.766, about
        // 0.027 units and 0.61° of pitch; at t = 1 sin(4π) is 0, so motion ends at rest.
        float decay = Mathf.Sin(normalized * Mathf.PI * 4f) * (1f - normalized) * (1f - normalized);
        transform.localPosition = restPosition + localDirection * decay;
        transform.localRotation = restRotation * Quaternion.Euler(decay * .8f, 0f, decay * .45f);
        if (normalized >= 1f) Restore();
    }

    void Restore()
    {
        // Writes the transform only after a shake, so Begin's first call and OnDisable or
        // OnDestroy don't apply rest values that were never captured.
        if (!shaking) return;
        transform.localPosition = restPosition;
        transform.localRotation = restRotation;
        shaking = false;
    }

    void OnDisable() => Restore();
    void OnDestroy() => Restore();
}
