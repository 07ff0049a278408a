// Stand-in for UnityEngine (core module): plain replacement so the game's scripts run without Unity.
using System;

namespace UnityEngine
{
    /// Identifier of an object (Unity 6's GetEntityId()).
    public readonly struct EntityId : IEquatable<EntityId>
    {
        readonly int m_value;
        internal EntityId(int value) { m_value = value; }
        public bool Equals(EntityId other) => m_value == other.m_value;
        public override bool Equals(object obj) => obj is EntityId e && Equals(e);
        public override int GetHashCode() => m_value;
        public override string ToString() => m_value.ToString();
        public static bool operator ==(EntityId a, EntityId b) => a.m_value == b.m_value;
        public static bool operator !=(EntityId a, EntityId b) => a.m_value != b.m_value;
    }
}
