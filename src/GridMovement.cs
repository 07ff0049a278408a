/*
 * Keeps a cell-keyed occupancy map and lets the player step one object from a list across the
 * grid. Start clears the map, then calls GetGridPosition on each MovingGridObj and highlights the
 * first object. The selection is shown by tinting the renderer material, and IsCurrentlySelected
 * reads that tint back. Movement keys therefore only act while the selected object still carries
 * selectedColor. Moves are handed to MovingGridObj.Move. Register, Unregister, TryMove and
 * TryFindNearestFree all read or write occupiedPositions through the static Instance.
 */
using System.Collections.Generic;
using UnityEngine;

[ExecuteAlways]
public class GridMovement : MonoBehaviour
{
    /// <summary>
    /// Awake assigns it with no duplicate check, so the last instance to wake wins.
    /// </summary>
    public static GridMovement Instance { get; private set; }

    [Header("Grid Settings")]
    public float cellSize = 1f;
    public int gridWidth = 10;
    public int gridHeight = 10;
    public Color gridColor = new Color(1, 1, 1, 0.5f);

    [Header("Offset")]
    public Vector3 gridOriginOffset = Vector3.zero;

    [Header("Selectable Objects")]
    public List<GameObject> gridObjects = new();
    public Color selectedColor = Color.green;

    private int currentIndex = 0;
    public GameObject currentSelected;
    private Dictionary<GameObject, Color> originalColors = new();

    // ⭐ world occupancy
    public Dictionary<Vector2Int, GameObject> occupiedPositions = new();

    void Awake()
    {
        Instance = this;
        // ActionMapManager.Instance must already be assigned when this Awake runs, or the call
        // throws.
        ActionMapManager.Instance.disableActionMaps();
    }

    void Start()
    {
        // Because of ExecuteAlways, Start also runs in the editor. Colours are only cached and
        // tinted in play mode, because reading Renderer.material creates a material instance.
        if (Application.isPlaying)
            CacheOriginalColors();

        // The map is emptied before the movers are queried, so any cell each mover claims during
        // GetGridPosition is not cleared again afterwards.
        occupiedPositions.Clear();

        foreach (var obj in gridObjects)
        {
            if (!obj) continue;

            var mover = obj.GetComponent<MovingGridObj>();
            if (!mover) continue;

            mover.GetGridPosition();
        }

        // currentIndex starts at 0, so the first list entry is highlighted.
        if (gridObjects.Count > 0)
        {
            currentSelected = gridObjects[currentIndex];
            SetObjectColor(currentSelected, selectedColor);
        }
    }

    void Update()
    {

        if (!Application.isPlaying) return;

        // 🔥 Always allow selecting/toggling cubes
        if (Input.GetKeyDown(KeyCode.L))
            CycleSelection();

        // 🔥 If something is selected, drive it with custom keys
        if (currentSelected != null &&
            IsCurrentlySelected(currentSelected))
        {
            // Y steps +x and G steps −x. T steps +y, which is world +z in GridToWorldCenter, and H
            // steps −y. Several keys pressed in one frame each cause a move.
            if (Input.GetKeyDown(KeyCode.Y))
                MoveSelected(Vector2Int.right);

            if (Input.GetKeyDown(KeyCode.G))
                MoveSelected(Vector2Int.left);

            if (Input.GetKeyDown(KeyCode.T))
                MoveSelected(Vector2Int.up);

            if (Input.GetKeyDown(KeyCode.H))
                MoveSelected(Vector2Int.down);
        }
    }

    void CacheOriginalColors()
    {
        originalColors.Clear();

        foreach (var obj in gridObjects)
        {
            if (!obj) continue;

            var r = obj.GetComponent<Renderer>();
            // Objects without a Renderer get no entry, so CycleSelection never restores them.
            if (r) originalColors[obj] = r.material.color;
        }
    }

    void CycleSelection()
    {
        if (gridObjects.Count == 0) return;

        foreach (var obj in gridObjects)
        {
            // Every cached object is restored, not only the previous selection, which clears any
            // stray tint.
            if (obj && originalColors.TryGetValue(obj, out var original))
                SetObjectColor(obj, original);
        }

        // The index wraps: with 3 objects, index 2 goes back to 0.
        currentIndex = (currentIndex + 1) % gridObjects.Count;
        currentSelected = gridObjects[currentIndex];
        SetObjectColor(currentSelected, selectedColor);
    }

    void MoveSelected(Vector2Int direction)
    {
        if (!currentSelected) return;

        var mover = currentSelected.GetComponent<MovingGridObj>();
        if (mover)
            mover.Move(direction);
    }

