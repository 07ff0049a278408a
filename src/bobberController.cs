using UnityEngine;

[RequireComponent(typeof(LineRenderer))]
[DefaultExecutionOrder(10000)]
public class BobberController : MonoBehaviour
{
    /* File: BobberController.cs
     * Purpose: Handles bobber movement, collision detection, and landing behavior.
     */
    public FishingRod FishingRodScript;

    public int segmentCount = 20;
    public float bendFactor = 2.0f;
    public float maxLineLength = 10f;

    private LineRenderer line;
    private Transform rodTip;
    public GameObject rippleFX;

    [Header("Hook Tension")]
    [SerializeField, Min(0f)] private float tautBendFactor = 0.045f;
    [SerializeField, Min(0f)] private float hookedRestDepth = 0.10f;
    [SerializeField, Min(0f)] private float pullDepth = 0.28f;
    [SerializeField, Min(0.01f)] private float pullDownDuration = 0.11f;
    [SerializeField, Min(0.01f)] private float pullRecoverDuration = 0.24f;
    [SerializeField, Min(0f)] private float struggleDistance = 0.82f;
    [SerializeField, Range(0.1f, 1f)] private float struggleWakeScale = 0.38f;
    private bool lineTaut;
    private Vector3 settledPosition;
    private Coroutine pullPulse;
    private Collider activeWaterCollider;
    private float initialCastPlanarDistance;
    private float manualPullDistance;
    private bool slowPullInProgress;
    private Vector3 slowPullStart;
    private GameObject waterRipple;
    private float rippleHeight;
    private float nextRippleHeightRefresh;
    private bool hasHitWater;
    private float ignoreNonWaterUntil;

    public bool IsLineTaut => lineTaut;
    public FishingWaterZone FishingZone { get; private set; }

    public void Init(Transform rodTipRef)
    {
        rodTip = rodTipRef;
        line = GetComponent<LineRenderer>();
        line.useWorldSpace = true;
        line.positionCount = Mathf.Max(2, segmentCount);
    }

    public void Init(Transform rodTipRef, FishingRod rodScript)
    {
        FishingRodScript = rodScript;
        Init(rodTipRef);
    }

    void OnEnable()
    {
        // For the first 0.2 s after enabling, touching a solid non-water collider does not destroy
        // the bobber, so launching from near the rod cannot kill the cast at once.
        ignoreNonWaterUntil = Time.time + 0.2f;
        // The render pipeline updates the rod after MonoBehaviour.Update. Render the
        // curve immediately before its line is drawn so it stays connected.
        UnityEngine.Rendering.RenderPipelineManager.beginCameraRendering += BeforeCameraRendering;
        Camera.onPreCull += BeforeCameraCull;
    }

    /// <summary>
    /// Each subscription made in OnEnable must be removed here, or the static events would keep
    /// calling into a disabled or destroyed bobber.
    /// </summary>
    void OnDisable()
    {
        UnityEngine.Rendering.RenderPipelineManager.beginCameraRendering -= BeforeCameraRendering;
        Camera.onPreCull -= BeforeCameraCull;
        if (pullPulse != null)
        {
            StopCoroutine(pullPulse);
            pullPulse = null;
        }
        lineTaut = false;
        if (waterRipple != null) Destroy(waterRipple);
        waterRipple = null;
    }

    void BeforeCameraRendering(UnityEngine.Rendering.ScriptableRenderContext context, Camera camera)
    {
        RefreshLine();
    }

    void BeforeCameraCull(Camera camera)
    {
        RefreshLine();
    }

    void LateUpdate()
    {
        RefreshLine();
        if (waterRipple == null) return;

        // The animated water height is sampled at most every 0.1 s and reused in between, so the
        // ripple follows the waves without a height query every frame.
        if (Time.time >= nextRippleHeightRefresh)
        {
            nextRippleHeightRefresh = Time.time + 0.1f;
            rippleHeight = WaterEffectPosition(transform.position).y;
        }

        waterRipple.transform.position = new Vector3(transform.position.x, rippleHeight, transform.position.z);
    }

