// Stand-in for UnityEngine (core module): plain replacement so the game's scripts run without Unity.
namespace UnityEngine
{
    public enum PrimitiveType { Sphere, Capsule, Cylinder, Cube, Plane, Quad }
}
