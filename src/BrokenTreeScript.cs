/*
 * Ends a falling tree when it touches a Floor-tagged or terrain collider, or when the fall timer
 * runs out. On ground contact it plays the slam sound and spawns objectToInstantiate at the first
 * contact point. On timeout it spawns the object silently at the centre of the tree's combined
 * mesh bounds. Either way the tree is then removed.
 */
using UnityEngine;

public class BrokenTreeScript : MonoBehaviour
{
    public GameObject objectToInstantiate; // Object to instantiate when the tree falls
    /// <summary>
    /// The minimum keeps the timeout from being zero or negative.
    /// </summary>
    [SerializeField, Min(.1f)]
    private float maximumFallTime = 3f;
    private float fallTime;
    private bool finished;

    /// <summary>
    /// Resets the timer and the finished flag so that each enable starts a new fall.
    /// </summary>
    private void OnEnable() { fallTime = 0f; finished = false; }

    private void Update()
    {
        if (finished) return;
        fallTime += Time.deltaTime;
        if (fallTime >= maximumFallTime)
            FinishFall(GetPoofPosition(), false);
    }

    private void OnCollisionEnter(Collision collision)
    {
        if (finished || collision.contactCount == 0) return;
        if (collision.collider.CompareTag("Floor") || collision.collider is TerrainCollider)
            FinishFall(collision.GetContact(0).point, true);
    }

    private Vector3 GetPoofPosition()
    {
        // Combines every child mesh's bounds. With no meshes, it falls back to the transform
        // position.
        MeshRenderer[] renderers = GetComponentsInChildren<MeshRenderer>();
        if (renderers.Length == 0) return transform.position;
        Bounds bounds = renderers[0].bounds;
        foreach (MeshRenderer renderer in renderers) bounds.Encapsulate(renderer.bounds);
        return bounds.center;
    }

    private void FinishFall(Vector3 position, bool hitGround)
    {
        // Guards against a collision and the timeout both firing in the same frame.
        if (finished) return;
        finished = true;
        if (hitGround) CardenSfx.PlayGroup("TreeSlam", null, 1f, 1f);
        if (objectToInstantiate != null)
            Instantiate(objectToInstantiate, position, Quaternion.identity);
        // Deactivating first stops rendering and collisions immediately, because Destroy only
        // takes effect at the end of the frame.
        gameObject.SetActive(false);
        Destroy(gameObject);
    }
}