    void RefreshLine()
    {
        if (rodTip == null || line == null) return;

        // A LineRenderer curve needs at least two points; a segmentCount of 0 or 1 would also make
        // count - 1 zero in the division below.
        int count = Mathf.Max(2, segmentCount);
        line.useWorldSpace = true;
        if (line.positionCount != count) line.positionCount = count;

        Vector3 start = rodTip.position;
        Vector3 end = transform.position;
        // The drawn end is pulled back onto the maxLineLength sphere around the tip, so the line
        // can end short of the bobber when the bobber is farther away.
        if (Vector3.Distance(start, end) > maxLineLength)
            end = start + (end - start).normalized * maxLineLength;

        // A taut line keeps the smaller of the two bends; with the defaults that is 0.045 instead
        // of 2.0.
        float bend = lineTaut ? Mathf.Min(tautBendFactor, bendFactor) : bendFactor;
        for (int i = 0; i < count; i++)
        {
            float t = i / (float)(count - 1);
            Vector3 point = Vector3.Lerp(start, end, t);
            // The sag is a half sine wave, zero at both ends and deepest in the middle; with bend
            // 2 the midpoint hangs 2 units below the straight line.
            point.y -= Mathf.Sin(t * Mathf.PI) * bend;
            line.SetPosition(i, point);
        }
    }
    void Start()
    {
        if (FishingRodScript == null)
        {
            if (FishingManager.Instance != null && FishingManager.Instance.currentRod != null)
                FishingRodScript = FishingManager.Instance.currentRod;
            else
                FishingRodScript = FindObjectOfType<FishingRod>();
        }
    }

    public float WaterSurfaceHeight { get; private set; }

    void OnTriggerEnter(Collider other)
    {
        HandleContact(other);
    }

    void OnCollisionEnter(Collision collision)
    {
        if (collision != null) HandleContact(collision.collider);
    }

    void OnTriggerStay(Collider other)
    {
        HandleContact(other);
    }

    void OnCollisionStay(Collision collision)
    {
        if (collision != null) HandleContact(collision.collider);
    }

    void HandleContact(Collider other)
    {
        // Stay callbacks fire every physics step, so hasHitWater lets only the first water contact
        // settle the bobber and spawn effects.
        if (hasHitWater || other == null) return;

        var water = other.GetComponentInParent<FishingWaterZone>();
        if (water == null || !water.ContainsWater(transform.position))
        {
            // Some oddly authored river bodies use a solid outer object beneath a transparent
            // surface. Never let that object destroy a cast aimed over real fishing water.
            if (!other.isTrigger && Time.time >= ignoreNonWaterUntil) DestroyBobber();
            return;
        }

        FishingZone = water;
        float surfaceHeight = SettleAtWaterSurface(other);
        WaterSurfaceHeight = surfaceHeight;
        // Set before the manager callback and effects so that a repeat contact cannot settle the
        // bobber a second time.
        hasHitWater = true;
        Debug.Log("Bobber hit water!");
        FishingManager.Instance?.OnBobberHitWater(this);

        if (rippleFX != null)
        {
            rippleHeight = WaterEffectPosition(transform.position).y;
            // The looping ripple is parented to the bobber, and LateUpdate holds it at the sampled
            // water height.
            waterRipple = SpawnWaterEffect(rippleFX,
                new Vector3(transform.position.x, rippleHeight, transform.position.z), true, transform);
            waterRipple.name = "Fishing Bobber Ripple";
        }
        // The splash asset is separately authored and timed to the water-contact
        // animation. Keep it detached in world space rather than reusing the looping
        // ripple object; that re-enables inactive children and changes their pivots.
        PlayWaterSplash();
    }

