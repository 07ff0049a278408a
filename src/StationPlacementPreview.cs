/*
 * Builds and keeps up a placement indicator for a station prefab. It is one dynamic mesh that
 * holds a dashed outline strip and a filled pulse disc, both lying on the terrain, plus a particle
 * system that emits motes along the outline. Show is meant to be called every frame with the aimed
 * pose. It rebuilds the visuals when the prefab changes and rechecks validity through
 * TentGroundPlacement at most every 0.15 s, tinting both materials green or red. It redraws the
 * mesh only when the footprint center or the rotation has moved. BoundaryPoint turns a 0..1
 * fraction into a point on a circle or a rounded rectangle, and both the mesh and the motes sample
 * it, with TerrainHeight lifting each sample onto the cached terrains.
 */
using UnityEngine;
using UnityEngine.Rendering;

/// <summary>The station placement outline, drawn on the terrain and refreshed as the preview aims.</summary>
public sealed class StationPlacementPreview
{
    /// <summary>
    /// The outline has 96 segments, so it takes 97 samples: the last sample repeats fraction 1 and
    /// closes the strip.
    /// </summary>
    const int Segments = 96;
    /// <summary>
    /// The pulse disc has 7 rings of 48 vertices, where ring 0 collapses to the center. The outline
    /// uses RingVertices = 97 * 2 = 194 vertices, an inner and an outer edge point per sample.
    /// </summary>
    const int PulseSegments = 48, PulseRings = 6, RingVertices = (Segments + 1) * 2;
    /// <summary>
    /// Outline vertices come first and pulse vertices start at index RingVertices, giving 194 + 7 *
    /// 48 = 530 entries that every redraw reuses.
    /// </summary>
    readonly Vector3[] vertices = new Vector3[RingVertices + (PulseRings + 1) * PulseSegments];
    readonly Vector2[] uv = new Vector2[RingVertices + (PulseRings + 1) * PulseSegments];
    /// <summary>
    /// Records, for each pulse vertex, whether a terrain lay under it at the last redraw.
    /// </summary>
    readonly bool[] pulseSupported = new bool[(PulseRings + 1) * PulseSegments];
    /// <summary>
    /// Holds 96 * 6 = 576 outline indices plus 6 * 48 * 6 = 1728 pulse indices. An unsupported quad
    /// is written as degenerate triangles, so the length never changes.
    /// </summary>
    readonly int[] triangles = new int[Segments * 6 + PulseRings * PulseSegments * 6];
    /// <summary>
    /// Records, for each outline sample, that both of its edge points found terrain.
    /// </summary>
    readonly bool[] supported = new bool[Segments + 1];
    GameObject root, source;
    Material material;
    Material particleMaterial;
    Mesh mesh;
    ParticleSystem particles;
    Terrain[] terrains;
    /// <summary>
    /// drawnPosition and drawnRotation hold the pose of the last mesh rebuild, so Show can skip
    /// redraws while the aim is still.
    /// </summary>
    Vector3 drawnPosition, centerOffset;
    Vector2 halfExtents;
    Quaternion drawnRotation;
    float radius;
    /// <summary>
    /// perimeter is the boundary length in metres. It sets the dash spacing and is also the
    /// outline's u coordinate.
    /// </summary>
    float cornerRadius, perimeter;
    float lineHalfWidth;
    int particlesPerBurst;
    /// <summary>
    /// These are unscaled-time deadlines for the next validity check and the next mote burst.
    /// </summary>
    float nextCheck, nextParticle;

    /// <summary>
    /// Holds the last TentGroundPlacement.TryPreviewPlacement result, refreshed at most every 0.15
    /// s.
    /// </summary>
    public bool IsValid { get; private set; }
    public Vector3 Position { get; private set; }
    public Quaternion Rotation { get; private set; }
    public GameObject Visual => root;
    public float Radius => radius;
    public Vector3 CenterOffset => centerOffset;
    public bool IsRoundedRectangle { get; private set; }

