/*
 * Spawns two or three sprite bugs at Start and flies each along a quadratic Bezier curve from one
 * offscreen side of the popup to the other, with one circular loop partway along. Update advances
 * each bug's age by unscaled time, so the animation also runs while time scale is zero. Position
 * turns an age into a point, and a path past its end is replaced by a fresh random one that also
 * clears the bug's trail. Each bug owns a trail graphic that stores dashes in a fixed ring buffer
 * and rebuilds one mesh every frame, fading each dash over its lifetime.
 */
using UnityEngine;
using UnityEngine.UI;

/// <summary>Two or three bugs fly across the loading popup, each leaving a fading dashed trail.</summary>
public sealed class CardenLoadingBugs : MonoBehaviour
{
    /// <summary>
    /// Each bug draws one of these sprites at random; when the array is null or empty Start returns
    /// early, visitors stays null, and Update does nothing.
    /// </summary>
    public Sprite[] bugSprites;

    /// <summary>
    /// Per-bug state in the area's anchored coordinates. age is seconds into the current path and
    /// is negative while a bug waits for a staggered start. loopAt is the fraction of travelTime at
    /// which the loop begins, and turn is ±1 to choose which side the loop bulges toward.
    /// </summary>
    sealed class Visitor
    {
        public RectTransform rect;
        public Vector2 start, end, bend, lastTrailPosition;
        public float age, travelTime, loopAt, radius, turn;
        public CardenLoadingBugTrail trail;
    }

    Visitor[] visitors;
    RectTransform area;
    /// <summary>
    /// Seconds spent going round the loop; the curve is paused during that time, so a whole path
    /// lasts travelTime + LoopTime.
    /// </summary>
    const float LoopTime = .65f;

    void Start()
    {
        if (bugSprites == null || bugSprites.Length == 0) return;
        area = (RectTransform)transform;
        // The path extents and the trail size are read from area.rect, so the layout is brought up
        // to date first.
        Canvas.ForceUpdateCanvases();
        visitors = new Visitor[Random.Range(2, 4)];
        for (int i = 0; i < visitors.Length; i++)
        {
            var go = new GameObject("Loading Bug", typeof(RectTransform), typeof(Image));
            go.transform.SetParent(transform, false);
            go.layer = gameObject.layer;
            var image = go.GetComponent<Image>();
            image.sprite = bugSprites[Random.Range(0, bugSprites.Length)];
            image.preserveAspect = true;
            image.raycastTarget = false;
            var bug = new Visitor { rect = (RectTransform)go.transform };
            var trailObject = new GameObject("Loading Bug Dashed Trail", typeof(RectTransform), typeof(CardenLoadingBugTrail));
            trailObject.transform.SetParent(transform, false);
            trailObject.layer = gameObject.layer;
            // UI children render in sibling order, so moving each trail to the front of the list
            // draws it behind every bug.
            trailObject.transform.SetAsFirstSibling();
            bug.trail = trailObject.GetComponent<CardenLoadingBugTrail>();
            bug.trail.raycastTarget = false;
            ((RectTransform)trailObject.transform).sizeDelta = area.rect.size;
            bug.rect.sizeDelta = Vector2.one * Random.Range(48f, 66f);
            visitors[i] = bug;
            ResetPath(bug);
            // ResetPath has just set age to 0, and this overwrites it to stagger the bugs: bug 2
            // starts 0.4 s late. While age is negative, Flight clamps progress to 0 and holds the
            // bug at its offscreen start, and Update adds no dashes.
            bug.age = -i * .2f;
            bug.rect.anchoredPosition = bug.start;
        }
    }

    /// <summary>
    /// Picks a random route. With side = 1 the bug starts on the left at -offscreenX and ends on
    /// the right; in a 600-wide area offscreenX = 380. Both ends sit within ±34% of the height. The
    /// bend control point lies within ±20% of the width and ±40% of the height.
    /// </summary>
    void ResetPath(Visitor bug)
    {
        float side = Random.value < .5f ? -1f : 1f;
        float offscreenX = area.rect.width * .5f + 80f, height = area.rect.height;
        bug.start = new Vector2(-side * offscreenX, Random.Range(-.34f, .34f) * height);
        bug.end = new Vector2(side * offscreenX, Random.Range(-.34f, .34f) * height);
        bug.bend = new Vector2(Random.Range(-.2f, .2f) * area.rect.width, Random.Range(-.4f, .4f) * height);
        bug.travelTime = Random.Range(2.6f, 3.8f);
        bug.loopAt = Random.Range(.18f, .32f);
        bug.radius = Random.Range(32f, 54f);
        bug.turn = Random.value < .5f ? -1f : 1f;
        bug.age = 0;
        bug.lastTrailPosition = bug.start;
        bug.trail.ClearTrail();
    }

    /// <summary>
    /// Quadratic Bezier (1-t)²·start + 2(1-t)t·bend + t²·end. The curve is pulled toward bend
    /// without passing through it; t = 0.5 gives 0.25·start + 0.5·bend + 0.25·end. Clamping holds
    /// the bug at start or end outside 0..1.
    /// </summary>
    static Vector2 Flight(Visitor bug, float progress)
    {
        float t = Mathf.Clamp01(progress), inverse = 1f - t;
        return inverse * inverse * bug.start + 2f * inverse * t * bug.bend + t * t * bug.end;
    }