    void PlayWaterSplash()
    {
        CardenSfx.PlayGroup("BobberSplash");
        GameObject splash = FishingManager.Instance != null ? FishingManager.Instance.splashFX : null;
        if (splash != null)
            SpawnWaterEffect(splash, WaterEffectPosition(transform.position), false).name =
                "Fishing Water Splash";
    }

    Vector3 WaterEffectPosition(Vector3 point)
    {
        float surface = WaterSurfaceHeight;
        if (FishingZone != null && FishingZone.waterSurface is MeshRenderer water &&
            FoamWaterSurface.TryGetHeight(water, point, Time.time, out float animated))
            surface = animated;
        // Effects sit 0.04 above the surface so they are not hidden inside the water mesh.
        return new Vector3(point.x, surface + 0.04f, point.z);
    }

    static GameObject SpawnWaterEffect(GameObject prefab, Vector3 position,
        bool continuous, Transform parent = null)
    {
        GameObject effect = Object.Instantiate(prefab, position, Quaternion.identity, parent);
        // Instantiate copies the prefab's active state, so the effect is activated explicitly
        // before its particle systems are configured.
        particleLogic.SuppressLoot(effect);
        effect.SetActive(true);
        float lifetime = 1f;
        foreach (var system in effect.GetComponentsInChildren<ParticleSystem>(true))
        {
            // Systems in inactive children stay off and do not count toward the lifetime.
            if (!system.gameObject.activeInHierarchy) continue;
            system.Stop(false, ParticleSystemStopBehavior.StopEmittingAndClear);
            var main = system.main;
            main.loop = continuous;
            main.stopAction = ParticleSystemStopAction.None;
            main.cullingMode = ParticleSystemCullingMode.AlwaysSimulate;
            // Lifetime is the longest delay plus duration plus particle lifetime across active
            // systems, never less than 1 s; for example 0.2 + 1.0 + 1.5 gives 2.7 s, destroyed at
            // 2.8 s.
            lifetime = Mathf.Max(lifetime,
                main.startDelay.constantMax + main.duration + main.startLifetime.constantMax);
            system.Play(false);
        }
        if (!continuous) Object.Destroy(effect, lifetime + 0.1f);
        return effect;
    }