    /// <summary>
    /// player and replacing are only passed through to the validity check. A null prefab hides the
    /// preview.
    /// </summary>
    public void Show(GameObject prefab, Vector3 position, Quaternion rotation, Transform player, Transform replacing)
    {
        if (prefab == null)
        {
            Hide();
            return;
        }

        // Rebuilds when the prefab differs or when the root object has been destroyed.
        if (source != prefab || root == null)
            Build(prefab);
        // Read before activating, so the first Show after hiding forces both a validity check and
        // a redraw.
        bool newlyVisible = !root.activeSelf;

        root.SetActive(true);
        if (newlyVisible || Time.unscaledTime >= nextCheck)
        {
            nextCheck = Time.unscaledTime + 0.15f;
            bool wasValid = IsValid;
            // Because of the throttle, the ground height and the colors can trail the aim by up to
            // 0.15 s.
            IsValid = TentGroundPlacement.TryPreviewPlacement(prefab, position, rotation, out Vector3 groundPosition, player, replacing);
            Position = groundPosition;
            Color effectColor = IsValid ? new Color(0.2f, 1, 0.38f, 0.85f) : new Color(1, 0.16f, 0.12f, 0.85f);
            material.SetColor("_Tint", effectColor);
            // The shader receives _RingVisible as 1 when valid and 0 when invalid.
            material.SetFloat("_RingVisible", IsValid ? 1 : 0);
            particleMaterial.SetColor("_Tint", effectColor);
            // When validity flips, the motes already alive are discarded.
            if (wasValid != IsValid)
                particles.Clear();
        }

        // The horizontal position follows the aim every frame; only the height comes from the
        // throttled ground check.
        Position = new Vector3(position.x, Position.y, position.z);
        Rotation = rotation;
        material.SetFloat("_PulseTime", Time.unscaledTime);
        // The drawn center is the pivot plus centerOffset rotated into world space. A redraw
        // happens on a move of more than 1 cm (0.0001 squared) or a turn of more than 0.1 degrees.
        Vector3 center = position + rotation * centerOffset;
        if (newlyVisible || (center - drawnPosition).sqrMagnitude > 0.0001f || Quaternion.Angle(Rotation, drawnRotation) > 0.1f)
            DrawOnTerrain(center);

        // An invalid placement shows no motes, and stopping also clears the ones that were already
        // emitted.
        if (!IsValid)
        {
            particles.Stop(withChildren: true, ParticleSystemStopBehavior.StopEmittingAndClear);
            return;
        }
        if (!particles.isPlaying)
            particles.Play();
        // Limits bursts to 24 per second, each of particlesPerBurst motes (1 to 3).
        if (Time.unscaledTime < nextParticle)
            return;
        nextParticle = Time.unscaledTime + 1f / 24f;
        for (int i = 0; i < particlesPerBurst; i++)
        {
            // Random.value picks a spot along the perimeter; the point is local to the footprint
            // and is rotated into world space on the next line.
            Vector3 boundaryPoint = BoundaryPoint(Random.value, out _);
            Vector3 world = root.transform.position + Rotation * boundaryPoint;
            // A point that lies off every terrain emits nothing.
            if (!TerrainHeight(world, out float height))
                continue;
            world.y = height + 0.06f;
            // Emit takes a position relative to root because the system simulates in Local space
            // under root.
            particles.Emit(new ParticleSystem.EmitParams { position = world - root.transform.position }, 1);
        }
    }

    /// <summary>
    /// The null checks let Hide run before any Build and after Dispose.
    /// </summary>
    public void Hide()
    {
        if (particles != null)
            particles.Stop(withChildren: true, ParticleSystemStopBehavior.StopEmittingAndClear);
        if (root != null)
            root.SetActive(false);
    }

    /// <summary>
    /// Destroying root also removes the child particle object. Object.Destroy takes effect at the
    /// end of the frame.
    /// </summary>
    public void Dispose()
    {
        Hide();
        if (root != null) Object.Destroy(root);
        if (material != null) Object.Destroy(material);
        if (particleMaterial != null) Object.Destroy(particleMaterial);
        if (mesh != null) Object.Destroy(mesh);
        // Clearing source makes the next Show call Build again.
        root = source = null;
        material = null;
        particleMaterial = null;
        mesh = null;
        particles = null;
    }

