// Stand-in for UnityEngine (core module): plain replacement so the game's scripts run without Unity.
using System;

namespace UnityEngine
{
    public class UnityException : Exception
    {
        public UnityException() { }
        public UnityException(string message) : base(message) { }
    }
}