    float SettleAtWaterSurface(Collider water)
    {
        var bounds = water.bounds;
        var rayOrigin = new Vector3(transform.position.x, bounds.max.y + 1f, transform.position.z);
        float surfaceHeight = bounds.max.y;
        // The ray starts 1 above the collider top and reaches 2 past its height, so it always
        // spans the whole collider; on a miss the top of the bounds is used.
        if (water.Raycast(new Ray(rayOrigin, Vector3.down), out RaycastHit hit, bounds.size.y + 2f))
            surfaceHeight = hit.point.y;

        // Some fishing volumes are authored much deeper than the visible water. Prefer
        // the flat surface mesh here; otherwise the bobber settles into
        // invisible space below the animated waves.
        foreach (var mesh in water.GetComponentsInParent<MeshRenderer>())
        {
            // Only an enabled renderer at most 0.05 tall counts as a flat surface mesh; the first
            // one found wins.
            if (!mesh.enabled || mesh.bounds.size.y > 0.05f) continue;
            surfaceHeight = mesh.bounds.center.y;
            if (FoamWaterSurface.TryGetHeight(mesh, transform.position, Time.time, out float animated))
                surfaceHeight = animated;
            break;
        }
        // The compatible mesh above remains the wave source, but its local collider
        // bounds are intentionally flat/compatible. Measure the bobber from the fixed
        // world waterline so every water mesh and its own local scale cannot change the
        // cast height. The settle ray above remains the fallback before this component
        // style has initialized its authored waterline.
        if (FishingZone != null) surfaceHeight = FishingZone.SurfaceHeight;

        // Visible mesh may be a child; move its visible bounds onto the measured
        // water line instead of placing its pivot/origin on the water line.
        var renderers = GetComponentsInChildren<Renderer>();
        // The bounds start from the first renderer found, because a default Bounds would also
        // enclose the world origin.
        bool hasBounds = false;
        var localBounds = new Bounds();
        foreach (var renderer in renderers)
        {
            // Line, particle and trail renderers are skipped because their bounds stretch to the
            // rod or the effects, not the bobber body.
            if (!renderer.enabled || renderer is LineRenderer ||
                renderer is ParticleSystemRenderer || renderer is TrailRenderer) continue;
            if (!hasBounds)
            {
                localBounds = renderer.bounds;
                hasBounds = true;
            }
            else
            {
                localBounds.Encapsulate(renderer.bounds);
            }
        }
        // The hook bait is authored as separate model visuals, so every renderer on
        // the bobber can belong to the bait. Its collider is still the placed bobber;
        // use that placed transform as the settling origin in that fallback case rather
        // than inserting the bait's own local offset into the cast.
        if (!hasBounds)
        {
            var bobberCollider = GetComponent<Collider>();
            if (bobberCollider != null)
            {
                localBounds = bobberCollider.bounds;
                hasBounds = true;
            }
        }
        Vector3 settled = transform.position;
        // The visual centre is moved onto the waterline; with no bounds the pivot itself goes to
        // the surface height.
        settled.y += surfaceHeight - (hasBounds ? localBounds.center.y : settled.y);

        var body = GetComponent<Rigidbody>();
        if (body != null)
        {
            // This rigidbody also holds the sphere collision. Refreshing hidden child
            // renderers must not plant that collider into the lake after launch.
            if (!body.isKinematic)
            {
                // Velocities can only be set on a non-kinematic body, so they are cleared before
                // it is switched to kinematic.
                body.linearVelocity = Vector3.zero;
                body.angularVelocity = Vector3.zero;
            }
            body.useGravity = false;
            body.collisionDetectionMode = CollisionDetectionMode.Discrete;
            body.isKinematic = true;
            body.position = settled;
        }
        transform.position = settled;
        settledPosition = settled;
        activeWaterCollider = water;
        Vector3 rodDistance = rodTip != null ? rodTip.position - settledPosition : Vector3.zero;
        rodDistance.y = 0f;
        // The horizontal cast length is recorded here and later caps slow pulls at half of it.
        initialCastPlanarDistance = rodDistance.magnitude;
        manualPullDistance = 0f;
        slowPullInProgress = false;

        // A fresh cast begins without tension. Bait, struggle and flee effects apply it.
        lineTaut = false;
        return surfaceHeight;
    }

    // Civia's bait gives the line enough snap for a small downward hook signal.
    public void ApplyHookPull()
    {
        if (!hasHitWater) return;
        // The nibble visual is removed only on the first hook pull; later pulls just restart the
        // dip.
        if (!lineTaut)
        {
            lineTaut = true;
            var nibble = GetComponentInChildren<NibbleFishVisual>();
            if (nibble != null)
            {
                nibble.enabled = false;
                Destroy(nibble.gameObject);
            }
        }
        // Only one motion coroutine runs at a time; starting a new one replaces whatever pulse is
        // running.
        if (pullPulse != null) StopCoroutine(pullPulse);
        pullPulse = StartCoroutine(HookPullPulse());
    }

    public void ApplyFishStruggle()
    {
        if (!hasHitWater) return;
        lineTaut = true;
        if (pullPulse != null) StopCoroutine(pullPulse);
        pullPulse = StartCoroutine(FishStrugglePulse());
    }

    public void ApplyFishFlee()
    {
        if (!hasHitWater) return;
        lineTaut = true;
        if (pullPulse != null) StopCoroutine(pullPulse);
        pullPulse = StartCoroutine(FishFleePulse());
    }

