using System.Collections.Generic;
using UnityEngine;

[System.Serializable]
public class PlacedObjectData
{
    public int cardID;
    public Vector3 position;
    public Vector3 rotation;
    public string storageKey;
    public string photoPath;
    public Vector3 scale;      // saved world-space scale
    public bool wallMounted;   // floats on the wall plane rather than a floor
    public bool deskMounted;   // saved child of a desk furniture piece, not of home overlay
    public HomeEditorManager.WallView wallView;
    public bool hasTint;
    public Color tint;         // persisted colour set by the tint patch
}

[System.Serializable]
public class HomeEditorSaveData
{
    public List<PlacedObjectData> placedObjects = new List<PlacedObjectData>();
}

/// <summary>
/// Configures one editable area. placedObjects holds live scene objects, and HomeEditorSaveData
/// holds what gets saved.
/// </summary>
public class ZoneEditor : MonoBehaviour
{
    public string zoneID;
    public bool requiresHQUnlock = false;
    public WorldEditorArea editArea;
    public bool indoorOnly = false;
    public HQInteriorEditorView interiorView;

    [Header("Placement Height Limits")]
    public float minPlacementHeight;
    /// <summary>
    /// Placement height limits run from minPlacementHeight, default 0, to 5.
    /// </summary>
    public float maxPlacementHeight = 5f;

    public BoxCollider zoneBounds;
    public Transform spawnPoint;
    public GameObject editorCamera; // assign via Inspector — no FindWithTag
    public GameObject Outline;

    public List<GameObject> placedObjects = new List<GameObject>();  // track items in this zone
}
