using Unity.Cinemachine;
using UnityEngine;

public class dollyCamera : MonoBehaviour
{

    public CinemachineDollyCart dollyCart;
    // Start is called once before the first execution of Update after the MonoBehaviour is created
    void Start()
    {
        // Sets the dolly cart speed once at start.
        dollyCart.m_Speed = 2.0f;
    }
}
