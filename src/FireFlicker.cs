/*
 * Makes a Light's intensity flicker: every flickerSpeed seconds a new random target between
 * minIntensity and maxIntensity is picked, and each frame the current intensity eases toward it.
 */
using TMPro;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

public class FireFlicker : MonoBehaviour
{
    [Header("Intensity Settings")]
    public float minIntensity = 1.5f; 
    public float maxIntensity = 3.0f;

    [Header("Flicker Speed")]
    public float flickerSpeed = 0.1f; 

    private Light fireLight;
    private float targetIntensity;
    private float timer;

    void Awake()
    {
        fireLight = GetComponent<Light>();
    }

    void Update()
    {
        timer -= Time.deltaTime;

        if (timer <= 0)
        {
            targetIntensity = Random.Range(minIntensity, maxIntensity);
            timer = flickerSpeed;
        }

        // Each frame closes deltaTime × 10 of the remaining gap, about one sixth of it at 60 fps.
        fireLight.intensity = Mathf.Lerp(fireLight.intensity, targetIntensity, Time.deltaTime * 10f);
    }
}