    /// <summary>
    /// Always disposes the previous visuals first, so a prefab change leaves no old objects behind.
    /// </summary>
    void Build(GameObject prefab)
    {
        Dispose();
        source = prefab;
        // Terrains are captured here, so a terrain activated later is not sampled until the next
        // Build.
        terrains = Terrain.activeTerrains;
        // Falls back to radius 1 when the prefab gives no preview circle.
        if (!TentGroundPlacement.TryGetPreviewCircle(prefab, out centerOffset, out radius)) radius = 1;
        // A rounded rectangle is used only for prefabs with one of these child paths, and only
        // when a footprint is also found below.
        IsRoundedRectangle = prefab.transform.Find("AnimLayer/Tent") != null || prefab.transform.Find("AnimLayer/CraftTable/Table") != null;
        // For example, radius 2 gives 0.07, while radius 1 gives 0.035, which is clamped up to
        // 0.045.
        lineHalfWidth = Mathf.Clamp(radius * 0.035f, 0.045f, 0.1f);
        // Radius 4 gives a scale of 1; the scale sets mote size and rise speed.
        float pulseScale = Mathf.Clamp(radius / 4, 0.55f, 1.6f);
        // Radius below 1.5 gives 1 mote, radius 6 gives 2, and radius 9 or more gives 3.
        particlesPerBurst = Mathf.Clamp(Mathf.RoundToInt(radius / 3), 1, 3);
        if (IsRoundedRectangle && TentGroundPlacement.TryGetFootprint(prefab, Vector3.zero, Quaternion.identity, out Bounds footprint))
        {
            halfExtents = new Vector2(footprint.extents.x, footprint.extents.z);
            cornerRadius = Mathf.Clamp(Mathf.Min(halfExtents.x, halfExtents.y) * 0.18f, 0.25f, 0.6f);
            // The straight sides add up to 4 * (hx + hy), and the four quarter arcs make one full
            // circle. For example, hx 2 and hy 1.5 give a corner of 0.27 and a perimeter of about
            // 15.70.
            perimeter = 4 * (halfExtents.x + halfExtents.y) + Mathf.PI * 2 * cornerRadius;
        }
        else
        {
            IsRoundedRectangle = false;
            perimeter = Mathf.PI * 2 * radius;
        }

        root = new GameObject("Placement ground circle");
        // Layer 2 is Unity's built-in Ignore Raycast layer.
        root.layer = 2;
        root.SetActive(false);
        // Both materials are made from this one Resources shader.
        Shader shader = Resources.Load<Shader>("CardenPlacementIndicator");
        material = new Material(shader) { name = "Placement circle" };
        // Keep the gaps at one consistent dash size around rounded rectangles and circles alike.
        float dashPeriod = perimeter / Mathf.Max(8, Mathf.RoundToInt(perimeter / 0.95f));
        // The dash count is perimeter / 0.95 rounded, with at least 8, so whole periods tile the
        // boundary. For example, 12.57 m gives 13 dashes and a period of about 0.967.
        material.SetFloat("_DashPeriod", dashPeriod);
        // 64% of each period is drawn as dash.
        material.SetFloat("_DashLength", dashPeriod * 0.64f);
        material.SetFloat("_LineHalfWidth", lineHalfWidth);
        particleMaterial = new Material(shader) { name = "Placement motes" };
        particleMaterial.SetFloat("_SoftParticle", 1);
        mesh = new Mesh { name = "Terrain placement ring" };
        // The mesh is marked dynamic because DrawOnTerrain rewrites all of its arrays on each
        // redraw.
        mesh.MarkDynamic();
        root.AddComponent<MeshFilter>().sharedMesh = mesh;
        MeshRenderer renderer = root.AddComponent<MeshRenderer>();
        renderer.sharedMaterial = material;
        renderer.shadowCastingMode = ShadowCastingMode.Off;
        renderer.receiveShadows = false;

        GameObject effects = new GameObject("Placement particles");
        effects.layer = 2;
        effects.transform.SetParent(root.transform, false);
        particles = effects.AddComponent<ParticleSystem>();
        // The system is stopped at once and playOnAwake is off, so nothing shows until Show finds
        // a valid spot.
        particles.Stop(withChildren: true, ParticleSystemStopBehavior.StopEmittingAndClear);
        ParticleSystem.MainModule main = particles.main;
        main.playOnAwake = false;
        main.loop = true;
        main.startLifetime = 1.5f;
        main.startSpeed = 0;
        main.startSize = new ParticleSystem.MinMaxCurve(0.08f * pulseScale, 0.16f * pulseScale);
        // Caps the live motes at 96.
        main.maxParticles = Segments;
        main.simulationSpace = ParticleSystemSimulationSpace.Local;
        ParticleSystem.EmissionModule emission = particles.emission;
        // With a rate of zero, the only motes are the ones emitted by hand in Show.
        emission.rateOverTime = 0;
        ParticleSystem.ShapeModule shape = particles.shape;
        shape.shapeType = ParticleSystemShapeType.Circle;
        shape.radius = radius;
        shape.radiusThickness = 0.03f;
        shape.rotation = new Vector3(-90, 0, 0);
        // The circle shape is configured but disabled, so motes appear only at the positions given
        // to Emit.
        shape.enabled = false;
        ParticleSystem.VelocityOverLifetimeModule velocity = particles.velocityOverLifetime;
        velocity.enabled = true;
        velocity.space = ParticleSystemSimulationSpace.Local;
        // Motes rise at 0.8 m/s times pulseScale.
        velocity.y = 0.8f * pulseScale;
        ParticleSystem.ColorOverLifetimeModule fade = particles.colorOverLifetime;
        fade.enabled = true;
        Gradient gradient = new Gradient();
        // Alpha fades in to 0.8 by 15% of the lifetime, then out to 0.
        gradient.SetKeys(
            new[] { new GradientColorKey(Color.white, 0), new GradientColorKey(Color.white, 1) },
            new[] { new GradientAlphaKey(0, 0), new GradientAlphaKey(0.8f, 0.15f), new GradientAlphaKey(0, 1) });
        fade.color = gradient;
        ParticleSystemRenderer effectRenderer = particles.GetComponent<ParticleSystemRenderer>();
        effectRenderer.sharedMaterial = particleMaterial;
        effectRenderer.shadowCastingMode = ShadowCastingMode.Off;
        effectRenderer.receiveShadows = false;
    }

