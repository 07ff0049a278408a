using UnityEngine;

// Central release policy.
public static class CardenReleasePolicy
{
    /// <summary>
    /// Label is built from these constants at compile time, e.g. "Beta 1.3 - Controller Update".
    /// </summary>
    public const string Version = "1.3";
    public const string UpdateName = "Controller Update";
    public const string Label = "Beta " + Version + " - " + UpdateName;

    // Developer menus exist only in the editor.
    public static bool DeveloperMenuEnabled => Application.isEditor;
}
