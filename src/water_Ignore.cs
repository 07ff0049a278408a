using UnityEngine;

public class water_Ignore : MonoBehaviour
{
    void OnCollisionEnter(Collision collision)
    {
        // Turns off collisions between layers 4 and 6 for the whole project, not just this object,
        // once anything hits it.
        Physics.IgnoreLayerCollision(4, 6);
    }

    void Start()
    {
        
    }

    // Update is called once per frame
    void Update()
    {
        
    }
}
