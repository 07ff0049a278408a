/*
 * Places the tutorial suitcase just in front of a built tent, keeps that pose in CardenSave as
 * JSON, and can restore it later. Record finds a spot with TryPositionOutside and turns it toward
 * the player if one exists. It saves the pose before moving the object. Poses use
 * BottomDownRotation, whose extra -90 degree pitch makes the suitcase's local forward axis point
 * straight up. Restore depends on this: any saved pose whose forward isn't nearly vertical is
 * rebuilt from its horizontal heading and saved again.
 */
using UnityEngine;

public static class TentSuitcasePosition
{
    const string SavedKey = "Tutorial.Suitcase.TentPosition";

    [System.Serializable] struct SavedPose { public Vector3 position; public Quaternion rotation; }

    /// <summary>Moves the suitcase to a clear spot outside a freshly built tent and saves that pose.</summary>
    public static void Record(GameObject camp)
    {
        GameObject suitcaseObject = lightingManager.Instance != null ? lightingManager.Instance.unPackSuitCase : null;
        // Nothing is moved or saved when the camp or suitcase is missing, or once ToolSystem's
        // suitcaseStep has reached 7.
        if (camp == null || suitcaseObject == null || ToolSystem.Instance != null && ToolSystem.Instance.suitcaseStep >= 7) return;
        if (!TryPositionOutside(camp, suitcaseObject.transform, out Vector3 position, out Quaternion rotation)) return;
        if (playerMovement.Instance != null)
            rotation = FacingPlayerRotation(position, playerMovement.Instance.transform.position, rotation);
        // Saving comes before the move, so the stored pose matches the one applied.
        SavePose(position, rotation);
        suitcaseObject.transform.SetPositionAndRotation(position, rotation);
    }

    public static void SavePose(Vector3 position, Quaternion rotation)
    {
        CardenSave.SetString(SavedKey, JsonUtility.ToJson(new SavedPose { position = position, rotation = rotation }));
        // Writes to storage at once, so each call persists.
        CardenSave.Save();
    }

    /// <summary>Moves the suitcase to its saved pose.</summary>
    public static bool Restore(Transform suitcase)
    {
        if (suitcase == null || !CardenSave.HasKey(SavedKey)) return false;
        // If the key exists, the stored string is parsed; the empty default is used only when
        // GetString returns it.
        SavedPose pose = JsonUtility.FromJson<SavedPose>(CardenSave.GetString(SavedKey, ""));
        // Migrate a pose saved without the bottom-down rotation.
        if (Vector3.Dot(pose.rotation * Vector3.forward, Vector3.up) < .999f)
        {
            // For an old pose, forward is roughly horizontal, so projecting it gives the heading
            // to keep.
            Vector3 heading = Vector3.ProjectOnPlane(pose.rotation * Vector3.forward, Vector3.up);
            pose.rotation = BottomDownRotation(heading);
            SavePose(pose.position, pose.rotation);
        }
        suitcase.SetPositionAndRotation(pose.position, pose.rotation);
        return true;
    }

    // Turns a horizontal heading into a pose pitched by -90 degrees so the
    // suitcase rests on its bottom face.
    static Quaternion BottomDownRotation(Vector3 heading)
    {
        // A near-zero heading falls back to world forward, because LookRotation needs a direction.
        if (heading.sqrMagnitude < .001f) heading = Vector3.forward;
        return Quaternion.LookRotation(heading, Vector3.up) * Quaternion.Euler(-90, 0, 0);
    }

    public static Quaternion FacingPlayerRotation(Vector3 position, Vector3 playerPosition, Quaternion fallback)
    {
        Vector3 toPlayer = Vector3.ProjectOnPlane(playerPosition - position, Vector3.up);
        // The player being almost straight above or below leaves no horizontal direction, so the
        // fallback rotation is kept.
        return toPlayer.sqrMagnitude >= .001f ? BottomDownRotation(toPlayer) : fallback;
    }