    public static float CalculateSlowPullDistance(float planarDistance, float requestedPull,
        float minimumRodDistance)
    {
        // The result stays between zero and the distance left before the minimum rod gap; planar
        // 5, minimum 1.25 and request 10 give 3.75.
        return Mathf.Clamp(requestedPull, 0f, Mathf.Max(0f, planarDistance - minimumRodDistance));
    }

    // Crank only along the original casting vector, and stop once Civia draws in half
    // of that authored Start-Fish distance. Never turn her way through the skill check.
    public static float CalculateHalfCastPullDistance(float planarDistance, float requestedPull,
        float minimumRodDistance, float initialCastDistance, float distanceAlreadyPulled)
    {
        // Planar 6, minimum 1.25, cast 8, already pulled 3 and request 0.45 give min(0.45, 1) =
        // 0.45; once 4 has been pulled the result is 0.
        float allowedCastChange = Mathf.Max(0f, initialCastDistance * 0.5f - distanceAlreadyPulled);
        return Mathf.Min(
            CalculateSlowPullDistance(planarDistance, requestedPull, minimumRodDistance),
            allowedCastChange);
    }

    // Passive Wait-for-Fish motion: only while the player is already retrieving,
    // drift one short step toward her without any branch of the final reaction.
    public void SlowPullInLine(float distance = 0.45f, float duration = 0.42f)
    {
        if (!hasHitWater || rodTip == null) return;
        // An interrupted slow pull first records the distance it actually covered, so the
        // half-cast budget stays accurate.
        if (pullPulse != null && slowPullInProgress)
        {
            StopCoroutine(pullPulse);
            pullPulse = null;
            CommitPartialSlowPull();
        }
        Vector3 towardRod = rodTip.position - settledPosition;
        towardRod.y = 0f;
        // A cast's length can never be increased by this passive crank.
        distance = CalculateHalfCastPullDistance(towardRod.magnitude, distance, 1.25f,
            initialCastPlanarDistance, manualPullDistance);
        // Directions shorter than about 0.03 units are too small to normalize and end the pull
        // without moving.
        if (towardRod.sqrMagnitude >= 0.001f)
            distance = ClampPullToWater(settledPosition, towardRod.normalized, distance);
        if (distance <= 0f || towardRod.sqrMagnitude < 0.001f) return;

        Vector3 target = settledPosition + towardRod.normalized * distance;
        if (pullPulse != null) StopCoroutine(pullPulse);
        slowPullStart = settledPosition;
        slowPullInProgress = true;
        pullPulse = StartCoroutine(SlowLinePullPulse(target, Mathf.Max(0.1f, duration)));
    }

    // Player cancellation must leave the bobber committed to the cast it reached.
    public void FinishWaitingPull()
    {
        if (pullPulse != null)
        {
            StopCoroutine(pullPulse);
            pullPulse = null;
        }
        CommitPartialSlowPull();
        lineTaut = false;
    }

    System.Collections.IEnumerator SlowLinePullPulse(Vector3 target, float duration)
    {
        lineTaut = true;
        Vector3 start = transform.position;
        yield return MoveBobber(start, target, duration);
        // The whole step is added to manualPullDistance only when the move finishes;
        // CommitPartialSlowPull covers stops partway through.
        manualPullDistance += PlanarDistance(slowPullStart, target);
        slowPullInProgress = false;
        settledPosition = target;
        SetBobberPosition(settledPosition);
        lineTaut = false;
        pullPulse = null;
    }

    void CommitPartialSlowPull()
    {
        if (slowPullInProgress)
        {
            manualPullDistance += PlanarDistance(slowPullStart, transform.position);
            slowPullInProgress = false;
        }
        settledPosition = transform.position;
    }

