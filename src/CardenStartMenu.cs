using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

/// <summary>
/// The title screen. New Game starts over from the opening letter; Continue, shown only once a
/// game has begun, goes through the loading scene into Main.
/// </summary>
public sealed class CardenStartMenu : MonoBehaviour
{
    public Button newGameButton, continueButton;

    // A game has begun once the opening letter was read through to Main.
    static bool HasSavedGame => CardenSave.GetInt(NewGameLetterCinematic.CompletedKey, 0) != 0;

    void Awake()
    {
        // Returning from the game can leave the cursor locked; the menu needs it.
        Cursor.lockState = CursorLockMode.None;
        Cursor.visible = true;
        newGameButton.onClick.AddListener(NewGame);
        continueButton.onClick.AddListener(Continue);
        continueButton.gameObject.SetActive(HasSavedGame);
    }

    void NewGame()
    {
        // Starting over wipes the saved game and what the assets already loaded from it.
        DeveloperSaveReset.ClearStoredData();
        DeveloperSaveReset.ResetLoadedProgress();
        SceneManager.LoadScene(NewGameLetterCinematic.SceneName);
    }

    void Continue() => SceneManager.LoadScene("LoadingScene");
}
