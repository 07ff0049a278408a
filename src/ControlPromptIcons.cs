/*
 * Turns input binding paths into gamepad glyph sprites and readable names for prompts. IconName
 * builds a sprite name from a PlayStation or Xbox prefix plus a control name, and Find looks that
 * name up in the asset's serialized entries. DisplayName gives the text to show instead, and it
 * also covers non-gamepad paths.
 */
using UnityEngine;

using UnityEngine.InputSystem;

public sealed class ControlPromptIcons : ScriptableObject
{
    [System.Serializable]
    public struct Entry { public string name; public Sprite sprite; }
    public Entry[] entries;

    /// <summary>
    /// Linear scan that returns the sprite of the first entry whose name matches exactly. A missing
    /// name gives null. Assumes entries has been assigned.
    /// </summary>
    public Sprite Find(string name)
    {
        foreach (var entry in entries)
            if (entry.name == name) return entry.sprite;
        return null;
    }

    /// <summary>
    /// Only gamepad paths get an icon, so keyboard and mouse paths return null. Example:
    /// "&lt;Gamepad&gt;/buttonEast" with profile "PS5" gives "PS4_Circle", because both PlayStation
    /// profiles share the PS4 prefix. With any other profile it gives "XboxOne_B".
    /// </summary>
    public static string IconName(string path, string profile)
    {
        if (string.IsNullOrEmpty(path) || !path.StartsWith("<Gamepad>/")) return null;
        bool playstation = profile == "PS4" || profile == "PS5";
        // The PS5 select button has no icon name, so callers get null for it.
        if (profile == "PS5" && path == "<Gamepad>/select") return null;
        string PrefixForProfile = playstation ? "PS4_" : "XboxOne_";
        // Skips the '>' and the '/' after it, leaving the control path, for example "dpad/up".
        string control = path.Substring(path.IndexOf('>') + 2);
        string name = control switch
        {
            "buttonSouth" => playstation ? "Cross" : "A",
            "buttonEast" => playstation ? "Circle" : "B",
            "buttonWest" => playstation ? "Square" : "X",
            "buttonNorth" => playstation ? "Triangle" : "Y",
            "leftShoulder" => playstation ? "L1" : "LB",
            "rightShoulder" => playstation ? "R1" : "RB",
            "leftTrigger" => playstation ? "L2" : "LT",
            "rightTrigger" => playstation ? "R2" : "RT",
            "start" => playstation ? "Options" : "Menu",
            "select" => playstation ? "Share" : "Windows",
            "leftStick" => "Left_Stick",
            "rightStick" => "Right_Stick",
            "leftStickPress" or "leftStickButton" => "Left_Stick",
            "rightStickPress" or "rightStickButton" => "Right_Stick",
            "dpad" => "Dpad",
            "dpad/up" => "Dpad_Up",
            "dpad/down" => "Dpad_Down",
            "dpad/left" => "Dpad_Left",
            "dpad/right" => "Dpad_Right",
            _ => null
        };
        return name == null ? null : PrefixForProfile + name;
    }

    public static string DisplayName(string path, string profile)
    {
        if (string.IsNullOrEmpty(path)) return "Unbound";
        bool playstation = profile == "PS4" || profile == "PS5";
        // Non-gamepad paths, and gamepad controls not in the table, use the Input System's
        // readable form without the device name.
        if (!path.StartsWith("<Gamepad>/")) return InputControlPath.ToHumanReadableString(path, InputControlPath.HumanReadableStringOptions.OmitDevice);
        string control = path.Substring("<Gamepad>/".Length);
        return control switch
        {
            "buttonSouth" => playstation ? "Cross" : "A",
            "buttonEast" => playstation ? "Circle" : "B",
            "buttonWest" => playstation ? "Square" : "X",
            "buttonNorth" => playstation ? "Triangle" : "Y",
            "leftShoulder" => playstation ? "L1" : "LB",
            "rightShoulder" => playstation ? "R1" : "RB",
            "leftTrigger" => playstation ? "L2" : "LT",
            "rightTrigger" => playstation ? "R2" : "RT",
            "start" => playstation ? "Options" : "Menu",
            "select" => profile == "PS5" ? "Create" : playstation ? "Share" : "View",
            "leftStickPress" or "leftStickButton" => playstation ? "L3" : "LS press",
            "rightStickPress" or "rightStickButton" => playstation ? "R3" : "RS press",
            "leftStick" => "Left stick",
            "rightStick" => "Right stick",
            "dpad" => "D-pad",
            "dpad/up" => "D-pad up",
            "dpad/down" => "D-pad down",
            "dpad/left" => "D-pad left",
            "dpad/right" => "D-pad right",
            _ => InputControlPath.ToHumanReadableString(path, InputControlPath.HumanReadableStringOptions.OmitDevice)
        };
    }
}
