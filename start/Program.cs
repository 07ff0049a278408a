// The start: does Unity's part and no more. It registers a builder per scene that the code names,
// loads StartMenu and runs frames. Lines typed on standard input drive the keyboard and mouse:
//   press <control>   e.g. press <Keyboard>/escape   (down this frame, up the next)
//   hold <control> / release <control>
//   click <button name>   invokes that active Button's onClick
//   wait <frames>         runs that many frames
//   quit
// Every other line runs one frame. Debug.Log prints to standard output.
using System;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using UnityStandIn;

namespace GameStart
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            Scenes.RegisterAll();
            SceneManager.sceneLoaded += (scene, mode) => Debug.Log("Start: scene " + scene.name + " loaded");
            Host.Boot(Scenes.StartMenu);
            string line;
            while (!Application.QuitRequested && (line = Console.ReadLine()) != null)
                if (!Command(line.Trim())) break;
            Host.Broadcast("OnApplicationQuit");
            Debug.Log("Start: quit after frame " + Time.frameCount);
        }

        // Carries out one typed line; false ends the run.
        public static bool Command(string line)
        {
            string[] words = line.Split(' ', 2, StringSplitOptions.RemoveEmptyEntries);
            string verb = words.Length > 0 ? words[0].ToLowerInvariant() : "";
            string arg = words.Length > 1 ? words[1].Trim() : "";
            switch (verb)
            {
                case "quit": return false;
                case "wait": Host.Run(int.TryParse(arg, out int n) ? n : 1); return true;
                case "press": InputDriver.Press(arg); break;
                case "hold": InputDriver.Hold(arg); break;
                case "release": InputDriver.Release(arg); break;
                case "click": Click(arg); break;
            }
            Host.Frame();
            return true;
        }

        static void Click(string name)
        {
            foreach (Button b in UnityEngine.Object.FindObjectsByType<Button>(FindObjectsSortMode.None))
                if (b.name == name && b.isActiveAndEnabled && b.interactable) { b.onClick.Invoke(); return; }
            Debug.LogWarning("Start: no active button named " + name);
        }
    }
}