    void SetObjectColor(GameObject obj, Color color)
    {
        var r = obj.GetComponent<Renderer>();
        if (r && Application.isPlaying) r.material.color = color;
    }

    bool IsCurrentlySelected(GameObject obj)
    {
        var r = obj.GetComponent<Renderer>();
        // This is an exact Color comparison, so any other script recolouring the object disables
        // its movement keys.
        return r && r.material.color == selectedColor;
    }

    public Vector3 GridOrigin => transform.position + gridOriginOffset;

    /// <summary>
    /// Grid y maps to world z and world y is always 0. Example: origin (2,5,3), cellSize 1, pos
    /// (1,2) gives (3,0,5).
    /// </summary>
    public Vector3 GridToWorldCenter(Vector2Int gridPos)
    {
        return new Vector3(
            GridOrigin.x + gridPos.x * cellSize,
            0,
            GridOrigin.z + gridPos.y * cellSize
        );
    }

    void OnDrawGizmos()
    {
        Gizmos.color = gridColor;
        Vector3 origin = GridOrigin;

        // Draws gridWidth + 1 lines along z, then gridHeight + 1 lines along x, all starting at
        // GridOrigin.
        for (int x = 0; x <= gridWidth; x++)
        {
            Vector3 start = origin + new Vector3(x * cellSize, 0, 0);
            Vector3 end = start + new Vector3(0, 0, gridHeight * cellSize);
            Gizmos.DrawLine(start, end);
        }

        for (int z = 0; z <= gridHeight; z++)
        {
            Vector3 start = origin + new Vector3(0, 0, z * cellSize);
            Vector3 end = start + new Vector3(gridWidth * cellSize, 0, 0);
            Gizmos.DrawLine(start, end);
        }
    }

    // ---------------- Grid API ----------------

    public bool Register(GameObject obj, Vector2Int pos)
    {
        // Registering the same object at the same cell again succeeds. No earlier cell of that
        // object is removed, so one object can hold several entries.
        if (occupiedPositions.TryGetValue(pos, out var existing))
        {
            if (existing != obj)
                return false; // occupied by someone else
        }

        occupiedPositions[pos] = obj;
        return true;
    }

    public void Unregister(GameObject obj, Vector2Int pos)
    {
        if (occupiedPositions.TryGetValue(pos, out var existing) && existing == obj)
            occupiedPositions.Remove(pos);
    }

    /// <summary>
    /// The target is not bounds-checked. The object claims the target even when `from` belongs to
    /// someone else or is empty, in which case nothing is removed.
    /// </summary>
    public bool TryMove(GameObject obj, Vector2Int from, Vector2Int to)
    {
        // check occupancy
        if (occupiedPositions.TryGetValue(to, out var occupant) && occupant != obj)
            return false;

        // remove old
        if (occupiedPositions.TryGetValue(from, out var current) && current == obj)
            occupiedPositions.Remove(from);

        // claim new
        occupiedPositions[to] = obj;
        return true;
    }

    public bool IsPositionOccupied(Vector2Int pos)
    {
        // This returns true for any occupant, including the object asking.
        return occupiedPositions.ContainsKey(pos);
    }

    // ---------- VALIDITY ----------
    bool IsValidCell(Vector2Int p, out Vector2Int valid)
    {
        // `valid` is set to p on every path, so callers receive the probed cell even when the
        // check fails.
        valid = p;

        // Valid cells run from 0 to gridWidth−1 on x and from 0 to gridHeight−1 on y.
        if (p.x < 0 || p.x >= gridWidth ||
            p.y < 0 || p.y >= gridHeight)
            return false;

        return !IsPositionOccupied(p);
    }

    public bool TryFindNearestFree(Vector2Int start, out Vector2Int free)
    {
        // The start cell is accepted without a bounds check if it is free.
        if (!IsPositionOccupied(start))
        {
            free = start;
            return true;
        }

        int maxRadius = Mathf.Max(gridWidth, gridHeight);

        // Searches rings of Manhattan distance r, from 1 to max(width, height)−1. For r=2 it tries
        // (−2,0), (−1,±1), (0,±2), (1,±1) and (2,0), in ascending dx order with +dy before −dy.
        for (int r = 1; r < maxRadius; r++)
        {
            for (int dx = -r; dx <= r; dx++)
            {
                int dy = r - Mathf.Abs(dx);

                int dy2 = -dy;
                if (IsValidCell(start + new Vector2Int(dx, dy), out free))
                    return true;
                // When dy is 0 both signs give the same cell, so it is probed only once.
                if (dy != dy2 &&
                    IsValidCell(start + new Vector2Int(dx, dy2), out free))
                    return true;
            }
        }

        // No free in-bounds cell was found within the radius.
        free = default;
        return false;
    }
}
