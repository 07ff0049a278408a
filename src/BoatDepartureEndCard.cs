using UnityEngine;

/// <summary>
/// The card that floats on the water at the end of the boat departure shot. It lies flat on the
/// water where the camera's final pose looks, fills most of that view, and fades in once the
/// camera has panned down to the water.
/// </summary>
public sealed class BoatDepartureEndCard
{
    /// <summary>Share of the final view's width the card covers.</summary>
    const float ViewShare = .6f, FadeSeconds = 1.5f;
    readonly GameObject root;
    readonly SpriteRenderer renderer;

    public BoatDepartureEndCard(BoatDepartureEndCardAssets assets, Camera camera, Vector3 position, Quaternion rotation, float waterHeight)
    {
        Vector3 view = rotation * Vector3.forward;
        // Where the final view meets the water; a view that never reaches it puts the card 20 units ahead.
        var water = new Plane(Vector3.up, new Vector3(0f, waterHeight, 0f));
        var ray = new Ray(position, view);
        float distance = water.Raycast(ray, out float enter) ? enter : 20f;
        Vector3 heading = Vector3.ProjectOnPlane(view, Vector3.up);
        if (heading.sqrMagnitude < 1e-4f) heading = rotation * Vector3.up;
        root = new GameObject("Boat departure end card");
        // Flat on the water, its top pointing away from the camera so it reads upright in the shot.
        root.transform.SetPositionAndRotation(ray.GetPoint(distance) + Vector3.up * .05f,
            Quaternion.LookRotation(Vector3.down, heading.normalized));
        renderer = root.AddComponent<SpriteRenderer>();
        renderer.sprite = assets.card;
        renderer.color = new Color(1f, 1f, 1f, 0f);
        float width = 2f * distance * Mathf.Tan(camera.fieldOfView * .5f * Mathf.Deg2Rad) * camera.aspect * ViewShare;
        float spriteWidth = assets.card != null ? assets.card.bounds.size.x : 1f;
        root.transform.localScale = Vector3.one * width / Mathf.Max(.01f, spriteWidth);
    }

    /// <summary>Fades the card in once the pan down to the water has ended.</summary>
    public void Tick(float seconds)
    {
        float start = BoatDeparturePreview.WaterPanStart + BoatDeparturePreview.WaterPanSeconds;
        renderer.color = new Color(1f, 1f, 1f, Mathf.Clamp01((seconds - start) / FadeSeconds));
    }

    public void Dispose()
    {
        if (root != null) Object.Destroy(root);
    }
}
