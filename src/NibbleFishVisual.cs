using UnityEngine;

/// <summary>
/// Shadow of the fish under a cast bobber: it circles in from a distance while the fish nibbles,
/// and on Retreat swims off and is removed.
/// </summary>
public sealed class NibbleFishVisual : MonoBehaviour
{
    const float Depth = 0.35f, StartRadius = 1.6f, NibbleRadius = 0.3f, ApproachTime = 1.5f, RetreatTime = 1f;
    float angle, started, retreatStarted = -1f;

    /// <summary>One shadow per bobber: a new nibble restarts the one already there.</summary>
    public static NibbleFishVisual Begin(BobberController bobber, Material material)
    {
        if (bobber == null) return null;
        var visual = bobber.GetComponentInChildren<NibbleFishVisual>();
        if (visual == null)
        {
            var shadow = GameObject.CreatePrimitive(PrimitiveType.Quad);
            shadow.name = "Nibble Fish";
            Destroy(shadow.GetComponent<Collider>());
            shadow.transform.SetParent(bobber.transform, false);
            shadow.transform.localScale = new Vector3(0.5f, 0.2f, 1f);
            visual = shadow.AddComponent<NibbleFishVisual>();
        }
        if (material != null) visual.GetComponent<Renderer>().sharedMaterial = material;
        visual.angle = Random.Range(0f, 360f);
        visual.started = Time.time;
        visual.retreatStarted = -1f;
        visual.Place(StartRadius);
        return visual;
    }

    public void Retreat()
    {
        if (retreatStarted < 0f) retreatStarted = Time.time;
    }

    void Update()
    {
        if (retreatStarted >= 0f)
        {
            float t = (Time.time - retreatStarted) / RetreatTime;
            if (t >= 1f) { Destroy(gameObject); return; }
            Place(Mathf.Lerp(NibbleRadius, StartRadius * 2f, t));
            return;
        }
        // It spirals in, then keeps circling close under the float, nosing at the bait.
        angle += 90f * Time.deltaTime;
        Place(Mathf.Lerp(StartRadius, NibbleRadius, Mathf.SmoothStep(0f, 1f, (Time.time - started) / ApproachTime)));
    }

    void Place(float radius)
    {
        var direction = Quaternion.Euler(0f, angle, 0f) * Vector3.forward;
        // Parent rotation is ignored: the shadow lies flat in the water whatever the float's tilt.
        transform.position = transform.parent.position + direction * radius + Vector3.down * Depth;
        transform.rotation = Quaternion.LookRotation(Vector3.Cross(Vector3.up, direction), Vector3.up) * Quaternion.Euler(90f, 0f, 0f);
    }
}
