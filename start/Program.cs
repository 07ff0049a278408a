// The start: does Unity's part and no more. It registers a builder per scene that the code names,
// loads StartMenu and runs frames. Lines typed on standard input drive the keyboard and mouse:
//   press <control>   e.g. press <Keyboard>/escape   (down this frame, up the next)
//   hold <control> / release <control>
//   click <button name>   invokes that active Button's onClick
//   move <control> x [y]  sets a value control, e.g. move <Mouse>/delta 120 -40 (a delta lasts one frame)
//   type <text>           types the text into the focused input field
//   wait <frames>         runs that many frames
//   screen                prints the texts and buttons the screen shows (no frame runs)
//   quit
// Every other line runs one frame. Debug.Log prints to standard output.
using System;
using System.Globalization;
using TMPro;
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
                case "screen": Screen(); return true;
                case "press": InputDriver.Press(arg); break;
                case "hold": InputDriver.Hold(arg); break;
                case "release": InputDriver.Release(arg); break;
                case "click": Click(arg); break;
                case "move": Move(arg.Split(' ', StringSplitOptions.RemoveEmptyEntries)); break;
                case "type": Type(arg); break;
            }
            Host.Frame();
            return true;
        }

        static void Click(string name)
        {
            foreach (Button b in UnityEngine.Object.FindObjectsByType<Button>(FindObjectsSortMode.None))
                if (b.name == name && Shown(b)) { b.onClick.Invoke(); return; }
            Debug.LogWarning("Start: no active button named " + name);
        }

        static bool Shown(Button b) => b.isActiveAndEnabled && b.interactable;

        // The texts under an active canvas, with their objects' names, then the buttons a click can press.
        static void Screen()
        {
            foreach (Graphic g in UnityEngine.Object.FindObjectsByType<Graphic>(FindObjectsSortMode.None))
            {
                string text = g is TMP_Text tmp ? tmp.text : g is Text ui ? ui.text : null;
                if (string.IsNullOrWhiteSpace(text) || !g.isActiveAndEnabled) continue;
                Canvas canvas = g.GetComponentInParent<Canvas>();
                if (canvas != null && canvas.isActiveAndEnabled) Console.WriteLine("Screen: " + g.name + ": " + text);
            }
            foreach (Button b in UnityEngine.Object.FindObjectsByType<Button>(FindObjectsSortMode.None))
                if (Shown(b)) Console.WriteLine("Screen: button " + b.name);
        }

        static void Move(string[] words)
        {
            float Number(int i) => float.Parse(words[i], CultureInfo.InvariantCulture);
            if (words.Length == 2) InputDriver.SetValue(words[0], Number(1));
            else if (words.Length == 3) InputDriver.SetValue(words[0], new Vector2(Number(1), Number(2)));
            else Debug.LogWarning("Start: move <control> x [y]");
        }

        // Keyboard text entry: each character lands in the focused field, as typed.
        static void Type(string text)
        {
            foreach (TMP_InputField field in UnityEngine.Object.FindObjectsByType<TMP_InputField>(FindObjectsSortMode.None))
            {
                if (!field.isFocused) continue;
                if (!field.readOnly) foreach (char c in text) field.text += c;
                return;
            }
            Debug.LogWarning("Start: no input field has focus");
        }
    }
}
