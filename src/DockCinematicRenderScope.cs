/*
 * Temporarily lowers the far clip of the given Cinemachine cameras and restores the originals on
 * Dispose. The constructor caps each distinct camera at DrawDistance and remembers its original.
 * EnsureVisibleBounds and EnsureVisibleTerrain then raise a camera's far plane as needed, never
 * past that original. Cameras not registered by the constructor are ignored.
 */
using System;
using System.Collections.Generic;
using Unity.Cinemachine;
using UnityEngine;

public sealed class DockCinematicRenderScope : IDisposable
{
    // Far clip distance for the scoped cinematic cameras.
    public const float DrawDistance = 200f;
    // Larger far clip allowance used when terrain is in view.
    public const float SceneryDrawDistance = 600f;

    bool disposed;
    /// <summary>
    /// The original far clip per camera, used as the ceiling for every later raise and as the value
    /// restored on Dispose.
    /// </summary>
    readonly Dictionary<CinemachineCamera, float> original = new Dictionary<CinemachineCamera, float>();

    public DockCinematicRenderScope(params GameObject[] roots)
    {
        foreach (var root in roots)
        {
            var camera = root != null ? root.GetComponent<CinemachineCamera>() : null;
            if (camera == null || original.ContainsKey(camera)) continue;
            original.Add(camera, camera.Lens.FarClipPlane);
            SetDistance(camera, Mathf.Min(camera.Lens.FarClipPlane, DrawDistance));
        }
    }

    public void EnsureVisibleBounds(CinemachineCamera camera, Bounds bounds)
    {
        if (disposed || camera == null || !original.TryGetValue(camera, out var originalDistance)) return;
        // Each corner's depth along the view direction plus 20 units; e.g. a deepest corner at 350
        // asks for 370, which the original distance then caps.
        var desired = Mathf.Max(DrawDistance, camera.Lens.FarClipPlane);
        for (var corner = 0; corner < 8; corner++)
        {
            var point = bounds.center + Vector3.Scale(bounds.extents, new Vector3(
                (corner & 1) == 0 ? -1 : 1, (corner & 2) == 0 ? -1 : 1, (corner & 4) == 0 ? -1 : 1));
            desired = Mathf.Max(desired,
                Vector3.Dot(point - camera.transform.position, camera.transform.forward) + 20f);
        }
        SetDistance(camera, Mathf.Min(originalDistance, desired));
    }

    public void EnsureVisibleTerrain(CinemachineCamera camera)
    {
        if (disposed || camera == null || !original.TryGetValue(camera, out var originalDistance)) return;
        var current = camera.Lens.FarClipPlane;
        var aspect = Screen.height > 0 ? (float)Screen.width / Screen.height : 16f / 9f;
        // The frustum uses the original far distance, so terrain past the current clip but within
        // the camera's full range still counts.
        var projection = Matrix4x4.Perspective(camera.Lens.FieldOfView, aspect,
            camera.Lens.NearClipPlane, originalDistance);
        // Flip Z so the view matrix looks down -Z as the projection expects.
        var view = Matrix4x4.Scale(new Vector3(1f, 1f, -1f)) * camera.transform.worldToLocalMatrix;
        var planes = GeometryUtility.CalculateFrustumPlanes(projection * view);
        foreach (var terrain in Terrain.activeTerrains)
        {
            if (terrain == null || terrain.terrainData == null) continue;
            var bounds = terrain.terrainData.bounds;
            bounds.center = terrain.transform.TransformPoint(bounds.center);
            var scale = terrain.transform.lossyScale;
            bounds.extents = Vector3.Scale(bounds.extents, new Vector3(
                Mathf.Abs(scale.x), Mathf.Abs(scale.y), Mathf.Abs(scale.z)));
            if (GeometryUtility.TestPlanesAABB(planes, bounds)) EnsureVisibleBounds(camera, bounds);
        }
        // Terrain raises are capped at SceneryDrawDistance unless the plane was already farther on
        // entry; e.g. 200 on entry with terrain needing 900 ends at 600.
        SetDistance(camera, Mathf.Max(current, Mathf.Min(camera.Lens.FarClipPlane, SceneryDrawDistance)));
    }

    static void SetDistance(CinemachineCamera camera, float distance)
    {
        // Lens is a value copy, so it is edited and assigned back.
        var lens = camera.Lens;
        lens.FarClipPlane = distance;
        camera.Lens = lens;
    }

    public void Dispose()
    {
        if (disposed) return;
        disposed = true;
        foreach (var item in original)
            if (item.Key != null) SetDistance(item.Key, item.Value);
    }
}
