/// <summary>
/// Cooldown after a radio conversation, so one conversation never dictates the next straight away.
/// Kept in the save so a reload does not skip it.
/// </summary>
public static class CecilCallPacing
{
    public const float CooldownSeconds = 60f;
    const string Key = "Radio.CallPacing.v1.Remaining";

    public static float Remaining => UnityEngine.Mathf.Max(0f, CardenSave.GetFloat(Key, 0f));

    public static void ConversationStarted() => CardenSave.SetFloat(Key, CooldownSeconds);

    public static void Tick(float deltaTime)
    {
        if (Remaining > 0f) CardenSave.SetFloat(Key, UnityEngine.Mathf.Max(0f, Remaining - deltaTime));
    }
}
