using UnityEngine;
using UnityEngine.UI;

/// <summary>Fixed pool of gold shake sparkles, drawn by the photo canvas.</summary>
[RequireComponent(typeof(CanvasRenderer))]
public sealed class PhotoShakeSparklesGraphic : MaskableGraphic
{
    private const float Lifetime = 0.8f;

    /// <summary>
    /// Fixed ring buffer: new stars overwrite the oldest slot, so at most 32 are ever alive.
    /// </summary>
    private readonly Sparkle[] stars = new Sparkle[32];
    private int next;
    private int sequence;

    public bool useScaledTime;
    public int ActiveCount { get; private set; }

    /// <summary>
    /// Five new stars per 40 ms shake keeps at most 32 fixed slots busy for the desired 800 ms.
    /// </summary>
    public void Burst()
    {
        gameObject.SetActive(true);
        // Five new stars per 40 ms shake keeps at most 32 fixed slots busy for the desired 800 ms.
        for (int n = 0; n < 5; n++)
        {
            // A 137.5° step per star spreads successive bursts around the photo without
            // clustering.
            float golden = sequence++ * 137.5f * Mathf.Deg2Rad;
            Vector2 ring = new Vector2(Mathf.Cos(golden), Mathf.Sin(golden));
            // Start on the sprite's square safe-area boundary.
            Vector2 origin = ring * ((0.28f + n * 0.025f) / Mathf.Max(Mathf.Abs(ring.x), Mathf.Abs(ring.y)));
            // Only count a slot that was free, so overwriting a living star keeps ActiveCount
            // unchanged.
            if (!stars[next].alive)
            {
                ActiveCount++;
            }
            stars[next] = new Sparkle
            {
                alive = true,
                origin = origin,
                velocity = ring * 0.18f + Vector2.up * 0.1f,
                angle = golden,
                size = 0.023f + n * 0.003f
            };
            next = (next + 1) % stars.Length;
        }
        SetVerticesDirty();
    }

    /// <summary>One deterministic mute star family from center to frame; later stars follow the pool TTL.</summary>
    public void BurstReveal()
    {
        // Clear first so old shake stars do not mix with the reveal pattern; it hides the object,
        // which is reactivated just after.
        Clear();
        gameObject.SetActive(true);
        const int count = 24;
        for (int i = 0; i < count; i++)
        {
            float angle = i * 137.5f * Mathf.Deg2Rad;
            Vector2 ring = new Vector2(Mathf.Cos(angle), Mathf.Sin(angle));
            stars[i] = new Sparkle
            {
                alive = true,
                origin = ring * 0.06f,
                velocity = ring * (0.38f + i % 4 * 0.09f),
                angle = angle,
                size = 0.025f + i % 3 * 0.006f
            };
        }
        ActiveCount = count;
        // Deterministic star choreography, not asynchronous randomness.
        next = count;
        SetVerticesDirty();
    }

    private void Update()
    {
        // The main menu never pauses, so its burst reaches the fixed pool's TTL and clears itself.
        // A paused Photo Journal keeps the remaining menu stars frozen.
        if (!CardenPauseMenu.IsPaused)
        {
            // useScaledTime lets a host follow game time; by default sparkles animate on unscaled
            // time.
            Advance(useScaledTime ? Time.deltaTime : Time.unscaledDeltaTime);
        }
    }

    /// <summary>Testable, canvas-independent timeline step.</summary>
    public void Advance(float seconds)
    {
        for (int i = 0; i < stars.Length; i++)
        {
            if (!stars[i].alive)
            {
                continue;
            }
            // Negative steps are ignored, so age never runs backwards.
            stars[i].age += Mathf.Max(0f, seconds);
            if (stars[i].age >= Lifetime)
            {
                stars[i].alive = false;
                ActiveCount--;
            }
        }
        // Refreshes the mesh every step so positions and fades follow age.
        SetVerticesDirty();
        // Clearing after the final TTL makes repeated shake bursts free their canvas again.
        if (ActiveCount == 0)
        {
            gameObject.SetActive(false);
        }
    }

    /// <summary>Frees a canvas we no longer need before its last star has faded.</summary>
    public void Clear()
    {
        System.Array.Clear(stars, 0, stars.Length);
        ActiveCount = 0;
        SetVerticesDirty();
        // Do not redraw one stale frame merely to hide the same Image.
        gameObject.SetActive(false);
    }

    protected override void OnPopulateMesh(VertexHelper mesh)
    {
        mesh.Clear();
        Rect rect = rectTransform.rect;
        foreach (Sparkle star in stars)
        {
            if (!star.alive)
            {
                continue;
            }
            // progress runs 0 to below 1 over 0.8 s; a star shrinks to 40% size and fades fully by
            // its end.
            float progress = star.age / Lifetime;
            Vector2 position = rect.center + Vector2.Scale(star.origin + star.velocity * star.age, rect.size);
            float radius = Mathf.Min(rect.width, rect.height) * star.size * (1f - progress * 0.6f);
            Color tint = new Color(1f, 0.89f, 0.42f, 1f - progress);
            Color outline = new Color(0.78f, 0.46f, 0.1f, (1f - progress) * 0.75f);
            // A slightly larger dark star keeps the gold readable on white and busy photos.
            AddStar(mesh, position, radius * 1.18f, star.angle + progress * 1.5f, outline);
            AddStar(mesh, position, radius, star.angle + progress * 1.5f, tint);
        }
    }

    /// <summary>
    /// Eight-point star: alternate points at full and quarter radius, fanned from the centre
    /// vertex.
    /// </summary>
    private static void AddStar(VertexHelper mesh, Vector2 center, float size, float angle, Color tint)
    {
        int first = mesh.currentVertCount;
        mesh.AddVert(center, tint, Vector2.zero);
        for (int i = 0; i < 8; i++)
        {
            float point = angle + i * Mathf.PI / 4f;
            float distance = size * (i % 2 == 0 ? 1f : 0.25f);
            mesh.AddVert(center + new Vector2(Mathf.Cos(point), Mathf.Sin(point)) * distance, tint, Vector2.zero);
        }
        for (int i = 0; i < 8; i++)
        {
            mesh.AddTriangle(first, first + 1 + i, first + 1 + (i + 1) % 8);
        }
    }

    private struct Sparkle
    {
        public Vector2 origin;
        public Vector2 velocity;
        public float age;
        public float angle;
        public float size;
        public bool alive;
    }
}
