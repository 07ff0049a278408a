/*
 * Empty MonoBehaviour component with no fields, methods or behaviour of its own.
 */
using UnityEngine;

using UnityEngine.InputSystem;

public class ControlSchemeManager : MonoBehaviour
{
}
