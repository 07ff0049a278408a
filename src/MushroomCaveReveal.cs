/*
 * Plays a short camera reveal over a set of mushroom positions. Play saves and disables player
 * movement and looking, hides the HUD, turns on the Cinemachine shot and starts the Hold
 * coroutine. Hold waits for the camera to arrive, spawns glowing particle emitters over each
 * mushroom, and pulses their shared material for HoldSeconds of unscaled time. It then turns the
 * shot off, waits again and calls Stop. Stop does all the teardown: it restores the saved control
 * flags and HUD, disposes the blend helpers and destroys the spawned objects and material. Play,
 * Hold and OnDisable all end a reveal through it.
 */
using Unity.Cinemachine;
using UnityEngine;

public sealed class MushroomCaveReveal : MonoBehaviour
{
    public const float HoldSeconds = 2f;

    [SerializeField] private CinemachineCamera shot;
    [SerializeField] private Transform[] mushrooms;

    private Coroutine routine;
    private GameObject effect;
    private Material material;
    private RevealCameraBlend blend;
    private TerrainSafeCameraBlend terrainBlend;
    private bool canMove, canLook, ownsControls;

    public bool IsShowing => routine != null;

    public void Play()
    {
        // Any earlier run has to be cleared first because the control flags are captured below;
        // without this, a second Play would save the already-disabled values and never restore
        // movement.
        Stop();
        if (shot == null || mushrooms == null || mushrooms.Length == 0) return;

        blend = new RevealCameraBlend(shot, .8f, 1f);
        terrainBlend = new TerrainSafeCameraBlend(shot, 1f, 1f, 0f, false);
        var movement = playerMovement.Instance;
        if (movement != null)
        {
            canMove = movement.CanMove;
            canLook = movement.CanLook;
            // Stop writes the flags back only when they were captured here, so a missing player
            // singleton leaves them untouched.
            ownsControls = true;
            movement.CanMove = movement.CanLook = false;
        }
        HUDLogic.Instance?.HideAllHUD();
        shot.gameObject.SetActive(true);
        routine = StartCoroutine(Hold());
    }

    private System.Collections.IEnumerator Hold()
    {
        yield return RevealCameraBlend.WaitForArrival(shot);
        // routine is cleared before Stop so that Stop does not call StopCoroutine on this
        // coroutine while it is running.
        if (!RevealCameraBlend.HasArrived(shot)) { routine = null; Stop(); yield break; }
        CreateEffect();
        float end = Time.unscaledTime + HoldSeconds;
        while (Time.unscaledTime < end)
        {
            if (material != null)
                material.SetColor("_Tint", new Color(1f, 0.97f, 0.72f, .45f + .25f * Mathf.Sin((Time.unscaledTime - end) * Mathf.PI * 2f)));
            yield return null;
        }
        shot.gameObject.SetActive(false);
        yield return RevealCameraBlend.Wait(shot);
        routine = null;
        Stop();
    }

    private void CreateEffect()
    {
        var shader = Resources.Load<Shader>("CardenPlacementIndicator");
        // If the shader cannot be loaded no particles are made, but Hold still runs its full
        // timing.
        if (shader == null) return;
        // This material is created here and shared by every emitter, so Stop destroys it
        // explicitly.
        material = new Material(shader) { name = "Mushroom hint pale glow" };
        material.SetFloat("_SoftParticle", 1f);
        material.SetColor("_Tint", new Color(1f, .97f, .72f, .6f));

        effect = new GameObject("Mushroom cave hint particles");
        foreach (var item in mushrooms)
        {
            if (item == null) continue;
            var emitter = new GameObject("Mushroom glow");
            emitter.transform.SetParent(effect.transform, false);
            emitter.transform.position = item.position + Vector3.up * .2f;
            var particles = emitter.AddComponent<ParticleSystem>();
            particles.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            var main = particles.main;
            main.playOnAwake = false;
            // Unscaled time matches the Hold loop, so particles keep moving when the game time
            // scale is zero.
            main.useUnscaledTime = true;
            main.startLifetime = 1.2f;
            main.startSpeed = .12f;
            main.startSize = new ParticleSystem.MinMaxCurve(.12f, .28f);
            main.maxParticles = 32;
            var emission = particles.emission;
            emission.rateOverTime = 16f;
            var shape = particles.shape;
            shape.shapeType = ParticleSystemShapeType.Circle;
            shape.radius = 1.1f;
            // A -90 degree X rotation lays the circle, which emits in its local XY plane, flat
            // around the mushroom.
            shape.rotation = new Vector3(-90f, 0, 0);
            var color = particles.colorOverLifetime;
            color.enabled = true;
            var gradient = new Gradient();
            gradient.SetKeys(
                new[] { new GradientColorKey(Color.white, 0), new GradientColorKey(Color.white, 1) },
                new[] { new GradientAlphaKey(0, 0), new GradientAlphaKey(1, .25f), new GradientAlphaKey(0, 1) });
            color.color = gradient;
            var renderer = particles.GetComponent<ParticleSystemRenderer>();
            renderer.sharedMaterial = material;
            renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            renderer.receiveShadows = false;
            // Prewarming half a second means particles are already in the air when the hint
            // appears.
            particles.Simulate(.5f, true, true);
            particles.Play();
        }
    }

    public void Stop()
    {
        // Stop can run repeatedly, since every step checks for null or the ownsControls flag
        // before acting.
        if (routine != null) StopCoroutine(routine);
        routine = null;
        if (shot != null) shot.gameObject.SetActive(false);
        terrainBlend?.Dispose();
        terrainBlend = null;
        blend?.Dispose();
        blend = null;
        if (ownsControls)
        {
            if (playerMovement.Instance != null)
            {
                playerMovement.Instance.CanMove = canMove;
                playerMovement.Instance.CanLook = canLook;
            }
            HUDLogic.Instance?.ShowAllHUD();
            ownsControls = false;
        }
        // effect is the parent of every emitter, so destroying it removes all the particle systems
        // at once.
        if (effect != null) Destroy(effect);
        if (material != null) Destroy(material);
        effect = null;
        material = null;
    }

    /// <summary>
    /// Disabling the component mid-reveal still hands controls and the HUD back to the player.
    /// </summary>
    private void OnDisable() => Stop();
}
