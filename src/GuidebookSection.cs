/// <summary>
/// Names the guidebook sections, with Contents first as value zero.
/// </summary>
public enum GuidebookSection
{
    Contents,
    Quests,
    Recipes,
    CardVault,
    Gallery,
    Settings,
    Music,
    Controls,
    Language,
    Editor
}
