/*
 * An empty component that requires a ParticleSystem and also runs in edit mode.
 */
using UnityEngine;

[ExecuteAlways]
[RequireComponent(typeof(ParticleSystem))]
public sealed class MenuAmbientParticlePreview : MonoBehaviour
{
}