    /// <summary>
    /// Works in three phases. Before travelTime·loopAt it follows the curve. After the loop it
    /// shifts time back by LoopTime so the curve resumes where it stopped. In between it traces a
    /// circle that touches the curve at center: angle 0 and 2π both give center, and π gives center
    /// + 2·radius·side. Example: travelTime 3 and loopAt 0.25 put the loop at 0.75–1.4 s.
    /// </summary>
    static Vector2 Position(Visitor bug, float time)
    {
        float loop = bug.travelTime * bug.loopAt;
        if (time < loop) return Flight(bug, time / bug.travelTime);
        if (time > loop + LoopTime) return Flight(bug, (time - LoopTime) / bug.travelTime);
        // The tangent is estimated from two nearby curve points, so the loop starts and ends
        // heading the same way as the path.
        Vector2 forward = (Flight(bug, bug.loopAt + .001f) - Flight(bug, bug.loopAt)).normalized;
        Vector2 side = new Vector2(-forward.y, forward.x) * bug.turn, center = Flight(bug, bug.loopAt);
        float angle = (time - loop) / LoopTime * Mathf.PI * 2f;
        return center + bug.radius * (forward * Mathf.Sin(angle) + side * (1f - Mathf.Cos(angle)));
    }

    void Update()
    {
        if (visitors == null) return;
        foreach (var bug in visitors)
        {
            bug.age += Time.unscaledDeltaTime;
            // Flight clamps at the end point, so the bug rests offscreen for about 0.35 s before a
            // new route starts.
            if (bug.age > bug.travelTime + LoopTime + .35f) ResetPath(bug);
            Vector2 position = Position(bug, bug.age);
            // This is the previous frame's age, floored at 0 so sampling never reaches back before
            // a freshly reset path.
            float start = Mathf.Max(0, bug.age - Time.unscaledDeltaTime);
            // Long frames are sampled in small steps, capped at the trail's capacity.
            int seconds = Mathf.Clamp(Mathf.CeilToInt(Time.unscaledDeltaTime / .012f), 1, 96);
            // About one sample per 12 ms: a 50 ms frame gives ceil(4.17) = 5 samples.
            for (int second = 1; second <= seconds && bug.age > 0f; second++)
            {
                Vector2 sample = Position(bug, Mathf.Lerp(start, bug.age, second / (float)seconds));
                // The distance is measured from the last placed dash, not from the last sample.
                Vector2 difference = sample - bug.lastTrailPosition;
                if (difference.sqrMagnitude < 14f * 14f) continue; // Dashes are spaced by distance travelled.
                bug.trail.AddDash(sample, difference.normalized);
                bug.lastTrailPosition = sample;
            }
            // Heading comes from a point 5 ms ahead. Subtracting 90° turns the sprite's local up
            // axis toward the direction of travel.
            Vector2 ahead = Position(bug, bug.age + .005f) - position;
            bug.rect.anchoredPosition = position;
            // When the bug is clamped and not moving the offset is near zero, so the previous
            // rotation is kept.
            if (ahead.sqrMagnitude > .0001f)
                bug.rect.localRotation = Quaternion.Euler(0, 0, Mathf.Atan2(ahead.y, ahead.x) * Mathf.Rad2Deg - 90f);
        }
    }
}

/// <summary>Fading white UI dashes, all drawn as a single mesh.</summary>
public sealed class CardenLoadingBugTrail : MaskableGraphic
{
    const int Capacity = 96;
    const float Lifetime = 1.35f;
    readonly Vector2[] positions = new Vector2[Capacity], directions = new Vector2[Capacity];
    readonly float[] born = new float[Capacity];
    /// <summary>
    /// next is the slot to write and wraps around the buffer. count saturates at Capacity, so once
    /// the buffer is full each new dash overwrites the oldest.
    /// </summary>
    int next, count;

    /// <summary>
    /// Only the indices are reset; stale entries are ignored because drawing reads just the first
    /// count slots.
    /// </summary>
    public void ClearTrail() { next = count = 0; SetVerticesDirty(); }

    public void AddDash(Vector2 position, Vector2 direction)
    {
        positions[next] = position; directions[next] = direction; born[next] = Time.unscaledTime;
        next = (next + 1) % Capacity; count = Mathf.Min(count + 1, Capacity); SetVerticesDirty();
    }

    /// <summary>
    /// count is lowered only by ClearTrail, so the mesh keeps being rebuilt until the next path
    /// reset, and fading continues even when no new dashes arrive.
    /// </summary>
    void Update() { if (count > 0) SetVerticesDirty(); }

    protected override void OnPopulateMesh(VertexHelper mesh)
    {
        mesh.Clear();
        for (int dash = 0; dash < count; dash++)
        {
            float age = Time.unscaledTime - born[dash];
            // Dashes that have expired stay in the buffer but are not drawn.
            if (age >= Lifetime) continue;
            // Alpha falls linearly from 190 to 0; at 0.675 s it is 95.
            Color32 color = new Color32(255, 255, 255, (byte)(190f * (1f - age / Lifetime)));
            // Each dash is a 7 × 2.6 rectangle aligned with its direction and built from two
            // triangles.
            Vector2 along = directions[dash] * 3.5f, across = new Vector2(-directions[dash].y, directions[dash].x) * 1.3f;
            int offset = mesh.currentVertCount;
            mesh.AddVert(positions[dash] - along - across, color, Vector2.zero);
            mesh.AddVert(positions[dash] - along + across, color, Vector2.zero);
            mesh.AddVert(positions[dash] + along + across, color, Vector2.zero);
            mesh.AddVert(positions[dash] + along - across, color, Vector2.zero);
            mesh.AddTriangle(offset, offset + 1, offset + 2);
            mesh.AddTriangle(offset, offset + 2, offset + 3);
        }
    }
}
