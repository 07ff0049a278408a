/*
 * Runs a loading scene that hides its own canvases, CardenLoadingBugs components and camera
 * backgrounds, shows a persistent black overlay, then loads "Main" asynchronously one frame later.
 * The overlay lives across the scene change through DontDestroyOnLoad and raises the background
 * loading priority while it exists. When "Main" arrives, it waits for the main camera and the
 * HUDLogic, ToolSystem and ActionMapManager singletons to be active for two consecutive frames,
 * then fades out and destroys itself. The static current field keeps a second Show call from
 * creating another overlay until the first one is destroyed.
 */
using System.Collections;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

public class LoadingSceneLogic : MonoBehaviour
{
    public Slider progressBar;
    public float fadeDuration = 0.5f;
    public CanvasGroup fadeGroup;

    void Awake()
    {
        // Walks every root object of this component's own scene, including inactive children, so
        // nothing from the loading scene draws under the overlay.
        foreach (GameObject rootObject in gameObject.scene.GetRootGameObjects())
        {
            foreach (Canvas canvas in rootObject.GetComponentsInChildren<Canvas>(true))
                canvas.enabled = false;
            foreach (CardenLoadingBugs bugs in rootObject.GetComponentsInChildren<CardenLoadingBugs>(true))
                bugs.enabled = false;
            foreach (Camera camera in rootObject.GetComponentsInChildren<Camera>(true))
            {
                camera.clearFlags = CameraClearFlags.SolidColor;
                camera.backgroundColor = Color.black;
            }
        }

        if (fadeGroup != null)
            fadeGroup.alpha = 0f;
        // Raises the overlay before the first frame of the loading scene renders.
        RenlaniaLoadingBlackout.Show();
    }

    IEnumerator Start()
    {
        // Start waits one frame before starting the load, so the blacked-out cameras and the
        // overlay get a frame first.
        yield return null;
        AsyncOperation load = SceneManager.LoadSceneAsync("Main");
        // LoadSceneAsync can return null when the scene cannot be loaded, so yielding on the
        // operation only happens when one exists.
        if (load != null)
            yield return load;
    }
}

public sealed class RenlaniaLoadingBlackout : MonoBehaviour
{
    static RenlaniaLoadingBlackout current;
    CanvasGroup opacity;
    ThreadPriority previousLoadingPriority;

    public static void Show()
    {
        // While an overlay already exists, a call does nothing, so the loading priority is saved
        // only once.
        if (current != null) return;

        GameObject root = new GameObject("Seamless Loading Blackout",
            typeof(RectTransform), typeof(Canvas), typeof(CanvasGroup));
        // Keeps the overlay alive through the single-mode load of "Main", which unloads the
        // loading scene.
        DontDestroyOnLoad(root);

        Canvas canvas = root.GetComponent<Canvas>();
        canvas.renderMode = RenderMode.ScreenSpaceOverlay;
        // short.MaxValue (32767) puts this overlay canvas in front of any other screen-space
        // overlay canvas with a lower sorting order.
        canvas.sortingOrder = short.MaxValue;

        GameObject panel = new GameObject("Black", typeof(RectTransform), typeof(Image));
        panel.transform.SetParent(root.transform, false);
        Image black = panel.GetComponent<Image>();
        black.color = Color.black;
        // The image does not take pointer raycasts.
        black.raycastTarget = false;
        RectTransform rect = black.rectTransform;
        rect.anchorMin = Vector2.zero;
        rect.anchorMax = Vector2.one;
        rect.offsetMin = rect.offsetMax = Vector2.zero;

        // AddComponent runs OnEnable at once, so the priority is raised and sceneLoaded is
        // subscribed before Show returns.
        current = root.AddComponent<RenlaniaLoadingBlackout>();
        current.opacity = root.GetComponent<CanvasGroup>();
    }

    void OnEnable()
    {
        // The saved priority is restored in OnDestroy.
        previousLoadingPriority = Application.backgroundLoadingPriority;
        Application.backgroundLoadingPriority = ThreadPriority.High;
        SceneManager.sceneLoaded += OnSceneLoaded;
    }

    void OnSceneLoaded(Scene scene, LoadSceneMode mode)
    {
        // "Main" starts the guarded release; "LoadingScene" keeps the overlay; any other scene
        // removes it at once.
        if (scene.name == "Main")
            StartCoroutine(ReleaseWhenReady(scene));
        else if (scene.name != "LoadingScene")
            Destroy(gameObject);
    }

    IEnumerator ReleaseWhenReady(Scene scene)
    {
        // Waits two frames before checking anything.
        yield return null;
        yield return null;

        // When BoatWakeUpIntro.BlocksConversation is true, the overlay is removed immediately,
        // without the readiness wait or the fade.
        if (BoatWakeUpIntro.BlocksConversation)
        {
            Destroy(gameObject);
            yield break;
        }

        // Wait for the active gameplay scene and its camera/HUD services to settle
        // so the shield cannot disappear over a partially initialized frame.
        int readyFrames = 0;
        while (readyFrames < 2)
        {
            Camera mainCamera = Camera.main;
            bool ready = scene.isLoaded
                && mainCamera != null
                && mainCamera.isActiveAndEnabled
                && HUDLogic.Instance != null && HUDLogic.Instance.isActiveAndEnabled
                && ToolSystem.Instance != null && ToolSystem.Instance.isActiveAndEnabled
                && ActionMapManager.Instance != null && ActionMapManager.Instance.isActiveAndEnabled
                ;
            // A single unready frame resets the count: ready, not ready, ready, ready gives 1, 0,
            // 1, 2 and ends the loop.
            readyFrames = ready ? readyFrames + 1 : 0;
            yield return null;
        }

        const float releaseFadeTime = 0.20f;
        // Unscaled time lets the fade finish even when timeScale is zero. At time 0.1 the ratio is
        // 0.5, SmoothStep gives 0.5, so alpha is 0.5.
        for (float time = 0f; time < releaseFadeTime; time += Time.unscaledDeltaTime)
        {
            opacity.alpha = 1f - Mathf.SmoothStep(0f, 1f, time / releaseFadeTime);
            yield return null;
        }
        Destroy(gameObject);
    }

    void OnDestroy()
    {
        SceneManager.sceneLoaded -= OnSceneLoaded;
        // Only the instance Show registered restores the priority and clears current; any other
        // instance just unsubscribes.
        if (current != this) return;
        Application.backgroundLoadingPriority = previousLoadingPriority;
        current = null;
    }
}
