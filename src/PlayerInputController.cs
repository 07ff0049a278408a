/*
 * Reads the Move input as a Vector2 and only logs it.
 */
using UnityEngine;
using UnityEngine.InputSystem;



public class PlayerInputController : MonoBehaviour
{

    #region Movement


    public void OnMove(InputValue inputValue)
    {
        Vector2 mov = inputValue.Get<Vector2>();

        Debug.Log("Grapes" + mov);
    }

    #endregion

}
