/// <summary>
/// Names world editor areas, with Unknown as the zero default.
/// </summary>
public enum WorldEditorArea
{
    Unknown,
    Home,
    HQLeft,
    HQRight,
    HQInterior
}
