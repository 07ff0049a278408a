/*
 * Shows a developed photo on a placed frame as a polygon mesh in front of the frame's glass.
 * SetPhoto checks the path against the photo manager, loads the texture, and finds the glass child
 * by the frame prefab name. It then pushes the surface in front of every other frame part and
 * builds a fan of 8, 64 or 4 sides with UVs fitted to the photo's aspect. The component owns the
 * mesh, material, texture and surface object and destroys them when the photo is replaced, deleted
 * or destroyed.
 */
using System.Linq;
using UnityEngine;

public sealed class HQFramePhoto : MonoBehaviour
{
    GameObject surface;
    Mesh mesh;
    Material material;
    Texture2D texture;
    /// <summary>
    /// Manager subscribed to for PhotoDeleted; kept so OnDestroy can unsubscribe.
    /// </summary>
    PolaroidPhotoManager gallery;

    public bool SetPhoto(string path)
    {
        if (!HQWallFurnitureFacing.IsFrame(gameObject)) return false;
        var photos = systemManager.Instance?.FieldGuideNavScript?.PhotographyLogicScript?.GetPhotoManager()
            ?? FindFirstObjectByType<PolaroidPhotoManager>(FindObjectsInactive.Include);
        // Only paths the manager has saved and developed are accepted.
        if (photos == null || !photos.savedPhotoPaths.Contains(path) || !photos.IsPhotoDeveloped(path)) return false;
        var photo = PolaroidPhotoManager.LoadPhotoTexture(path);
        if (photo == null) return false;

        // Must run before texture is assigned, because ClearSurface destroys the current texture.
        ClearSurface();
        texture = photo;
        string slug = GetComponent<PlacedObject>().cardID.editorPrefab.name;
        // First throws if no child mesh has the expected name for this frame.
        var glass = GetComponentsInChildren<MeshFilter>(true).First(f => f.name ==
            (slug == "Frame1" ? "Body_06" : slug == "Frame2" ? "Body_05" : "frame2"));
        var bounds = glass.sharedMesh.bounds;
        float surfaceZ = bounds.max.z;
        // Every other part's eight bounding-box corners are moved into the glass's local space,
        // and the largest z becomes the photo depth so the photo sits in front of all of them.
        foreach (var part in GetComponentsInChildren<MeshFilter>(true).Where(p =>
            p.name != "Framed photograph" && p.name != "Desk frame kickstand" && p.sharedMesh != null))
        {
            var local = part.sharedMesh.bounds;
            for (int i = 0; i < 8; i++)
            {
                var point = local.center + Vector3.Scale(local.extents, new Vector3(
                    (i & 1) == 0 ? -1 : 1,
                    (i & 2) == 0 ? -1 : 1,
                    (i & 4) == 0 ? -1 : 1));
                surfaceZ = Mathf.Max(surfaceZ, glass.transform.InverseTransformPoint(
                    part.transform.TransformPoint(point)).z);
            }
        }
        // Frame1 gets an octagon, Frame2 a near-circle, and the rest a square.
        int sides = slug == "Frame1" ? 8 : slug == "Frame2" ? 64 : 4;
        var vertices = new Vector3[sides + 1];
        var uvs = new Vector2[sides + 1];
        var triangles = new int[sides * 3];
        vertices[0] = new Vector3(bounds.center.x, bounds.center.y, surfaceZ + 0.00001f);
        uvs[0] = Vector2.one * 0.5f;
        var extents = bounds.extents * (slug == "Frame3" ? 0.78f : 0.94f);
        float photoAspect = texture.width / (float)texture.height;
        float mountAspect = extents.x / extents.y;
        // Crops rather than stretches: photo aspect 1.5 on a square mount gives fit (0.667, 1), so
        // only the middle two thirds of the width are sampled.
        var photoFit = new Vector2(Mathf.Min(1f, mountAspect / photoAspect), Mathf.Min(1f, photoAspect / mountAspect));
        for (int i = 0; i < sides; i++)
        {
            // The square starts at 45° and is scaled by √2, which puts its corners at (±1,±1) so
            // they reach the full extents.
            float angle = ((i / (float)sides) * 360f + (sides == 4 ? 45f : 22.5f)) * Mathf.Deg2Rad;
            var unit = new Vector2(Mathf.Cos(angle), Mathf.Sin(angle));
            if (sides == 4) unit *= Mathf.Sqrt(2f);
            vertices[i + 1] = vertices[0] + new Vector3(unit.x * extents.x, unit.y * extents.y, 0);
            uvs[i + 1] = Vector2.one * 0.5f + Vector2.Scale(unit, photoFit) * 0.5f;
            // Fan around the centre vertex; the modulo closes the last triangle back to vertex 1.
            triangles[i * 3] = 0; triangles[i * 3 + 1] = i + 1; triangles[i * 3 + 2] = (i + 1) % sides + 1;
        }
        mesh = new Mesh { name = "Framed photograph", hideFlags = HideFlags.DontSave };
        mesh.vertices = vertices; mesh.uv = uvs; mesh.triangles = triangles;
        mesh.RecalculateNormals(); mesh.RecalculateBounds();
        material = new Material(Shader.Find("Universal Render Pipeline/Lit")) { hideFlags = HideFlags.DontSave };
        material.SetTexture("_BaseMap", texture);
        // A _Cull value of 0 turns off culling, so the photo is visible from both sides.
        material.SetFloat("_Cull", 0);
        material.SetFloat("_Metallic", 0); material.SetFloat("_Smoothness", 0);
        material.SetColor("_EmissionColor", Color.black); material.DisableKeyword("_EMISSION");
        surface = new GameObject("Framed photograph", typeof(MeshFilter), typeof(MeshRenderer));
        // worldPositionStays=false keeps the mesh coordinates in the glass's local space, where
        // they were computed.
        surface.transform.SetParent(glass.transform, false);
        surface.GetComponent<MeshFilter>().sharedMesh = mesh;
        surface.GetComponent<MeshRenderer>().sharedMaterial = material;
        GetComponent<PlacedObject>().photoPath = path;
        // Subscribes only once; later photos reuse the same subscription.
        if (gallery == null) { gallery = photos; gallery.PhotoDeleted += PhotoDeleted; }
        return true;
    }

    void PhotoDeleted(string path)
    {
        var placed = GetComponent<PlacedObject>();
        if (placed != null && placed.photoPath == path)
        {
            placed.photoPath = null;
            ClearSurface();
            HomeEditorManager.Instance?.SaveLayout();
        }
    }

    void ClearSurface()
    {
        // Deactivated first because Destroy takes effect only at the end of the frame.
        if (surface != null) { surface.SetActive(false); Destroy(surface); }
        if (mesh != null) Destroy(mesh);
        if (material != null) Destroy(material);
        if (texture != null) Destroy(texture);
    }

    void OnDestroy()
    {
        if (gallery != null) gallery.PhotoDeleted -= PhotoDeleted;
        ClearSurface();
    }
}
