/*
 * Seats ground sprites on the nearest active terrain below them. Each matching sprite is turned so
 * its forward axis follows the terrain normal and is placed slightly above the hit point. It is
 * then raised again until none of a 3×3 grid of samples across its bounds lies below the surface.
 * AlignHole and AlignPlantedHole share AlignGroundSprite and differ only in sprite name and in
 * whether the root or the sprite moves. Align handles interactive grass and mushrooms and also
 * lifts their "Image" sprites.
 */
using UnityEngine;

/// <summary>
/// Aligns the ground sprites of foliage and holes to the terrain surface below
/// them and lifts them so no corner sinks into the ground.
/// </summary>
public static class FoliageGroundPlacement
{
    public static void AlignHole(GameObject hole) => AlignGroundSprite(hole, "EmptyHole", moveRoot:false);

    /// <summary>Aligns a planted hole by moving its root object onto the terrain.</summary>
    public static void AlignPlantedHole(GameObject hole) => AlignGroundSprite(hole, "seedPointDirt", moveRoot: true);

    private static void AlignGroundSprite(GameObject hole, string spriteName, bool moveRoot)
    {
        // Inactive children are included. Every renderer with the matching sprite is aligned, and
        // with moveRoot each one shifts the same root.
        foreach (SpriteRenderer renderer in hole.GetComponentsInChildren<SpriteRenderer>(true))
        {
            if (renderer.sprite == null || renderer.sprite.name != spriteName) continue;

            // The ray starts 3 units above the root and reaches 6 units, so terrain up to 3 units
            // below the object is found. The closest hit over all active terrains wins.
            Ray ray = new Ray(hole.transform.position + Vector3.up * 3f, Vector3.down);
            RaycastHit hit = default;
            float nearest = float.MaxValue;
            foreach (Terrain terrain in Terrain.activeTerrains)
            {
                TerrainCollider collider = terrain.GetComponent<TerrainCollider>();
                if (collider != null && collider.Raycast(ray, out RaycastHit candidate, 6f) && candidate.distance < nearest)
                {
                    hit = candidate;
                    nearest = candidate.distance;
                }
            }
            // hit stays default with a null collider when no terrain was hit, leaving the sprite
            // untouched.
            if (hit.collider == null) continue;

            Transform visual = renderer.transform;
            // Rotating the sprite's forward axis onto the normal lays it flat on the slope.
            visual.rotation = Quaternion.FromToRotation(visual.forward, hit.normal) * visual.rotation;
            Vector3 correction = hit.point + Vector3.up * 0.015f - visual.position;
            if (moveRoot) hole.transform.position += correction; else visual.position += correction;

            // Sample sprite corners too; center-only alignment can leave the base behind.
            Bounds bounds = renderer.sprite.bounds;
            // highest starts at 0, so this pass can only raise the sprite. A sample whose terrain
            // lies 0.05 above it lifts the sprite by 0.065 if no other sample is lower.
            float highest = 0f;
            for (int u = 0; u < 3; u++)
            for (int v = 0; v < 3; v++)
            {
                Vector3 corner = visual.TransformPoint(new Vector3(
                    Mathf.Lerp(bounds.min.x, bounds.max.x, u * 0.5f),
                    Mathf.Lerp(bounds.min.y, bounds.max.y, v * 0.5f), 0f));
                if (hit.collider.Raycast(new Ray(corner + Vector3.up * 2f, Vector3.down), out RaycastHit sample, 4f))
                    highest = Mathf.Max(highest, sample.point.y + 0.015f - corner.y);
            }
            if (moveRoot) hole.transform.position += Vector3.up * highest;
            else visual.position += Vector3.up * highest;
        }
    }

    public static int Align(GameObject foliage)
    {
        // Tags other than the two interactive ones leave the object untouched.
        if (foliage.tag != "Grass-Interactive" && foliage.tag != "Mushroom-Interactive")
            return 0;

        int changed = 0;
        SpriteRenderer[] renderers = foliage.GetComponentsInChildren<SpriteRenderer>(true);

        // Dig spots hide their dirt sprite and are not aligned.
        if (foliage.GetComponent<ResourceGroundDirt>() != null)
        {
            foreach (SpriteRenderer renderer in renderers)
                if (renderer.sprite != null && renderer.sprite.name == "seedPointDirt")
                    renderer.enabled = false;
            // changed is still 0 here, so dig spots report no aligned sprites.
            return changed;
        }

        foreach (SpriteRenderer renderer in renderers)
        {
            if (renderer.sprite == null || renderer.sprite.name != "seedPointDirt") continue;

            Ray ray = new Ray(renderer.transform.position + Vector3.up * 3f, Vector3.down);
            RaycastHit hit = default;
            bool found = false;
            float nearest = float.MaxValue;
            foreach (Terrain terrain in Terrain.activeTerrains)
            {
                TerrainCollider collider = terrain.GetComponent<TerrainCollider>();
                if (collider != null && collider.Raycast(ray, out RaycastHit candidate, 6f) && candidate.distance < nearest)
                {
                    hit = candidate; nearest = candidate.distance; found = true;
                }
            }
            if (!found) continue;

            Transform visual = renderer.transform;
            visual.rotation = Quaternion.FromToRotation(visual.forward, hit.normal) * visual.rotation;
            // Unlike AlignGroundSprite, the ray starts from the sprite rather than the root, and
            // the sprite is placed absolutely at the hit point.
            visual.position = hit.point + Vector3.up * 0.015f;
            Bounds bounds = renderer.sprite.bounds;
            float highest = 0f;
            for (int u = 0; u < 3; u++)
            for (int v = 0; v < 3; v++)
            {
                Vector3 corner = visual.TransformPoint(new Vector3(
                    Mathf.Lerp(bounds.min.x, bounds.max.x, u * 0.5f),
                    Mathf.Lerp(bounds.min.y, bounds.max.y, v * 0.5f), 0f));
                if (hit.collider.Raycast(new Ray(corner + Vector3.up * 2f, Vector3.down), out RaycastHit sample, 4f))
                    highest = Mathf.Max(highest, sample.point.y + 0.015f - corner.y);
            }
            visual.position += Vector3.up * highest;
            // Re-enables the sprite even if it had been hidden.
            renderer.enabled = true;

            // Lift sibling "Image" sprites whose bottom sits below the ground sprite.
            foreach (SpriteRenderer side in renderers)
            {
                // Matches on the GameObject name, not the sprite name, ignoring case.
                if (side == renderer || side.sprite == null || !side.name.EndsWith("Image", System.StringComparison.OrdinalIgnoreCase)) continue;
                float groundY = visual.position.y;
                if (side.bounds.min.y < groundY)
                    side.transform.position += Vector3.up * (groundY - side.bounds.min.y);
            }
            changed++;
        }
        // Number of ground sprites aligned on this object.
        return changed;
    }
}
