/// <summary>
/// Lists crop kinds, with None first as the zero default.
/// </summary>
public enum CropType
{
    None,
    Carrot,
    Mushroom,
    Pepper
}