    // Binary search the ray's first missed sample. Even if the hit point happens to
    // remain on water, a gap between offsets prevents a shorter cast from skipping
    // onto an incidental patch further away. The original cast distance is always safe.
    float ClampPullToWater(Vector3 start, Vector3 direction, float requestedDistance)
    {
        if (requestedDistance <= 0f) return 0f;
        // The end point is tested first; only when it is dry does the search look for the last wet
        // distance.
        if (IsOverWater(start + direction * requestedDistance)) return requestedDistance;

        float free = 0f;
        float blocked = requestedDistance;
        // Seven halvings bring the wet/dry boundary to within 1/128 of the request, about 0.0035
        // for a 0.45 pull.
        for (int i = 0; i < 7; i++)
        {
            float test = (free + blocked) * 0.5f;
            if (IsOverWater(start + direction * test)) free = test;
            else blocked = test;
        }
        // Results under 0.03 are treated as no movement.
        return free >= 0.03f ? free : 0f;
    }

    bool IsOverWater(Vector3 point)
    {
        float surfaceHeight = activeWaterCollider != null
            ? activeWaterCollider.bounds.max.y : WaterSurfaceHeight;
        var origin = new Vector3(point.x, surfaceHeight + 2f, point.z);
        // The ray starts 2 above the surface and is at least 4 long, so it reaches through the top
        // of the water collider.
        float length = Mathf.Max(4f, surfaceHeight - WaterSurfaceHeight + 4f);
        // Use the collider of the body the cast actually hit. Occupied XZ bounds
        // accepted dry space around L-Lake's irregular shore, which is why pulls
        // reached the mountains instead of stopping at the lake boundary.
        if (activeWaterCollider != null && activeWaterCollider.enabled &&
            activeWaterCollider.Raycast(new Ray(origin, Vector3.down), out RaycastHit waterHit, length))
            return true;
        // Points outside the hit collider still count as water when any collider along the ray,
        // including triggers, has the WaterPoint tag.
        foreach (var hit in Physics.RaycastAll(origin, Vector3.down, length, ~0,
                    QueryTriggerInteraction.Collide))
            if (hit.collider != null && hit.collider.CompareTag("WaterPoint")) return true;
        return false;
    }

    static float PlanarDistance(Vector3 a, Vector3 b)
    {
        a.y = 0f; b.y = 0f;
        return Vector3.Distance(a, b);
    }
    System.Collections.IEnumerator FishFleePulse()
    {
        Vector3 awayFromPlayer = settledPosition -
            (rodTip != null ? rodTip.position : settledPosition - Vector3.forward);
        awayFromPlayer.y = 0f;
        if (awayFromPlayer.sqrMagnitude < 0.001f) awayFromPlayer = Vector3.forward;
        awayFromPlayer.Normalize();
        Vector3 side = Vector3.Cross(Vector3.up, awayFromPlayer).normalized *
            Random.Range(-0.65f, 0.65f);
        Vector3 start = transform.position;
        // The fish runs 1.25 to 1.65 away from the rod, with up to 0.65 to either side, and stays
        // at hooked depth.
        Vector3 escaped = settledPosition + awayFromPlayer * Random.Range(1.25f, 1.65f) + side +
            Vector3.down * hookedRestDepth;
        EmitStruggleWake(start);
        yield return MoveBobberWithWake(start, escaped, 0.48f);
        SetBobberPosition(escaped);
        pullPulse = null;
    }

