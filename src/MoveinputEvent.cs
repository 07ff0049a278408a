/*
 * Reads a two-dimensional move value from an input action callback and passes its x and y to
 * listeners through a serializable UnityEvent that takes two floats.
 */
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.Events;

[System.Serializable]
public class MoveInputEvent : UnityEvent<float, float> {

}

public class InputController : MonoBehaviour
{
    public MoveInputEvent moveInputEvent;
    private Control control;

    private void Awake()
    {
        control = new Control();
     
    }

    private void OnEnable()
    { 
      

    }

    private void OnMovePerformed(InputAction.CallbackContext context)
    {
        Vector2 input = context.ReadValue<Vector2>();


        moveInputEvent.Invoke(input.x, input.y);
    }
}
