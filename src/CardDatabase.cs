/// <summary>
/// Card ids that story code names instead of looking up by card name.
/// </summary>
public static class CardDatabase
{
    public const int WalkieTalkieCardID = 89;
    public const int DirtCardID = 90;
}
