using UnityEngine;

public class Terrain_Ignore : MonoBehaviour
{
    // Start is called before the first frame update
    void Start()
    {
        // Objects on layer 9 stop colliding with one another. Collisions with other layers are
        // unchanged.
        Physics.IgnoreLayerCollision(9, 9);
    }

    // Update is called once per frame
    void Update()
    {
        
    }
}
