// Stand-in for UnityEngine (core module): plain replacement so the game's scripts run without Unity.
using System;
using UnityStandIn;

namespace UnityEngine
{
    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject => (T)CreateInstance(typeof(T));
        public static ScriptableObject CreateInstance(Type type)
        {
            ScriptableObject so;
            try { so = (ScriptableObject)Activator.CreateInstance(type, true); }
            catch (System.Reflection.TargetInvocationException e) { throw e.InnerException; }
            so.StandInCreated();
            return so;
        }
        internal void StandInCreated() { Host.Send(this, "Awake"); Host.Send(this, "OnEnable"); }
        internal override void StandInDestroy() { Host.Send(this, "OnDisable"); Host.Send(this, "OnDestroy"); MarkDead(); }
    }
}
