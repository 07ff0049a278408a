using System.Reflection;
using UnityEngine;
using UnityEngine.U2D.Animation;

// 2D Animation's GpuDeformationSystem keeps a process-global 1x1 compute buffer and never
// releases it. Unity reports it on shutdown ("1 ComputeBuffers were detected"); release it after
// skinned-mesh renderers can no longer use that binding.
public static class RenlaniaSpriteBufferLifecycle
{
    /// <summary>
    /// Null if the type or field is not found; ReleaseFallback then does nothing.
    /// </summary>
    static readonly FieldInfo Fallback =
        typeof(SpriteSkin).Assembly
            .GetType("UnityEngine.U2D.Animation.GpuDeformationSystem")
            ?.GetField("s_FallbackBuffer", BindingFlags.NonPublic | BindingFlags.Static);

    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
    static void Install()
    {
        // Removing first keeps a repeated Install from subscribing the handler twice.
        Application.quitting -= ReleaseFallback;
        Application.quitting += ReleaseFallback;
    }

    public static void ReleaseFallback()
    {
        if (!(Fallback?.GetValue(null) is ComputeBuffer buffer))
        {
            return;
        }

        // The field is cleared before Release so a later read never sees a released buffer.
        Fallback.SetValue(null, null);
        buffer.Release();
    }
}
