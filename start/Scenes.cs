// The scenes that the game's code loads by name, each built as the scene file would hold it.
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

        static void BuildStartMenu() { }
        static void BuildNewGameBeginning() { }
        static void BuildLoading() { }

        // The Main scene: each part adds its objects in start/Main.<part>.cs.
        static void BuildMain()
        {
            BuildCore(); BuildStory(); BuildWorld(); BuildCards(); BuildNature(); BuildHome(); BuildBoat();
        }

        static partial void BuildCore();
        static partial void BuildStory();
        static partial void BuildWorld();
        static partial void BuildCards();
        static partial void BuildNature();
        static partial void BuildHome();
        static partial void BuildBoat();
    }
}
