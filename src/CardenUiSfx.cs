/// <summary>
/// Menu and book cues, each a soundManager group ("UIConfirm", "UINavigateForward", ...). They
/// play while the game is paused too, since the pause menu sounds them.
/// </summary>
public static class CardenUiSfx
{
    public static void Navigate(bool forward) => Play(forward ? "UINavigateForward" : "UINavigateBack");
    public static void Cancel() => Play("UICancel");
    public static void Confirm() => Play("UIConfirm");
    public static void Success() => Play("UISuccess");
    public static void Denied() => Play("UIDenied");
    public static void OpenDialog() => Play("UIOpenDialog");
    public static void Volume() => Play("UIVolume");
    public static void OpenBook() => Play("UIOpenBook");
    public static void CloseBook() => Play("UICloseBook");
    public static void PageTurn() => Play("UIPageTurn");
    public static void PhotoShake() => Play("UIPhotoShake");
    public static void PhotoReveal() => Play("UIPhotoReveal");

    static void Play(string groupId) => soundManager.Instance?.PlayRandom(groupId);
}
