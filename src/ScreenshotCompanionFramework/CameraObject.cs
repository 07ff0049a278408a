/*
 * Serializable entry pairing a camera GameObject with a KeyCode hotkey, plus a deleteQuestion flag
 * hidden from the Inspector.
 */
using System;
using UnityEngine;

namespace ScreenshotCompanionFramework
{
    [Serializable]
    public class CameraObject
    {
        public GameObject cam;

        [HideInInspector]
        public bool deleteQuestion = false;

        public KeyCode hotkey;
    }
}
