/// <summary>
/// Records, for each bug or fish id, whether its collection entry has been revealed. A reveal
/// counts only while the creature is also caught, which means it has a field-guide found flag, a
/// fish count above zero, or a milestone.
/// </summary>
public static class CollectionRevealProgress
{
    private const string Prefix = "Collections.v1.Revealed.";
    public static bool IsCaught(bool bug, int id)
    {
        string record = "FieldGuide.v1." + (bug ? "Bug." : "Fish.") + id;
        return CardenSave.GetInt(record + ".Found", 0) != 0 ||
            (!bug && CardenSave.GetInt(record + ".Count", 0) > 0) ||
            CardenSave.GetInt("Milestones.v1." + (bug ? "Bug." : "Fish.") + id, 0) != 0;
    }

    public static bool IsRevealed(bool bug, int id)
    {
        return IsCaught(bug, id) && CardenSave.GetInt(Prefix + (bug ? "Bug." : "Fish.") + id, 0) != 0;
    }

    /// <summary>Persists one explicitly claimed collection reveal.</summary>
    public static bool Reveal(bool bug, int id)
    {
        // Returns false outside play mode (unless in a save test), while writes are suspended,
        // when the creature is not caught or when it is already revealed. So true means a new
        // reveal was saved.
        if ((!UnityEngine.Application.isPlaying && !CardenSave.IsTest) || CardenSave.WritesSuspended || !IsCaught(bug, id) || IsRevealed(bug, id)) return false;
        CardenSave.SetInt(Prefix + (bug ? "Bug." : "Fish.") + id, 1);
        CardenSave.RequestCheckpoint();
        return true;
    }
}
