using UnityEngine;

namespace RenneLio.SoundShapes
{
    /// <summary>Wrappers around Unity object APIs used by the SoundShapes components.</summary>
    public static class SoundShapesCompat
    {
        /// <summary>Returns a key identifying the object for the current session.</summary>
        public static string StableKey(Object o)
        {
            // o must not be null. The key is session-scoped, so never persist it.
            return o.GetEntityId().ToString();
        }

        /// <summary>Finds all loaded objects of type T, optionally including inactive ones.</summary>
        public static T[] FindObjects<T>(bool includeInactive = false) where T : Object
        {
            // Scans every loaded object on each call, so avoid calling it per frame.
            return Object.FindObjectsByType<T>(includeInactive ? FindObjectsInactive.Include : FindObjectsInactive.Exclude);
        }
    }
}
