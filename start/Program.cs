// The start: does Unity's part and no more. It registers a builder per scene that the code names,
// loads StartMenu and runs frames. Lines typed on standard input drive the keyboard and mouse:
//   press <control>   e.g. press <Keyboard>/escape   (down this frame, up the next)
//   hold <control> / release <control>
//   click <button name>   invokes that active Button's onClick
//   move <control> x [y]  sets a value control, e.g. move <Mouse>/delta 120 -40 (a delta lasts one frame)
//   type <text>           types the text into the focused input field
//   wait <frames>         runs that many frames
//   screen                prints the texts and buttons the screen shows, the sounds heard and the view (no frame runs)
//   quit
// Every other line runs one frame. Debug.Log prints to standard output.
using System;
using System.Globalization;
using System.Linq;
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

        // The texts shown under an active canvas, with their objects' names, then the buttons a click can
        // press; the sounds playing and those played since the last look; the player's view.
        static void Screen()
        {
            foreach (Graphic g in UnityEngine.Object.FindObjectsByType<Graphic>(FindObjectsSortMode.None))
            {
                string text = g is TMP_Text tmp ? tmp.text : g is Text ui ? ui.text : null;
                if (!string.IsNullOrWhiteSpace(text) && Visible(g)) Console.WriteLine("Screen: " + g.name + ": " + text);
            }
            foreach (Button b in UnityEngine.Object.FindObjectsByType<Button>(FindObjectsSortMode.None))
                if (Shown(b)) Console.WriteLine("Screen: button " + b.name);
            foreach (AudioSource s in UnityEngine.Object.FindObjectsByType<AudioSource>(FindObjectsSortMode.None))
                if (s.isActiveAndEnabled && s.isPlayingClip && !s.mute && s.volume > 0f && !AudioListener.pause)
                    Console.WriteLine("Screen: sound " + s.name + ": " + s.clip.name + (s.loop ? " (loop)" : ""));
            var played = AudioSource.TakePlayed();
            foreach (var (source, clip) in played.Distinct())
            {
                int times = played.Count(p => p == (source, clip));
                Console.WriteLine("Screen: played " + source + ": " + clip + (times > 1 ? " (" + times + " times)" : ""));
            }
            View();
        }

        // Drawn as Unity would: active under an active canvas, not faded out (by the canvas groups above
        // it or its renderer), and nothing between it and its canvas scaled to nothing.
        static bool Visible(Graphic g)
        {
            Canvas canvas = g.GetComponentInParent<Canvas>();
            if (!g.isActiveAndEnabled || canvas == null || !canvas.isActiveAndEnabled || g.canvasRenderer.GetInheritedAlpha() <= 0f) return false;
            for (Transform t = g.transform; t != null && t != canvas.transform; t = t.parent)
                if (t.localScale.x == 0f || t.localScale.y == 0f) return false;
            return true;
        }

        // Where the player stands, which way the view faces (0 is north, +z; 90 east) and what lies under the crosshair.
        static void View()
        {
            Camera camera = Camera.main;
            if (Scenes.Player == null || camera == null) return;
            Vector3 at = Scenes.Player.transform.position, ahead = camera.transform.forward;
            float heading = Mathf.Round(Mathf.Atan2(ahead.x, ahead.z) * Mathf.Rad2Deg + 360f) % 360f, pitch = Mathf.Round((float)Math.Asin(Mathf.Clamp(ahead.y, -1f, 1f)) * Mathf.Rad2Deg) + 0f;
            string on = Physics.Raycast(camera.transform.position, ahead, out RaycastHit hit, camera.farClipPlane, Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore)
                ? FormattableString.Invariant($"{hit.collider.name} {hit.distance:0.0} m away") : "nothing";
            Console.WriteLine(FormattableString.Invariant($"Screen: view at {at.x:0.0} {at.y:0.0} {at.z:0.0}, heading {heading:0}, pitch {pitch:0}, looking at {on}"));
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