    /// <summary>
    /// The first cached terrain whose x/z rectangle contains the point wins. SampleHeight is
    /// relative to the terrain, so its y position is added. Off all terrains, the method returns
    /// false and leaves the input y, so callers still get a usable vertex.
    /// </summary>
    bool TerrainHeight(Vector3 point, out float height)
    {
        foreach (Terrain terrain in terrains)
        {
            if (terrain == null || !terrain.isActiveAndEnabled || terrain.terrainData == null) continue;
            Vector3 local = point - terrain.transform.position;
            Vector3 size = terrain.terrainData.size;
            if (local.x < 0 || local.z < 0 || local.x > size.x || local.z > size.z) continue;
            height = terrain.SampleHeight(point) + terrain.transform.position.y;
            return true;
        }
        height = point.y;
        return false;
    }

    /// <summary>
    /// Rebuilds every vertex, uv and index at the given center.
    /// </summary>
    void DrawOnTerrain(Vector3 position)
    {
        drawnPosition = position;
        drawnRotation = Rotation;
        // If no terrain lies under the center, centerHeight stays at the input y.
        bool supportedCenter = TerrainHeight(position, out float centerHeight);
        // Keep the low terrain arc slightly above its triangle instead of submerging half the ring.
        root.transform.position = new Vector3(position.x, centerHeight + 0.035f, position.z);
        // The loop runs up to and including Segments, so the strip closes back on its start.
        for (int segment = 0; segment <= Segments; segment++)
        {
            float fraction = segment / (float)Segments;
            Vector3 local = BoundaryPoint(fraction, out Vector3 normal);
            supported[segment] = true;
            for (int side = 0; side < 2; side++)
            {
                // Side 0 sits half a line width inward along the normal, and side 1 sits the same
                // distance outward.
                Vector3 world = root.transform.position + Rotation * (local + normal * (side == 0 ? -lineHalfWidth : lineHalfWidth));
                supported[segment] &= TerrainHeight(world, out float height);
                world.y = height + 0.035f;
                vertices[segment * 2 + side] = world - root.transform.position;
                // u is the distance along the boundary in metres. The v values −1 and −3 tag the
                // outline's two edges, while pulse vertices use v = 1.
                uv[segment * 2 + side] = new Vector2(fraction * perimeter, side == 0 ? -1 : -3);
            }
        }
        for (int i = 0; i < Segments; i++)
        {
            int a = i * 2, b = (i + 1) * 2;
            int t = i * 6;
            // If either end lacks terrain, all six indices collapse onto a or a + 1, giving
            // zero-area triangles that draw nothing.
            bool full = supported[i] && supported[i + 1];
            triangles[t] = a;
            triangles[t + 1] = full ? b : a;
            triangles[t + 2] = full ? a + 1 : a;
            triangles[t + 3] = a + 1;
            triangles[t + 4] = full ? b : a + 1;
            triangles[t + 5] = full ? b + 1 : a + 1;
        }
        // Each ring scales the boundary toward the center, so the disc follows the rounded
        // rectangle as well as the circle.
        for (int ring = 0; ring <= PulseRings; ring++)
        {
            float radiusFraction = ring / (float)PulseRings;
            for (int segment = 0; segment < PulseSegments; segment++)
            {
                int index = ring * PulseSegments + segment;
                Vector3 boundary = BoundaryPoint(segment / (float)PulseSegments, out _);
                Vector3 world = root.transform.position + Rotation * boundary * radiusFraction;
                pulseSupported[index] = TerrainHeight(world, out float height);
                world.y = height + 0.035f;
                vertices[RingVertices + index] = world - root.transform.position;
                // u carries the radial fraction from 0 at the center to 1 at the edge.
                uv[RingVertices + index] = new Vector2(radiusFraction, 1);
            }
        }
        for (int ring = 0; ring < PulseRings; ring++)
        {
            for (int segment = 0; segment < PulseSegments; segment++)
            {
                int inner = ring * PulseSegments + segment;
                // The modulo wraps the last segment back to 0, closing each ring without a
                // duplicate vertex.
                int innerNext = ring * PulseSegments + (segment + 1) % PulseSegments;
                int outer = inner + PulseSegments;
                int outerNext = innerNext + PulseSegments;
                // 576 is Segments * 6, where the pulse indices begin after the outline's indices.
                int t = 576 + (ring * PulseSegments + segment) * 6;
                // Broken terrain removes only its own quad, leaving the rest of the ring and pulse visible.
                bool full = pulseSupported[inner] && pulseSupported[innerNext] && pulseSupported[outer] && pulseSupported[outerNext];
                triangles[t] = RingVertices + inner;
                triangles[t + 1] = RingVertices + (full ? innerNext : inner);
                triangles[t + 2] = RingVertices + (full ? outer : inner);
                triangles[t + 3] = RingVertices + outer;
                triangles[t + 4] = RingVertices + (full ? innerNext : outer);
                triangles[t + 5] = RingVertices + (full ? outerNext : outer);
            }
        }
        // The array sizes never change, so every index stays in range whichever array is assigned
        // first.
        mesh.vertices = vertices;
        mesh.uv = uv;
        mesh.triangles = triangles;
        mesh.RecalculateBounds();
        ParticleSystem.EmissionModule emission = particles.emission;
        // Emission is enabled only when terrain lies under the center.
        emission.enabled = supportedCenter;
    }

