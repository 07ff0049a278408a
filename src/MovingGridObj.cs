/*
 * Keeps an object on a GridMovement grid. Start turns the object's world position into a clamped
 * cell, registers it with the grid (falling back to the nearest free cell), and snaps it into
 * place. Move asks the grid for the new cell and then either snaps or slides the object there.
 * OnDisable unregisters the object from its current cell. GridMovement.Instance must exist by the
 * time Start runs.
 */
using System.Collections;
using UnityEngine;

public class MovingGridObj : MonoBehaviour
{
    [SerializeField] private bool smoothMove = false;
    [SerializeField] private float moveDuration = 0.15f;

    private Vector2Int gridPosition;
    private bool isMoving = false;

    void Start()
    {
        GridMovement gm = GridMovement.Instance;

        // Example: with origin 0 and cellSize 2, x=5.1 gives 2.55, which rounds to 3, and z=-3.2
        // gives -1.6, which rounds to -2 and is then clamped to 0.
        Vector3 local = transform.position - gm.GridOrigin;
        gridPosition = new Vector2Int(
            Mathf.RoundToInt(local.x / gm.cellSize),
            Mathf.RoundToInt(local.z / gm.cellSize)
        );
        gridPosition = new Vector2Int(
            Mathf.Clamp(gridPosition.x, 0, gm.gridWidth - 1),
            Mathf.Clamp(gridPosition.y, 0, gm.gridHeight - 1)
        );

        if (!gm.Register(gameObject, gridPosition))
        {
            if (gm.TryFindNearestFree(gridPosition, out Vector2Int free))
            {
                gridPosition = free;
                gm.Register(gameObject, gridPosition);
            }
            else
            {
                // The object is left unregistered but is still snapped to gridPosition.
                Debug.LogWarning(name + ": No free tiles found to place this object.");
            }
        }

        SnapToGrid();
    }

    public void Move(Vector2Int direction)
    {
        // Moves requested during a slide are dropped, not queued. When smoothMove is off, isMoving
        // never becomes true.
        if (isMoving) return;

        GridMovement gm = GridMovement.Instance;
        Vector2Int newPos = gridPosition + direction;

        if (newPos.x < 0 || newPos.x >= gm.gridWidth ||
            newPos.y < 0 || newPos.y >= gm.gridHeight)
            return;

        // gridPosition only changes when TryMove succeeds.
        if (!gm.TryMove(gameObject, gridPosition, newPos)) return;

        gridPosition = newPos;

        if (smoothMove)
            StartCoroutine(SlideTo(gm.GridToWorldCenter(gridPosition)));
        else
            SnapToGrid();
    }

    // Smoothly lerps from the current world position to the target cell
    private IEnumerator SlideTo(Vector3 targetWorld)
    {
        isMoving = true;
        Vector3 start = transform.position;
        float t = 0f;

        while (t < 1f)
        {
            // With moveDuration 0.15 at 60 fps, t grows by about 0.11 per frame, so the slide
            // takes about nine frames. The final assignment after the loop removes any overshoot.
            t += Time.deltaTime / moveDuration;
            transform.position = Vector3.Lerp(start, targetWorld, Mathf.SmoothStep(0f, 1f, t));
            yield return null;
        }

        transform.position = targetWorld;
        isMoving = false;
    }

    private void SnapToGrid()
    {
        Vector3 world = GridMovement.Instance.GridToWorldCenter(gridPosition);
        // Only x and z come from the cell centre and the current height is kept, whereas SlideTo
        // moves to the full world point.
        transform.position = new Vector3(world.x, transform.position.y, world.z);
    }

    public Vector2Int GetGridPosition() => gridPosition;

    void OnDisable()
    {
        var gm = GridMovement.Instance;
        if (gm != null) gm.Unregister(gameObject, gridPosition);
    }
}