    System.Collections.IEnumerator FishStrugglePulse()
    {
        Vector3 awayFromPlayer = settledPosition -
            (rodTip != null ? rodTip.position : settledPosition - Vector3.forward);
        awayFromPlayer.y = 0f;
        if (awayFromPlayer.sqrMagnitude < 0.001f) awayFromPlayer = Vector3.forward;
        awayFromPlayer.Normalize();

        Vector3 side = Vector3.Cross(Vector3.up, awayFromPlayer).normalized;
        float sign = Random.value < 0.5f ? -1f : 1f;
        float distance = struggleDistance * Random.Range(0.82f, 1.18f);
        Vector3 rest = settledPosition + Vector3.down * hookedRestDepth;
        Vector3 firstPull = rest + side * (sign * distance) +
            awayFromPlayer * Random.Range(-0.18f, 0.12f);
        // The snap back crosses to the other side by 48% of the first swing before settling back
        // at rest.
        Vector3 snapBack = rest - side * (sign * distance * 0.48f) +
            awayFromPlayer * Random.Range(-0.10f, 0.18f);

        EmitStruggleWake(transform.position);
        CardenSfx.PlayGroup("FishStruggleSplash", gain: 1f,
            pitchMultiplier: Random.Range(0.97f, 1.03f));
        yield return MoveBobberWithWake(transform.position, firstPull, 0.18f);
        CardenSfx.PlayGroup("FishStruggleSplash", gain: 0.65f,
            pitchMultiplier: Random.Range(0.97f, 1.03f));
        yield return MoveBobberWithWake(firstPull, snapBack, 0.21f);
        yield return MoveBobberWithWake(snapBack, rest, 0.19f);
        SetBobberPosition(rest);
        pullPulse = null;
    }

    System.Collections.IEnumerator MoveBobberWithWake(Vector3 from, Vector3 to, float duration)
    {
        float elapsed = 0f;
        Vector3 lastWake = from;
        while (elapsed < duration)
        {
            elapsed += Time.deltaTime;
            float t = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(elapsed / duration));
            Vector3 position = Vector3.LerpUnclamped(from, to, t);
            SetBobberPosition(position);
            // A wake spawns every time the bobber has moved about 0.23 (square root of 0.055)
            // since the last wake.
            if ((position - lastWake).sqrMagnitude >= 0.055f)
            {
                EmitStruggleWake(lastWake);
                lastWake = position;
            }
            yield return null;
        }
        SetBobberPosition(to);
    }

    void EmitStruggleWake(Vector3 position)
    {
        if (rippleFX == null) return;
        var wake = SpawnWaterEffect(rippleFX, WaterEffectPosition(position), false);
        wake.name = "Fish Struggle Wake";
        wake.transform.localScale *= struggleWakeScale;
    }

    System.Collections.IEnumerator HookPullPulse()
    {
        Vector3 start = transform.position;
        Vector3 pulled = settledPosition + Vector3.down * pullDepth;
        yield return MoveBobber(start, pulled, pullDownDuration);

        Vector3 hookedRest = settledPosition + Vector3.down * hookedRestDepth;
        yield return MoveBobber(pulled, hookedRest, pullRecoverDuration);
        SetBobberPosition(hookedRest);
        pullPulse = null;
    }

    System.Collections.IEnumerator MoveBobber(Vector3 from, Vector3 to, float duration)
    {
        float elapsed = 0f;
        while (elapsed < duration)
        {
            elapsed += Time.deltaTime;
            float t = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(elapsed / duration));
            SetBobberPosition(Vector3.LerpUnclamped(from, to, t));
            yield return null;
        }
        // The final set puts the bobber exactly on the target even after a frame overshoots the
        // duration or the duration is zero.
        SetBobberPosition(to);
    }

    void SetBobberPosition(Vector3 position)
    {
        transform.position = position;
        var body = GetComponent<Rigidbody>();
        // Only a kinematic body is moved directly, so the physics step does not pull the bobber
        // back to its old pose.
        if (body != null && body.isKinematic) body.position = position;
    }

    public void DestroyBobber()
    {
        var manager = FishingManager.Instance;
        // The manager's own bobber is cleaned up through ResetBobber so its reference is cleared;
        // any other instance is just destroyed.
        if (manager != null && manager.bobberInstance == gameObject)
            manager.ResetBobber();
        else
            Destroy(gameObject);
    }

    void OnDestroy()
    {
        var manager = FishingManager.Instance;
        if (manager != null && manager.bobberInstance == gameObject)
            manager.ResetBobber();
    }
}
