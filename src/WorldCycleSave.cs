/// <summary>
/// Saves and loads one JSON snapshot of the day/night cycle and weather under a single CardenSave
/// key. Read returns null when nothing is stored, parsing throws, the version is not 1, the day is
/// below 1, elapsed or day duration is NaN, infinite or negative, or any weather or forecast value
/// is outside 0 to 3. Capture records nothing unless both objects exist, weather has initialized
/// and the developer cycle is off. Write then calls CardenSave.Save anyway, so a skipped capture
/// keeps the previous snapshot on disk.
/// </summary>
public static class WorldCycleSave
{
    const string Key = "WorldCycle.v1";
    [System.Serializable] public class Snapshot
    {
        public int version = 1, day; public bool daytime;
        public float elapsed, dayDuration, nightBlend = -1;
        public int weather = 0, forecastDay = 0, forecastNight = 0;
        public bool wind;
    }

    public static Snapshot Read()
    {
        try
        {
            string text = CardenSave.GetString(Key, "");
            if (string.IsNullOrEmpty(text)) return null;
            var snapshot = UnityEngine.JsonUtility.FromJson<Snapshot>(text);
            if (snapshot == null || snapshot.version != 1 || snapshot.day < 1 ||
                float.IsNaN(snapshot.elapsed) || float.IsInfinity(snapshot.elapsed) || snapshot.elapsed < 0f ||
                float.IsNaN(snapshot.dayDuration) || float.IsInfinity(snapshot.dayDuration) || snapshot.dayDuration < 0f ||
                snapshot.weather < 0 || snapshot.weather > 3 || snapshot.forecastDay < 0 || snapshot.forecastDay > 3 ||
                snapshot.forecastNight < 0 || snapshot.forecastNight > 3)
                return null;
            return snapshot;
        }
        catch (System.Exception exception)
        {
            UnityEngine.Debug.LogWarning("Could not load world cycle: " + exception.Message);
            return null;
        }
    }
    public static void Write(lightingManager light, WeatherLogic weather)
    {
        Capture(light, weather);
        CardenSave.Save();
    }
    public static void Capture(lightingManager light, WeatherLogic weather)
    {
        if (light == null || weather == null || !weather.HasInitialized || weather.DeveloperCycleActive) return;
        var snapshot = new Snapshot
        {
            day = light.currentDay, daytime = light.isDaytime,
            elapsed = light.ElapsedDaySeconds, dayDuration = light.dayDurationInSeconds,
            nightBlend = light.NightBlend, weather = (int)weather.CurrentWeather,
            forecastDay = (int)weather.ForecastDay, forecastNight = (int)weather.ForecastNight, wind = weather.windActive
        };
        CardenSave.SetString(Key, UnityEngine.JsonUtility.ToJson(snapshot));
    }
}
