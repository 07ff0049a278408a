// The scenes that the game's code loads by name, each built as the scene file would hold it.
using System.Reflection;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityStandIn;

namespace GameStart
{
    public static partial class Scenes
    {
        public const string StartMenu = "StartMenu", NewGameBeginning = "NewGameBeginning", Loading = "LoadingScene", Main = "Main";

        public static void RegisterAll()
        {
            Host.RegisterScene(StartMenu, BuildStartMenu);
            Host.RegisterScene(NewGameBeginning, BuildNewGameBeginning);
            Host.RegisterScene(Loading, BuildLoading);
            Host.RegisterScene(Main, BuildMain);
        }

        // The title screen: New Game and Continue (shown once a game has begun).
        static void BuildStartMenu()
        {
            CoreCamera();
            CoreEventSystem(null);
            var canvas = CoreCanvas("StartMenu Canvas");
            var menu = canvas.gameObject.AddComponent<CardenStartMenu>();
            menu.newGameButton = CoreButton("NewGame", canvas.transform, "New Game");
            menu.continueButton = CoreButton("Continue", canvas.transform, "Continue");
        }

        // The opening letter on its table: envelope, letter, reading text and the Continue button.
        static void BuildNewGameBeginning()
        {
            CoreCamera();
            CoreEventSystem(null);
            var canvas = CoreCanvas("Letter Canvas");
            var letter = canvas.gameObject.AddComponent<NewGameLetterCinematic>();
            letter.letter = CoreUi("Letter", CoreUi("Table", canvas.transform).transform).transform;
            letter.opening = new AnimationClip { name = "LetterOpening" };
            letter.readingContent = CoreUi("ReadingContent", letter.letter).AddComponent<CanvasGroup>();
            letter.greetingLabel = CoreText("Greeting", letter.readingContent.transform, "");
            letter.bodyLabel = CoreText("Body", letter.readingContent.transform, "");
            letter.signatureLabel = CoreText("Signature", letter.readingContent.transform, "");
            letter.continueButton = CoreButton("LetterButton", canvas.transform, "Continue");
        }

        // The loading screen: its canvas with a progress bar and the bug animation, hidden behind
        // the blackout while Main loads.
        static void BuildLoading()
        {
            CoreCamera();
            var canvas = CoreCanvas("Loading Canvas");
            var logic = canvas.gameObject.AddComponent<LoadingSceneLogic>();
            logic.fadeGroup = canvas.gameObject.AddComponent<CanvasGroup>();
            logic.progressBar = CoreSlider("Progress", canvas.transform);
            CoreUi("Bugs", canvas.transform).AddComponent<CardenLoadingBugs>();
        }

        // Objects of the Main scene that several parts hand to their components; a part's builder sets
        // them, and the parts built after it read them.
        public static PlayerInput PlayerInput;   // core: ActionMapManager's PlayerInput
        public static Camera MainCamera;         // core
        public static Canvas HudCanvas;          // core: the screen-space HUD canvas
        public static GameObject Player;         // world: the player (playerMovement)

        // The Main scene: each part adds its objects in start/Main.<part>.cs.
        static void BuildMain()
        {
            BuildCore(); BuildWorld(); BuildCards(); BuildStory(); BuildWorldLate(); BuildNature(); BuildHome(); BuildBoat(); BuildOuting();
        }

        // Sets a private serialized field, as the scene file did.
        static void Set(object target, string field, object value) =>
            target.GetType().GetField(field, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public).SetValue(target, value);

        static partial void BuildCore();
        static partial void BuildStory();
        static partial void BuildWorld();
        static partial void BuildWorldLate();
        static partial void BuildCards();
        static partial void BuildNature();
        static partial void BuildHome();
        static partial void BuildBoat();
        static partial void BuildOuting();
    }
}
