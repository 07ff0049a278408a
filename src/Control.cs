using UnityEngine;
using UnityEngine.InputSystem;

/// <summary>
/// The game's input actions as a plain object, in the form of a generated input wrapper: a fresh
/// copy of the GameInputActions asset per instance.
/// </summary>
public class Control
{
    public InputActionAsset asset { get; }

    public Control()
    {
        asset = InputActionAsset.FromJson(Resources.Load<TextAsset>("GameInputActions").text);
    }
}
