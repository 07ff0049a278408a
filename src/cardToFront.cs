/*
 * Raises the sorting order of the nearest Canvas on this object or its parents.
 */
using UnityEngine;

public class cardToFront : MonoBehaviour
{
    public void MoveUIObjectToFront()
    {
        Canvas c = this.GetComponentInParent<Canvas>();
        // Each call adds one to the order, so 3 becomes 4.
        c.sortingOrder = Mathf.Max(c.sortingOrder, c.sortingOrder + 1);
        Debug.Log("Moved UI object to sorting order: " + c.sortingOrder);
    }

    
    void Start()
    {
        
    }

    
    void Update()
    {
        
    }
}