    /// <summary>Finds a clear ground pose just outside a tent footprint.</summary>
    public static bool TryPositionOutside(GameObject camp, Transform suitcase, out Vector3 position, out Quaternion rotation)
    {
        position = default; rotation = Quaternion.identity;
        if (camp == null) return false;
        Transform campRoot = camp.transform;
        Transform tent = campRoot.Find("AnimLayer/Tent");
        if (tent == null) tent = campRoot;

        // The inner camera's horizontal heading gives the tent's front direction.
        Transform innerCamera = null;
        foreach (Transform candidate in tent.GetComponentsInChildren<Transform>(true))
        {
            if (candidate.name != "InnerCam") continue;
            innerCamera = candidate;
            break;
        }
        // Takes the first InnerCam in the tent subtree, inactive ones included; without it the
        // root's forward is used.
        Vector3 heading = Vector3.ProjectOnPlane(innerCamera != null ? innerCamera.forward : campRoot.forward, Vector3.up).normalized;
        // A vertical source direction normalizes to a near-zero vector, so world forward is used
        // instead.
        if (heading.sqrMagnitude < .1f) heading = Vector3.forward;

        float frontEdge = 0;
        bool foundFootprint = false;
        foreach (MeshFilter meshFilter in tent.GetComponentsInChildren<MeshFilter>(true))
        {
            if (meshFilter.sharedMesh == null) continue;
            Matrix4x4 transform = Matrix4x4.identity;
            for (Transform ancestor = meshFilter.transform; ancestor != null && ancestor != campRoot; ancestor = ancestor.parent)
            {
                Vector3 ancestorScale = ancestor.name == "AnimLayer" || ancestor.name == "AnimationLayer" ? Vector3.one : ancestor.localScale;
                transform = Matrix4x4.TRS(ancestor.localPosition, ancestor.localRotation, ancestorScale) * transform;
            }
            transform = campRoot.localToWorldMatrix * transform;
            Bounds bounds = meshFilter.sharedMesh.bounds;
            for (int corner = 0; corner < 8; corner++)
            {
                Vector3 sign = new Vector3((corner & 1) == 0 ? -1 : 1, (corner & 2) == 0 ? -1 : 1, (corner & 4) == 0 ? -1 : 1);
                Vector3 point = transform.MultiplyPoint3x4(bounds.center + Vector3.Scale(bounds.extents, sign));
                // The front edge is the farthest any mesh corner reaches along the heading from
                // the root, and it never goes below 0.
                frontEdge = Mathf.Max(frontEdge, Vector3.Dot(point - campRoot.position, heading));
                foundFootprint = true;
            }
        }
        if (!foundFootprint) return false;

        Vector3 right = Vector3.Cross(Vector3.up, heading);
        // Tries 0.8 to the right, then 0.8 to the left, then straight ahead. The first side whose
        // ground qualifies wins.
        foreach (float side in new[] { .8f, -.8f, 0 })
        {
            // The ray starts 10 above a point 0.8 past the front edge and runs 30 down. For
            // example, a front edge of 1.5 probes 2.3 ahead.
            RaycastHit[] probes = Physics.RaycastAll(campRoot.position + heading * (frontEdge + .8f) + right * side + Vector3.up * 10, Vector3.down, 30, ~0, QueryTriggerInteraction.Ignore);
            float nearest = float.PositiveInfinity;
            RaycastHit ground = default;
            foreach (RaycastHit probe in probes)
            {
                if (probe.collider.transform.IsChildOf(campRoot) || suitcase != null && probe.collider.transform.IsChildOf(suitcase)) continue;
                // The camp, the suitcase and the player are skipped so the suitcase lands on the
                // ground beneath them.
                if (playerMovement.Instance != null && probe.collider.transform.IsChildOf(playerMovement.Instance.transform) || probe.distance >= nearest) continue;
                nearest = probe.distance; ground = probe;
            }
            // Uses the same terrain-only, 20 degree slope rule as tent placement.
            if (ground.collider != null && ground.collider is TerrainCollider && Vector3.Angle(ground.normal, Vector3.up) <= TentGroundPlacement.MaximumSlope)
            {
                position = ground.point + Vector3.up * .06f;
                // The heading is reversed so the suitcase turns back toward the tent.
                rotation = BottomDownRotation(-heading);
                return true;
            }
        }
        return false;
    }
}
