/*
 * Tracks a hunger value between minValue and maxValue and shows it by rotating an object around Z.
 * A coroutine started in Start lowers counter once per tickInterval. As counter falls, it cuts the
 * player's walk and sprint speeds and drops hunger by one on each multiple of ten. When counter
 * reaches zero, both speeds are left at 1. Awake keeps a single Instance and destroys any later
 * duplicate.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
public class HungerMeterLogic : MonoBehaviour
{
    public static HungerMeterLogic Instance { get; private set; }

    [Header("Hunger")]
    public int currentValue = 5;
    public int minValue = -3;
    public int maxValue = 5;
    public float rotationStep = 18f;

    [Header("Timer")]
    public int counter = 90;
    public float tickInterval = 1f;

    [Header("Visual")]
    public GameObject objectToRotate;

    public playerMovement PlayerMovementScript;

    void Start()
    {
        StartCoroutine(Countdown());
        RotateObject();
    }

    void Awake()
    {
        // A second copy destroys its whole GameObject, so the first Instance stays the one others
        // reach.
        if (Instance != null && Instance != this)
        {
            Destroy(gameObject);
            return;
        }

        Instance = this;
    }

    IEnumerator Countdown()
    {
        // With the defaults this runs 90 ticks of one second; if counter starts at zero or below,
        // the exhausted state applies at once.
        while (counter > 0)
        {
            yield return new WaitForSeconds(tickInterval);

            counter--;

            UpdateMovementSpeed();
            HandleHungerTicks();
        }

        ApplyExhaustedState();
    }

    void HandleHungerTicks()
    {
        // With the defaults, ticks land at 80, 70 … 0, nine in all. Hunger goes from 5 to -3 by
        // the tick at 10, and the tick at 0 is stopped by minValue.
        if (counter % 10 == 0)
        {
            DecrementValue();
            Debug.Log("Hunger tick at: " + counter);
        }
    }

    /// <summary>
    /// Runs after the decrement, so the bands are 82–89 for 3/7, 35–81 for 3/6 and 1–34 for 2/5,
    /// and counter 0 gives 1/1.
    /// </summary>
    void UpdateMovementSpeed()
    {
        if (counter <= 0)
        {
            PlayerMovementScript.walkSpeed = 1f;
            PlayerMovementScript.sprintSpeed = 1f;
        }
        else if (counter <= 34)
        {
            PlayerMovementScript.walkSpeed = 2f;
            PlayerMovementScript.sprintSpeed = 5f;
        }
        else if (counter <= 81)
        {
            PlayerMovementScript.walkSpeed = 3f;
            PlayerMovementScript.sprintSpeed = 6f;
        }
        else
        {
            PlayerMovementScript.walkSpeed = 3f;
            PlayerMovementScript.sprintSpeed = 7f;
        }
    }

    void ApplyExhaustedState()
    {
        PlayerMovementScript.walkSpeed = 1f;
        PlayerMovementScript.sprintSpeed = 1f;
        Debug.Log("Countdown finished!");
    }

    public void IncrementValue()
    {
        // The value is capped at maxValue, but the log and rotation still run when it is already
        // full.
        if (currentValue < maxValue) currentValue++;
        Debug.Log("HUNGER INCREASED TO: " + currentValue);
        RotateObject();
    }

    public void DecrementValue()
    {
        if (currentValue > minValue)
        {
            currentValue--;
            RotateObject();
        }
    }

    void RotateObject()
    {
        if (objectToRotate == null) return;

        // With rotationStep 18, a value of 5 gives 72°, 1 gives 0° and -3 gives -72°.
        float angle = (currentValue - 1) * rotationStep;
        objectToRotate.transform.rotation = Quaternion.Euler(0, 0, angle);
    }
}
