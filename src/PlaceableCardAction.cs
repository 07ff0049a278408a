using UnityEngine;

/// <summary>
/// Empty callbacks; the component does nothing.
/// </summary>
public class PlaceableCardAction : MonoBehaviour
{
    void Start()
    {
    }

    // Update is called once per frame
    void Update()
    {

    }
}