    /// <summary>
    /// Returns a point relative to the footprint center, unrotated, together with its outward
    /// normal. Fraction 0 is at +x, and the point moves toward +z.
    /// </summary>
    Vector3 BoundaryPoint(float fraction, out Vector3 normal)
    {
        if (!IsRoundedRectangle)
        {
            float angle = fraction * Mathf.PI * 2;
            normal = new Vector3(Mathf.Cos(angle), 0, Mathf.Sin(angle));
            return normal * radius;
        }
        // Repeat maps fraction 1 back to 0, so the outline's closing sample lands exactly on its
        // start. The walk then passes through corner arcs and sides in turn. For example, with hx
        // 2, hy 1.5, corner 0.27 and fraction 0.25, the distance 3.925 minus the arc 0.424 leaves
        // 3.501, which falls on the top side at x = −1.501.
        float distance = Mathf.Repeat(fraction, 1) * perimeter;
        float arc = cornerRadius * Mathf.PI * 0.5f;
        for (int corner = 0; corner < 4; corner++)
        {
            if (distance <= arc)
            {
                float angle = corner * Mathf.PI * 0.5f + distance / cornerRadius;
                normal = new Vector3(Mathf.Cos(angle), 0, Mathf.Sin(angle));
                float sign = corner == 0 || corner == 3 ? 1 : -1;
                // Corner k is centered at (±hx, ±hy) and sweeps the angle from k·90° to (k +
                // 1)·90°.
                return new Vector3(sign * halfExtents.x, 0, corner < 2 ? halfExtents.y : -halfExtents.y) + normal * cornerRadius;
            }
            distance -= arc;
            float side = 2 * (corner % 2 == 0 ? halfExtents.x : halfExtents.y);
            if (distance <= side)
            {
                switch (corner)
                {
                    case 0: normal = Vector3.forward; return new Vector3(halfExtents.x - distance, 0, halfExtents.y + cornerRadius);
                    case 1: normal = Vector3.left; return new Vector3(-halfExtents.x - cornerRadius, 0, halfExtents.y - distance);
                    case 2: normal = Vector3.back; return new Vector3(-halfExtents.x + distance, 0, -halfExtents.y - cornerRadius);
                    default: normal = Vector3.right; return new Vector3(halfExtents.x + cornerRadius, 0, -halfExtents.y + distance);
                }
            }
            distance -= side;
        }
        // Reached only if rounding carries the distance past the last side; it returns that side's
        // end point.
        normal = Vector3.right;
        return new Vector3(halfExtents.x + cornerRadius, 0, halfExtents.y);
    }
}
