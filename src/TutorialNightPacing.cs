/*
 * Speeds up the day clock while the tutorial waits for night, so the rest of the day takes at most
 * MaximumWaitSeconds. A saved state moves from 0 (idle) to 1 (boosting in daytime) to 2 (done once
 * it is night), and the speed picked on entering state 1 is saved with it so it survives loads.
 */
using UnityEngine;

public static class TutorialNightPacing
{
    public const string SaveKey = "Tutorial.WaitForNight.SpeedBoost.v1";
    public const string ClockSpeedKey = "Tutorial.WaitForNight.ClockSpeed.v2";
    public const float MaximumWaitSeconds = 300f;

    public static int NextState(int state, bool waitQuestVisible, bool daytime)
    {
        // States only move forward; state 0 skips straight to 2 if the quest appears at night.
        if (state == 1 && !daytime) return 2;
        if (state == 0 && waitQuestVisible) return daytime ? 1 : 2;
        return state;
    }

    public static float Speed(int state, bool daytime, float remainingAtStart)
        => state == 1 && daytime ? Mathf.Max(1f, remainingAtStart / MaximumWaitSeconds) : 1f;

    public static bool IsActive(bool daytime) => daytime && CardenSave.GetInt(SaveKey) == 1;

    public static float CurrentSpeed(bool daytime)
    {
        if (!IsActive(daytime)) return 1f;
        float speed = CardenSave.GetFloat(ClockSpeedKey);
        // A stored speed below 1 counts as unset and is recomputed from the time left now, then
        // saved.
        if (speed >= 1f) return speed;
        var cycle = lightingManager.Instance;
        // Without a lighting manager the fallback time gives a speed of 1.
        float remaining = cycle != null ? cycle.dayDurationInSeconds - cycle.ElapsedDaySeconds : MaximumWaitSeconds;
        speed = Speed(1, true, remaining);
        CardenSave.SetFloat(ClockSpeedKey, speed);
        CardenSave.RequestCheckpoint();
        return speed;
    }

    public static void Update(bool waitQuestVisible, bool daytime)
    {
        int old = CardenSave.GetInt(SaveKey), next = NextState(old, waitQuestVisible, daytime);
        // Nothing is written unless the state changes, so calling this every frame does not spam
        // checkpoints.
        if (old == next) return;
        CardenSave.SetInt(SaveKey, next);
        if (next == 1)
        {
            var cycle = lightingManager.Instance;
            float remaining = cycle != null ? cycle.dayDurationInSeconds - cycle.ElapsedDaySeconds : MaximumWaitSeconds;
            CardenSave.SetFloat(ClockSpeedKey, Speed(next, daytime, remaining));
        }
        CardenSave.RequestCheckpoint();
    }
}
