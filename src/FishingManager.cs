/*
 * Runs one scene-wide fishing session through a state enum. A registered rod enables a held cast,
 * which sweeps the launch velocity until release throws a rigidbody bobber. A bobber landing in a
 * zone's water costs durability and starts a wait coroutine, which locks a catch through
 * FishingCatchSelector and moves to Nibbling. From Nibbling, reel input can spook the fish, set
 * the hook with a single escape roll, or, once canReelFish is true, lead CompleteCatch into Caught
 * and the reveal menu. Per-cast flags are cleared by BeginHoldCast and ResetBobber, and
 * ResetBobber stops every coroutine on this component. When durability reaches zero, a rod-break
 * sequence is queued and plays on the next reset.
 */
using System.Collections;
using System.Text;
using UnityEngine.UI;
using System.Collections.Generic;
using UnityEngine;

// Manages the complete fish catch loop: cast -> wait -> nibble / reel -> caught,
// including the water-exit guard, rod-durability cost, catchable fish selection
// from the fish catalogue, the fish-flee / line-break escape rolls, and the
// displayed fishing status.
public class FishingManager : MonoBehaviour
{
    /// <summary>
    /// Passed as a filter flag to fish.CanCatch and FishingCatchSelector.Select, and printed in the
    /// diagnostics.
    /// </summary>
    [Header("Catch Rules")]
    public bool demoOnly = true;
    /// <summary>
    /// Handed to the catch selector as a 0–1 chance. The diagnostics print it as a whole percent,
    /// so 0.2 shows as "20%".
    /// </summary>
    [Range(0f, 1f)]
    public float junkChance = 0.2f;
    private const bool EnableFishingDebugLogs = false;
    /// <summary>
    /// The latest status text. It is set at cast start, at water landing, on a bite and on reset,
    /// and by every ShowFishingFeedback call, throttled or not.
    /// </summary>
    public string FishingStatus { get; private set; } = "Ready";

    /// <summary>
    /// The status always updates, but the popup is limited to one per 5 unscaled seconds. A second
    /// message 2 seconds after the first only changes FishingStatus. Unscaled time keeps the limit
    /// working while the time scale is changed.
    /// </summary>
    public void ShowFishingFeedback(string message)
    {
        FishingStatus = message;

        if (Time.unscaledTime < nextFishingFeedback)
            return;

        nextFishingFeedback = Time.unscaledTime + 5f;

        if (NotificationManager.Instance != null)
            NotificationManager.Instance.InstantiatePrefab(message, null);
    }

    public void AppendFishingDiagnostics(StringBuilder text)
    {
        // Missing lighting or weather managers default to daytime and Clear, the same defaults
        // BobberWaitRoutine uses, so the listed fish match what the selector is given.
        bool daytime = (lightingManager.Instance == null || lightingManager.Instance.isDaytime);
        var weather = (WeatherLogic.Instance != null) ? WeatherLogic.Instance.CurrentWeather : WeatherLogic.WeatherType.Clear;
        text.Append("Area: ").AppendLine(ActiveFishingZone != null ? ActiveFishingZone.name + " / " + ActiveFishingZone.habitat : "No cast in water");
        text.Append(daytime ? "Day" : "Night").Append(" | ").Append(weather).Append(" | Demo: ").Append(demoOnly);
        text.Append("\nState: ").Append(CurrentState).Append("\nStatus: ").Append(FishingStatus);
        text.Append("\nLocked catch: ").Append(LockedCatch != null ? LockedCatch.collectibleName : "None");
        text.Append("\nDurability spent: ").Append(LastRodDurabilityLoss).Append(" | Junk: ").Append((junkChance * 100f).ToString("F0")).Append('%');

        // Fish are listed only while a zone is active, meaning from water landing until the next
        // reset.
        if (ActiveFishingZone != null && catchCatalog != null && catchCatalog.fishList != null)
        {
            foreach (var fish in catchCatalog.fishList)
            {
                // Each catchable fish shows "junk" or its rarity, plus its weather-adjusted catch
                // weight with no decimals.
                if (fish != null && fish.CanCatch(ActiveFishingZone.habitat, daytime, weather, demoOnly))
                    text.Append("\n").Append(fish.collectibleName).Append(" | ")
                        .Append(fish.IsJunk ? "junk" : fish.rarity.ToString())
                        .Append(" weight ").Append(fish.CatchWeight(weather).ToString("F0"));
            }
        }
    }

    /// <summary>
    /// Spawns a single ripple effect. It uses the first bait prefab whose BobberController has a
    /// rippleFX, then returns.
    /// </summary>
    public void PlayRefillRipple(Vector3 point)
    {
        if (baitPrefabs == null)
            return;

        foreach (GameObject bait in baitPrefabs)
        {
            if (bait == null)
                continue;

            BobberController bobber = bait.GetComponentInChildren<BobberController>(true);
            if (bobber == null || bobber.rippleFX == null)
                continue;

            // The ripple is raised 0.01 units above the given point.
            GameObject ripple = Instantiate(bobber.rippleFX, point + Vector3.up * 0.01f, Quaternion.identity);
            float lifetime = 1f;
            // Particle loops are switched off so the effect ends. Its lifetime is the longest
            // startDelay + duration + startLifetime across all systems, at least 1 second. For
            // example, delay 0, duration 0.8 and lifetime 0.5 give 1.3, so the object is destroyed
            // at 1.4 seconds.
            foreach (ParticleSystem particles in ripple.GetComponentsInChildren<ParticleSystem>(true))
            {
                ParticleSystem.MainModule main = particles.main;
                main.loop = false;
                lifetime = Mathf.Max(lifetime, main.startDelay.constantMax + main.duration + main.startLifetime.constantMax);
            }

            Destroy(ripple, lifetime + 0.1f);
            return;
        }
    }

    /// <summary>
    /// Becomes true in TryRevealCatch, and is cleared by CompleteCatch and ClearFishingSession.
    /// </summary>
    public bool CatchRevealed => catchRevealed;
    /// <summary>
    /// Adds up the durability points actually removed during this cast, capped by what the rod had
    /// left. BeginHoldCast sets it back to 0.
    /// </summary>
    public int LastRodDurabilityLoss { get; private set; }
    // Decision-support diagnostics.
    public bool LastFishEscapeRiskFlag { get; private set; }          // the 1-in-5 flee check hit
    public bool LastFishFled { get; private set; }                    // the 1-in-10 break actually resolved
    public bool LastNibbleSpooked { get; private set; }               // player YANKED during nibble (1-in-3)
    public bool LastSpookedFishWillRetry { get; private set; }        // spooked fish will nibble again (1-in-2 retry)

    /// <summary>The fish committed to this cast (already enforced against the zone's habitat).</summary>
    public FishVarietiesManager LockedCatch { get; private set; }

    /// <summary>
    /// Set when the bobber lands inside a zone's water. Cleared at cast start and in ResetBobber.
    /// </summary>
    public FishingWaterZone ActiveFishingZone { get; private set; }

    /// <summary>
    /// Casting is a SURFACE action: blocks a cast while the player is still
    /// standing in the water.
    /// </summary>
    private bool CanStartFishingHere()
    {
        // A missing player instance also blocks casting.
        playerMovement player = playerMovement.Instance;
        return (player != null) && !player.isInWater;
    }

    // ---------------------------
    // Fields
    // ---------------------------

    private const float RodAssignRetryInterval = 0.5f; // retry cadence while rod/bar refs are missing
    /// <summary>
    /// Counts down in Update only while the rod or bar reference is missing. It starts at 0, so the
    /// first such frame retries at once.
    /// </summary>
    private float rodAssignRetryTimer = 0f;
    /// <summary>
    /// Limits the missing-bar warning to a single log.
    /// </summary>
    private bool warnedMissingCastPowerBar = false;

    private bool catchRevealed = false;
    private float reelStartedAt = -1f;
    /// <summary>
    /// True from the first accepted reel press until DestroyBobber. It gates fight-time wear, the
    /// struggle kicks and the one-time escape roll.
    /// </summary>
    private bool hookSet = false;
    /// <summary>
    /// Unscaled time of the next bobber struggle kick while hooked.
    /// </summary>
    private float nextFishStruggleTime = 0f;
    /// <summary>
    /// CompleteCatch saves the player's CanLook and turns it off. ClearFishingSession restores the
    /// saved value only when this flag shows the manager took the lock.
    /// </summary>
    private bool ownsLookLock = false;
    private bool previousCanLook = false;
    /// <summary>
    /// Scaled seconds spent in Reeling with the hook set during this cast. Wear is derived from it.
    /// </summary>
    private float fightElapsedSeconds = 0f;
    /// <summary>
    /// Wear points already charged for this fight, so each ChargeFightWear bills only the increase.
    /// </summary>
    private int paidFightWear = 0;

    public Sprite reelCard;
    public Image heldCard;
    public Sprite FishingRodSprite;
    public FishingRod FishingRodScript;
    public GameObject FishRevealMenu;
    public Animator FishRevealAnim;
    /// <summary>
    /// Catching needs this to be true. This class only clears it: on spook, flee, catch and reset.
    /// </summary>
    public bool canReelFish = false;
    /// <summary>
    /// Makes ApplyCatchDurabilityLoss charge once per hook.
    /// </summary>
    private bool catchDurabilityApplied = false;
    /// <summary>
    /// Set when durability hits zero. The break sequence waits for ResetBobber or FullResetFishing,
    /// so it never cuts into an active cast.
    /// </summary>
    private bool pendingRodBreak = false;
    /// <summary>
    /// Blocks a second break sequence while the effect is playing.
    /// </summary>
    private bool rodBreakInProgress = false;
    /// <summary>
    /// Allows at most one fish-escape roll per cast. Later calls reuse LastFishFled.
    /// </summary>
    private bool fishEscapeRollResolved = false;
    /// <summary>
    /// Allows one spook roll per press during the premature nibble window. EndReelInput clears it
    /// so the next press rolls again.
    /// </summary>
    private bool prematurePullResolved = false;
    private bool waitingReelHeld = false;
    private Coroutine waitingReelCoroutine;
    /// <summary>
    /// Charged once per cast, when the bobber lands in valid water.
    /// </summary>
    private const int castDurabilityCost = 1;
    /// <summary>
    /// With these defaults, every 5 seconds of reeling costs one point, up to 3 points per fight.
    /// </summary>
    private const float reelSecondsPerDurabilityPoint = 5f;
    private const int maxReelDurabilityCost = 3;
    /// <summary>
    /// Unscaled time before which popups are suppressed. It starts at 0, so the first message
    /// always shows.
    /// </summary>
    private float nextFishingFeedback;
    [HideInInspector] public float normalizedCastPower;
    /// <summary>
    /// Idle means no rod, and Equipped means a rod with nothing out. Lost is a short transitional
    /// state used while a fleeing or spooked fish plays out before reset.
    /// </summary>
    public enum FishingState
    {
        Idle,
        Equipped,
        Casting,
        Waiting,
        Nibbling,
        Reeling,
        Caught,
        Lost
    }

    

    /// <summary>
    /// Singleton set in Awake. Later duplicates destroy their own GameObject.
    /// </summary>
    public static FishingManager Instance { get; private set; }

    /// <summary>
    /// Its fishList feeds both catch selection and diagnostics. A null catalogue or list is passed
    /// on as null.
    /// </summary>
    public FishRevealSystem catchCatalog;

    [Header("Prefabs")]
    public GameObject fishingRodPrefab;
    /// <summary>
    /// Element 0 is the prefab thrown as the bobber. PlayRefillRipple scans all elements for a
    /// ripple.
    /// </summary>
    public GameObject[] baitPrefabs;
    public GameObject splashFX;
    /// <summary>
    /// Turned on at a nibble, and off on spook, catch and reset.
    /// </summary>
    public GameObject nibbleFX;
    public Material nibbleFishMaterial;

    // Cast power
    public float currentCastVelocity = 0f;

    [Header("References")]
    [HideInInspector] public FishingRod currentRod;
    /// <summary>
    /// HoldCastTimer writes its value on a 0–100 scale.
    /// </summary>
    public Slider castPowerBar;
    /// <summary>
    /// Found lazily by CacheCastPowerFill. Nulling it forces a new search.
    /// </summary>
    private Image castPowerFill;
    [Header("Cast Power Colors")]
    [SerializeField] private Color lowPowerColor = new Color32(72, 166, 255, 255);
    [SerializeField] private Color mediumPowerColor = new Color32(255, 215, 64, 255);
    [SerializeField] private Color highPowerColor = new Color32(255, 78, 66, 255);
    /// <summary>
    /// The fill's own colour, captured once per bar so it can be put back after a cast.
    /// </summary>
    private Color castPowerOriginalColor = Color.white;
    private bool hasCastPowerOriginalColor = false;
    /// <summary>
    /// Added to this GameObject on first use and reused afterwards.
    /// </summary>
    private AudioSource castWhistleSource;
    /// <summary>
    /// Casting is blocked if either value says a bobber is out.
    /// </summary>
    public GameObject bobberInstance = null;
    public bool bobberActive;

    [Header("Cast Velocity Settings")]
    public float minCastVelocity = 8f;
    public float maxCastVelocity = 20f;

    [SerializeField] FishingState currentState = FishingState.Idle;

    public bool isHoldingCast = false;
    public float castHoldTimer = 0f;
    public Coroutine holdTimerCoroutine;

    /// <summary>
    /// Waiting and Nibbling are listed without canReelFish, but ReelFish handles both of those
    /// earlier. So by the time this check gates the hook, a catchable fish is needed.
    /// </summary>
    public bool CanAcceptReelInput => currentState == FishingState.Waiting || currentState == FishingState.Nibbling || (canReelFish && currentState == FishingState.Reeling);

    public FishingState CurrentState => currentState;

    // ---------------------------
    // Unity Methods
    // ---------------------------

    private void Awake()
    {
        // Keeps the first instance and removes any duplicate before it can take over Instance.
        if (Instance != null && Instance != this)
        {
            Destroy(gameObject);
            return;
        }

        Instance = this;
        // Makes sure no leftover reveal card shows at startup.
        HideCatchCard();
    }

    /// <summary>
    /// Only the registered instance tears the session down, so a destroyed duplicate leaves the
    /// live one untouched.
    /// </summary>
    private void OnDisable()
    {
        if (Instance != this)
            return;

        ForceExitFishing();
    }

    private void OnDestroy()
    {
        StopCastWhistle();

        if (Instance == this)
            Instance = null;
    }
    /// <summary>
    /// Ignores null. Switching to a different rod force-exits first, so a bobber tied to the old
    /// rod does not carry over.
    /// </summary>
    public void RegisterRod(FishingRod rod)
    {
        if (rod == null)
        {
            return;
        }

        if (currentRod != null && currentRod != rod)
        {
            ForceExitFishing();
        }

        currentRod = rod;
        FishingRodScript = rod;
        SetState(FishingState.Equipped);

        // Fill and original colour are reset so the colours come from the new rod's slider.
        castPowerBar = rod.GetComponentInChildren<Slider>(true);
        castPowerFill = null;
        hasCastPowerOriginalColor = false;
        CacheCastPowerFill();

        if (castPowerBar == null)
        {
            Debug.LogWarning("Could not find a Slider component under FishingRod!");
        }
    }

    /// <summary>
    /// Passing null unregisters whichever rod is current. Passing a different rod is ignored.
    /// </summary>
    public void UnregisterRod(FishingRod rod = null)
    {
        if (rod != null && rod != currentRod)
        {
            return;
        }

        ForceExitFishing();
        currentRod = null;
        FishingRodScript = null;
        // Puts the fill colour back before the bar reference is dropped, because it cannot be
        // restored afterwards.
        RestoreCastPowerColor();
        castPowerBar = null;
        castPowerFill = null;
        hasCastPowerOriginalColor = false;
    }

    // ---------------------------
    // Cast / Holding
    // ---------------------------
    public void BeginHoldCast()
    {
        // A cast can start only with an active rod, no bobber out, a state of Idle, Equipped or
        // Lost, a usable card and a player out of the water. Any failed check returns with nothing
        // changed.
        if (currentRod == null || !currentRod.gameObject.activeInHierarchy)
        {
            Debug.LogWarning("Cannot begin cast — no active rod found.");
            return;
        }

        if (bobberActive || bobberInstance != null)
        {
            Debug.Log("Cannot cast — bobber already active.");
            return;
        }

        if (CurrentState == FishingState.Reeling || CurrentState == FishingState.Caught)
        {
            Debug.Log("Cannot start cast while reeling or fish caught.");
            return;
        }

        if (isHoldingCast || (CurrentState != FishingState.Idle && CurrentState != FishingState.Equipped && CurrentState != FishingState.Lost))
            return;

        // The card is looked up by id 35. A missing CardManager counts as no card, so nothing is
        // cast.
        CardID equippedCard = CardManager.Instance != null ? CardManager.Instance.GetCardById(35) : null;
        if (equippedCard == null || !equippedCard.CanUseDurability)
            return; // broken or missing rod: no cast

        // The water check runs after the card check, so the message only shows when the cast was
        // otherwise allowed.
        if (!CanStartFishingHere())
        {
            ShowFishingFeedback("Leave the water before casting.");
            return;
        }

        // Clears every per-cast result and one-shot roll so the diagnostics and the escape and
        // spook logic start fresh for this throw.
        LockedCatch = null;
        ActiveFishingZone = null;
        FishingStatus = "Casting";
        fightElapsedSeconds = 0f;
        paidFightWear = 0;
        catchRevealed = false;
        hookSet = false;
        nextFishStruggleTime = 0f;
        reelStartedAt = -1f;
        catchDurabilityApplied = false;
        pendingRodBreak = false;
        LastRodDurabilityLoss = 0;
        fishEscapeRollResolved = false;
        LastFishEscapeRiskFlag = false;
        LastFishFled = false;
        LastNibbleSpooked = false;
        LastSpookedFishWillRetry = false;
        prematurePullResolved = false;
        // An immediate release throws at the weakest velocity.
        currentCastVelocity = minCastVelocity;

        isHoldingCast = true;
        castHoldTimer = 0f;

        if (castPowerBar != null)
        {
            castPowerBar.value = 0f;
        }

        UpdateCastPowerColor(0f);

        // Stops any earlier timer so only one coroutine drives the bar.
        if (holdTimerCoroutine != null)
        {
            StopCoroutine(holdTimerCoroutine);
        }
        holdTimerCoroutine = StartCoroutine(HoldCastTimer());

        // Casting is the state that EnableBobberGravityAfterDelay and OnBobberHitWater require.
        SetState(FishingState.Casting);
        currentRod.animator?.SetBool("Cast", true);
        currentRod.ShowFishingTimer();
        currentRod.StartCastingTimer();
    }

    /// <summary>
    /// Looks for the fill image first on the slider's fillRect, then under it, then on any child
    /// Image whose name contains "fill" in any letter case.
    /// </summary>
    private void CacheCastPowerFill()
    {
        if (castPowerBar == null || castPowerFill != null)
            return;

        if (castPowerBar.fillRect != null)
        {
            castPowerFill = castPowerBar.fillRect.GetComponent<Image>();
            if (castPowerFill == null)
                castPowerFill = castPowerBar.fillRect.GetComponentInChildren<Image>(true);
        }

        if (castPowerFill == null)
        {
            Image[] bars = castPowerBar.GetComponentsInChildren<Image>(true);
            foreach (Image bar in bars)
            {
                if (bar.name.ToLowerInvariant().Contains("fill"))
                {
                    castPowerFill = bar;
                    break;
                }
            }
        }

        // The original colour is captured only once after each reset of the flag, so it is never
        // overwritten with a tinted colour.
        if (castPowerFill != null && !hasCastPowerOriginalColor)
        {
            castPowerOriginalColor = castPowerFill.color;
            hasCastPowerOriginalColor = true;
        }
    }

    private void UpdateCastPowerColor(float normalizedPower)
    {
        CacheCastPowerFill();

        if (castPowerFill == null)
            return;

        float power = Mathf.Clamp01(normalizedPower);
        // For example, power 0.25 gives the colour halfway from low to medium. 0.75 gives the
        // colour halfway from medium to high, and exactly 0.5 gives medium.
        castPowerFill.color = power <= 0.5f
            ? Color.Lerp(lowPowerColor, mediumPowerColor, power * 2f)
            : Color.Lerp(mediumPowerColor, highPowerColor, (power - 0.5f) * 2f);
    }

    private void RestoreCastPowerColor()
    {
        if (castPowerFill != null && hasCastPowerOriginalColor)
            castPowerFill.color = castPowerOriginalColor;
    }

    private void UpdateCastWhistle(float timeInCycle, float cycleDuration)
    {
        soundManager manager = soundManager.Instance;
        // The whistle stops unless a cast is being held on an enabled component, time is not
        // paused and a sound manager exists.
        if (!isHoldingCast || !isActiveAndEnabled || Time.timeScale <= 0f || manager == null)
        {
            StopCastWhistle();
            return;
        }

        // Uses the first sound in the "CastingPowerWhistle" group that has a clip.
        Sound sound = manager.sounds?.Find(s => s.groupId == "CastingPowerWhistle" && s.clip != null);
        if (sound == null)
        {
            StopCastWhistle();
            return;
        }

        if (castWhistleSource == null)
        {
            castWhistleSource = gameObject.AddComponent<AudioSource>();
            castWhistleSource.playOnAwake = false;
            castWhistleSource.loop = true;
            castWhistleSource.spatialBlend = 0f;
        }

        if (castWhistleSource.clip != sound.clip)
        {
            castWhistleSource.Stop();
            castWhistleSource.clip = sound.clip;
        }

        castWhistleSource.outputAudioMixerGroup = manager.sfxGroup;
        castWhistleSource.volume = Mathf.Clamp01(sound.volume);
        // The pitch is set so one play of the clip spans one power cycle. A 1.25 s clip over a 2.5
        // s cycle gives pitch 0.5. The time scale is included, and the result is clamped to
        // 0.01–3.
        castWhistleSource.pitch = Mathf.Clamp(sound.clip.length / cycleDuration * Time.timeScale, 0.01f, 3f);

        // The playback position follows the cycle phase. Halfway through the cycle maps to the
        // middle of the clip.
        float requiredTime = Mathf.Repeat(timeInCycle / cycleDuration, 1f) * sound.clip.length;
        if (!castWhistleSource.isPlaying)
        {
            castWhistleSource.time = requiredTime;
            castWhistleSource.Play();
            return;
        }

        float drift = Mathf.Abs(castWhistleSource.time - requiredTime);
        // Drift is measured the short way round the loop. With a 1.25 s clip, a playhead at 1.22
        // and a target of 0.02, the raw gap is 1.20 but the wrapped gap is 0.05, so no seek
        // happens.
        drift = Mathf.Min(drift, sound.clip.length - drift);
        if (drift > 0.08f)
            castWhistleSource.time = requiredTime;
    }

    private void StopCastWhistle()
    {
        if (castWhistleSource != null)
            castWhistleSource.Stop();
    }


/// <summary>
/// Sweeps power as a triangle wave over 2.5 scaled seconds, rising for 1.25 s and falling for 1.25
/// s. For example, after 1.875 s the wave is 1 − 0.625/1.25 = 0.5, so the velocity is 14 with 8–20
/// bounds and the bar reads 50.
/// </summary>
private IEnumerator HoldCastTimer()
    {
        float totalCycleTime = 2.5f;
        float halfCycle = totalCycleTime / 2f;

        while (isHoldingCast)
        {
            castHoldTimer += Time.deltaTime;
            float cycleTime = castHoldTimer % totalCycleTime;
            UpdateCastWhistle(cycleTime, totalCycleTime);

            float triangleWave = cycleTime <= halfCycle
                ? cycleTime / halfCycle
                : 1f - ((cycleTime - halfCycle) / halfCycle);
            currentCastVelocity = Mathf.Lerp(minCastVelocity, maxCastVelocity, triangleWave);

            if (castPowerBar != null)
            {
                float normalized = Mathf.InverseLerp(minCastVelocity, maxCastVelocity, currentCastVelocity);
                castPowerBar.value = normalized * 100f;
                UpdateCastPowerColor(normalized);
            }

            yield return null;
        }

        if (castPowerBar != null)
        {
            castPowerBar.value = 0f;
        }
    }

    /// <summary>
    /// First repairs the state if the bobber object vanished while flagged active. After that, it
    /// acts only while a cast is being held.
    /// </summary>
    public void ReleaseCast()
    {
        // If bobber was destroyed externally (e.g., via FishingBreak), reset fishing state
        if (bobberActive && bobberInstance == null)
        {
            bobberActive = false;
            SetState(FishingState.Idle);
        }

        if (!isHoldingCast || currentRod == null)
            return;

        // The holding flag is cleared before stopping the whistle, so UpdateCastWhistle's own
        // check agrees.
        isHoldingCast = false;
        StopCastWhistle();

        if (holdTimerCoroutine != null)
        {
            StopCoroutine(holdTimerCoroutine);
        }

        currentRod.animator?.SetBool("Cast", false);

        // Keep the full held value so CurrentCastForce stays bounded by the configured maximum.
        CastBobberWithGravity(currentCastVelocity);

        RestoreCastPowerColor();
        currentRod.HideFishingTimer();
    }

    /// <summary>
    /// Every failed check calls ResetBobber, which moves the rod out of Casting. The prefab must
    /// have a BobberController and a Rigidbody on its root.
    /// </summary>
    private void CastBobberWithGravity(float velocity)
    {
        if (currentRod == null || currentRod.lineSpawnPoint == null)
        {
            ResetBobber();
            return;
        }

        // A bobber already out leaves the state as it is.
        if (bobberActive || bobberInstance != null)
        {
            return;
        }
        if (!CanStartFishingHere())
        {
            ResetBobber();
            ShowFishingFeedback("Leave the water before casting.");
            return;
        }

        GameObject prefab = baitPrefabs != null && baitPrefabs.Length > 0
            ? baitPrefabs[0] : null;

        if (prefab == null
            || prefab.GetComponent<BobberController>() == null
            || prefab.GetComponent<Rigidbody>() == null)
        {
            ResetBobber();
            return;
        }

            // Equipped bait is still a placeholder in the catch loop, so the
            // selected prefab defines the rigidbody arc for now.
        bobberInstance = Instantiate(prefab,
                                     currentRod.lineSpawnPoint.position,
                                     currentRod.lineSpawnPoint.rotation);
        bobberActive = true;

        BobberController bobberController = bobberInstance.GetComponent<BobberController>();
        // Ties the new bobber's line to the rod's spawn point.
        bobberController?.Init(currentRod.lineSpawnPoint, currentRod);

        Rigidbody rb = bobberInstance.GetComponent<Rigidbody>();
        if (rb != null)
        {
            // Prevent initial falling straight down
            rb.useGravity = false;
            // Continuous collision helps a fast bobber avoid passing through thin colliders.
            rb.collisionDetectionMode = CollisionDetectionMode.ContinuousDynamic;
            // The throw aims slightly upward. A forward of (0,0,1) becomes about (0, 0.196,
            // 0.981), so velocity 14 gives roughly (0, 2.75, 13.7).
            Vector3 throwDir = (currentRod.lineSpawnPoint.forward + Vector3.up * 0.2f).normalized;
            rb.linearVelocity = throwDir * velocity;
        }

        CardenSfx.PlayGroup("FishCast");
        // Gravity turns on 0.3 seconds into the flight.
        StartCoroutine(EnableBobberGravityAfterDelay(0.3f));
    }

    private IEnumerator EnableBobberGravityAfterDelay(float delay)
    {
        // Captures this throw's bobber. A reset, recast or early landing within the delay leaves
        // the new bobber or the kinematic one unchanged.
        var castBobber = bobberInstance;
        yield return new WaitForSeconds(delay);
        if (castBobber != null && castBobber == bobberInstance && CurrentState == FishingState.Casting)
        {
            Rigidbody rb = castBobber.GetComponent<Rigidbody>();
            if (rb != null)
            {
                rb.useGravity = true;
            }
        }
    }

    // ---------------------------
    // Water Interaction
    // ---------------------------

    public void OnBobberHitWater(BobberController bobber)
    {
        // Ignores stale bobbers and any call outside Casting, so a second water contact cannot
        // restart the wait.
        if (bobber == null || bobber.gameObject != bobberInstance || CurrentState != FishingState.Casting)
            return;

        // A landing outside the zone's water ends the cast without charging durability.
        if (bobber.FishingZone == null || !bobber.FishingZone.ContainsWater(bobber.transform.position))
        {
            ResetBobber();
            return;
        }

        // Only a valid landing counts as tool use and costs the cast durability point.
        CardenMilestoneRewards.ActiveToolUsed();
        ApplyRodDurabilityLoss(castDurabilityCost);
        Rigidbody rb = bobber.GetComponent<Rigidbody>();
        if (rb != null)
        {
            // Reset only the transient motion when switching to kinematic waiting.
            if (!rb.isKinematic)
            {
                rb.linearVelocity = Vector3.zero;
                rb.angularVelocity = Vector3.zero;
            }

            rb.useGravity = false;
            // Kinematic mode holds the bobber in place for the wait and reel phases.
            rb.isKinematic = true;
        }

        SetState(FishingState.Waiting);
        ActiveFishingZone = bobber.FishingZone;
        FishingStatus = "Waiting for a bite";

        // Start bobber wait routine (start waiting for a fish here)
        StartCoroutine(BobberWaitRoutine());


    }

    private IEnumerator BobberWaitRoutine()
    {

        // Exits at once if the landing was already undone.
        if (CurrentState != FishingState.Waiting || bobberInstance == null)
        {
            yield break;
        }

        var castBobber = bobberInstance;

        // Wait randomly between 3-7 seconds before triggering a nibble
        yield return new WaitForSeconds(Random.Range(3f, 7f));

        // The loop runs only while the same bobber, the Waiting state and a rod all remain. Any
        // change ends it without picking a catch.
        while (castBobber != null && castBobber == bobberInstance && CurrentState == FishingState.Waiting && currentRod != null)
        {
            // Re-check the zone every beat — a player may walk off the shore while
            // the line is still out; the cast then ends and the player re-casts.
            playerMovement player = playerMovement.Instance;
            if (ActiveFishingZone == null
                || player == null
                || player.isInWater
                || !ActiveFishingZone.AllowsCast(player.transform.position, castBobber.transform.position))
            {
                ResetBobber();
                yield break;
            }

            bool daytime = (lightingManager.Instance == null || lightingManager.Instance.isDaytime);
            var weather = (WeatherLogic.Instance != null) ? WeatherLogic.Instance.CurrentWeather : WeatherLogic.WeatherType.Clear;
            // Two separate random values are passed to the selector. The result becomes the catch
            // for the rest of this cast, including after a spook retry.
            LockedCatch = FishingCatchSelector.Select(
                catchCatalog != null ? catchCatalog.fishList : null,
                ActiveFishingZone.habitat, daytime, weather, demoOnly,
                junkChance, Random.value, Random.value);
            // With no fish available, it waits 3 seconds and tries again, checking the zone again
            // each time.
            if (LockedCatch == null)
            {
                ShowFishingFeedback("Nothing biting here right now.");
                yield return new WaitForSeconds(3f);
                continue;
            }

            FishingStatus = "Bite — catch locked";
            // The hold state is read before StopWaitingReelHold clears it.
            bool reelHeldDuringWait = waitingReelHeld;
            StopWaitingReelHold();
            BobberController controller = castBobber.GetComponent<BobberController>();
            controller?.FinishWaitingPull();
            SetState(FishingState.Nibbling);
            CardenSfx.Play(33);
            NibbleFishVisual.Begin(controller, nibbleFishMaterial);
            nibbleFX?.SetActive(true);

            // Starts the rod's nibble window with the arguments 2 and 12.
            currentRod.RandomNibble(2f, 12f);

            // A reel hold that carried over from the wait counts as a premature pull, and it uses
            // that press's spook roll straight away.
            if (ShouldTransferHeldReelToNibble(reelHeldDuringWait, true, canReelFish))
            {
                prematurePullResolved = true;
                TrySpookNibblingFish(controller);
            }
            yield break;
        }
    }

    //For the player to reel in the fish
    public void ReelFish()
    {
        // Requires a rod. What one press does depends on the state: hold-pull in Waiting, a spook
        // roll or nothing in an early Nibbling, and hook setting or reeling once catchable.
        if (currentRod == null)
        {
            return;
        }

        BobberController heldBobber = bobberInstance != null ? bobberInstance.GetComponent<BobberController>() : null;

        // In Waiting, holding the reel slowly pulls the line in and does not hook anything.
        if (CurrentState == FishingState.Waiting)
        {
            BeginWaitingReelHold(heldBobber);
            return;
        }

        if (CurrentState == FishingState.Nibbling)
        {
            // Only the first press in the premature window rolls for a spook. If the fish is
            // spooked, the press ends there.
            if (ShouldRunNibbleSpook(IsPrematurePullWindow(CurrentState, canReelFish), prematurePullResolved))
            {
                prematurePullResolved = true;
                if (!canReelFish) currentRod.PlayPrematurePullAnim();
                if (TrySpookNibblingFish(heldBobber))
                    return;
            }

            // Before the reel window opens, a press that did not spook the fish does nothing else.
            if (!canReelFish)
            {
                return;
            }
        }

        if (CanAcceptReelInput)
        {
            // The first accepted press sets the hook, enters Reeling and uses the cast's escape
            // roll. A break on that roll sends the fish off and skips the reel.
            if (!hookSet)
            {
                hookSet = true;
                reelStartedAt = Time.unscaledTime;
                catchDurabilityApplied = false;
                SetState(FishingState.Reeling);
                CardenSfx.PlayPitched(35, 1.12f);
                if (RollFishEscape())
                {
                    heldBobber?.ApplyHookPull();
                    StartCoroutine(FishFleeRoutine(heldBobber));
                    return;
                }
            }

            heldBobber?.ApplyHookPull();
            // Every reel press delays the next struggle kick by 0.65–1.05 unscaled seconds.
            nextFishStruggleTime = Time.unscaledTime + Random.Range(0.65f, 1.05f);
            currentRod.PlayReelAnim();
            currentRod.ReelInFishAttempt(12f);
        }
    }

    public static bool ShouldContinueWaitingReel(bool inputHeld, FishingState state)
    {
        // Used each pull cycle to decide whether the wait-phase hold continues.
        return inputHeld && state == FishingState.Waiting;
    }

    // A button still held when the 3-7 second wait completes must carry into the nibble state.
    public static bool ShouldTransferHeldReelToNibble(bool wasHeld, bool fishAppeared, bool reelReady)
    {
        // Example: held, fish appeared, reel not ready gives true. If the reel window is already
        // open, the hold is not carried over as a premature pull.
        return wasHeld && fishAppeared && !reelReady;
    }

    //Including for player spooking fish when reeling too early
    public static bool ShouldRunNibbleSpook(bool fishVisible, bool spookRollResolved)
    {
        // A roll happens only while the fish is visible and this press has not rolled yet.
        return fishVisible && !spookRollResolved;
    }

    private void BeginWaitingReelHold(BobberController bobber)
    {
        // Repeat presses and a missing bobber are ignored, so only one pull coroutine runs.
        if (waitingReelHeld || bobber == null)
            return;

        waitingReelHeld = true;
        currentRod?.SetWaitingReel(true);
        waitingReelCoroutine = StartCoroutine(WaitingReelRoutine(bobber));
    }

    private IEnumerator WaitingReelRoutine(BobberController bobber)
    {
        const float pullInterval = 0.42f;
        // Every 0.42 s, pulls the line in by 0.45 over one interval. It stops when the hold ends,
        // the state leaves Waiting or the bobber is replaced.
        while (ShouldContinueWaitingReel(waitingReelHeld, CurrentState) && bobber != null && bobber.gameObject == bobberInstance)
        {
            bobber.SlowPullInLine(0.45f, pullInterval);
            yield return new WaitForSeconds(pullInterval);
        }

        // The rod's waiting-reel flag is cleared whenever the loop ends by itself.
        waitingReelHeld = false;
        waitingReelCoroutine = null;
        currentRod?.SetWaitingReel(false);
    }

    public void EndReelInput()
    {
        StopWaitingReelHold();
        currentRod?.ReleaseReelInput();

        // Releasing the reel during the premature window re-arms the roll, so each separate press
        // gets its own one-in-three chance.
        if (CurrentState == FishingState.Nibbling && !canReelFish)
        {
            prematurePullResolved = false;
        }
    }

    private void StopWaitingReelHold()
    {
        // The rod is told only when a hold was actually active, which avoids redundant
        // SetWaitingReel(false) calls.
        bool wasHeld = waitingReelHeld || waitingReelCoroutine != null;
        waitingReelHeld = false;
        if (waitingReelCoroutine != null)
        {
            StopCoroutine(waitingReelCoroutine);
            waitingReelCoroutine = null;
        }
        if (wasHeld)
        {
            currentRod?.SetWaitingReel(false);
        }
    }

    public static bool IsPrematurePullWindow(FishingState state, bool reelReady)
    {
        //Fish is actively biting but the player hasn't reached the catchable reel window yet.
        return state == FishingState.Nibbling && !reelReady;
    }

    // One-in-three: reeling during the nibble window spooks the fish immediately.
    // A spooked fish nibbles again after a short delay on a one-in-two roll;
    // otherwise it swims away for good and the cast ends.
    public static bool EvaluateNibbleSpookRoll(int oneInThreeRoll, int retryRoll, out bool willRetry)
    {
        // Rolls come from 0–2 and 0–1. Only 0 spooks, and a retry also needs 0 on the second roll.
        // Overall: not spooked 2/3, retry 1/6, gone for good 1/6.
        bool spooked = oneInThreeRoll == 0;
        willRetry = spooked && retryRoll == 0;
        return spooked;
    }

    private bool TrySpookNibblingFish(BobberController bobber)
    {
        // Both results are recorded for diagnostics even when the fish is not spooked.
        bool spooked = EvaluateNibbleSpookRoll(Random.Range(0, 3), Random.Range(0, 2), out bool willRetry);
        LastNibbleSpooked = spooked;
        LastSpookedFishWillRetry = willRetry;

        if (!spooked)
        {
            return false;
        }

        // The reel window closes, and the rod's fishing is cancelled before the fish retreats.
        canReelFish = false;
        nibbleFX?.SetActive(false);
        currentRod.CancelFishing();
        if (heldCard != null)
        {
            heldCard.sprite = FishingRodSprite;
        }
        bobber?.GetComponentInChildren<NibbleFishVisual>()?.Retreat();

        if (willRetry)
        {
            StartCoroutine(SpookedFishRetryRoutine(bobber));
        }
        else
        {
            StartCoroutine(SpookedFishFleeRoutine(bobber));
        }

        return true;
    }

    private IEnumerator SpookedFishRetryRoutine(BobberController bobber)
    {
        // Goes back to Waiting for 0.9 s, so a press in that gap triggers the wait-phase pull. The
        // same locked catch then bites again with a shorter nibble window.
        SetState(FishingState.Waiting);
        CardenSfx.Play(39);
        yield return new WaitForSeconds(0.9f);

        // Does nothing more if the cast was reset or replaced during the pause.
        if (bobber == null || bobber.gameObject != bobberInstance || currentRod == null)
        {
            yield break;
        }

        SetState(FishingState.Nibbling);
        // The returning fish gets a new spook roll.
        prematurePullResolved = false;
        CardenSfx.Play(33);
        NibbleFishVisual.Begin(bobber, nibbleFishMaterial);
        nibbleFX?.SetActive(true);
        currentRod.RandomNibble(1f, 3f);
    }

    private IEnumerator SpookedFishFleeRoutine(BobberController bobber)
    {
        // Holds Lost for 0.75 s, which blocks casting and reeling, then resets, which returns to
        // Equipped.
        SetState(FishingState.Lost);
        CardenSfx.Play(39);
        yield return new WaitForSeconds(0.75f);

        if (bobber != null && bobber.gameObject == bobberInstance)
        {
            ResetBobber();
        }

        CardHandsAnimationLogic.Instance?.HeldCardRefreshAnimation();
        if (heldCard != null)
        {
            heldCard.sprite = FishingRodSprite;
        }
    }

    // Returns true when the line should break this cast. The first hook-set into
    // Reeling spends this fishing attempt's single escape roll, whether it fails or succeeds.
    public static bool EvaluateFishFleeRoll(int oneInFiveRoll, int oneInTwoRoll, out bool riskFlag)
    {
        // For example, rolls (0,1) raise the risk flag without breaking the line. Only (0,0)
        // breaks it, a 1-in-10 chance.
        riskFlag = (oneInFiveRoll == 0);
        return riskFlag && oneInTwoRoll == 0;
    }

    private bool RollFishEscape()
    {
        // Later hook sets in the same cast return the cached result and do not roll again.
        if (fishEscapeRollResolved)
        {
            return LastFishFled;
        }

        fishEscapeRollResolved = true;
        LastFishFled = EvaluateFishFleeRoll(Random.Range(0, 5), Random.Range(0, 2), out bool riskFlag);
        LastFishEscapeRiskFlag = riskFlag;
        return LastFishFled;
    }

    // Quick animated catch-loss used by the fleeing-line path:
    // briefly show the bobber flurry + cue, then fold the rod back into Idle.
    private IEnumerator FishFleeRoutine(BobberController bobber)
    {
        // Enters Lost at once so no further reel input is accepted. It waits 0.12 s for the hook
        // pull to show, then plays the flee, and resets about 0.72 s after the hook.
        canReelFish = false;
        SetState(FishingState.Lost);

        yield return new WaitForSeconds(0.12f);
        if (bobber != null && bobber.gameObject == bobberInstance)
        {
            bobber.ApplyFishFlee();
            CardenSfx.Play(39);
        }

        yield return new WaitForSeconds(0.6f);
        ResetBobber();
        CardHandsAnimationLogic.Instance?.HeldCardRefreshAnimation();
        if (heldCard != null)
        {
            heldCard.sprite = FishingRodSprite;
        }
    }

    //calls for finish reel coroutine
    public void callCaghtReel()
    {
        // Does nothing outside the Caught state.
        if (CurrentState == FishingState.Caught)
        {
            StartCoroutine(FinishReel());
        }
    }

    public static int CalculateReelDurabilityLoss(float reelDurationSeconds, float secondsPerPoint = reelSecondsPerDurabilityPoint, int maximumLoss = maxReelDurabilityCost)
    {
        // The cap is at least 1 and the rate is at least 0.1 s per point. Positive infinity gives
        // the cap. NaN, negative infinity and non-positive times give 0.
        int maximum = Mathf.Max(1, maximumLoss);
        if (float.IsPositiveInfinity(reelDurationSeconds))
            return maximum;
        if (!float.IsFinite(reelDurationSeconds) || reelDurationSeconds <= 0f)
            return 0;

        float rate = float.IsFinite(secondsPerPoint) ? Mathf.Max(0.1f, secondsPerPoint) : 0.1f;
        // The result is rounded down. 4.9 s gives 0, 12.4 s gives floor(2.48) = 2, and 20 s gives
        // 4, capped to 3.
        return Mathf.Clamp(Mathf.FloorToInt(reelDurationSeconds / rate), 0, maximum);
    }

    private void ApplyCatchDurabilityLoss()
    {
        // Charges at most once per hook. The flag is cleared on hook set and on reset.
        if (catchDurabilityApplied)
            return;

        catchDurabilityApplied = true;
        ChargeFightWear();
    }

    private void ChargeFightWear()
    {
        // Bills only the increase. If 1 point is already paid and the total rises to 2, one point
        // is charged and paid becomes 2. Update calls this every reeling frame, and CompleteCatch
        // adds a final call.
        int totalWear = CalculateReelDurabilityLoss(fightElapsedSeconds);
        int newWear = Mathf.Max(0, totalWear - paidFightWear);
        paidFightWear = Mathf.Max(paidFightWear, totalWear);
        ApplyRodDurabilityLoss(newWear);
    }

    private void ApplyRodDurabilityLoss(int amount)
    {
        // Zero and negative amounts are ignored.
        if (amount <= 0)
            return;

        // Prefers the HUD's rod card and falls back to the card with id 35.
        CardID fishingCard = HUDLogic.Instance != null ? HUDLogic.Instance.fishingRodCard : null;
        if (fishingCard == null && CardManager.Instance != null)
            fishingCard = CardManager.Instance.GetCardById(35);

        if (fishingCard == null)
        {
            Debug.LogWarning("Fishing durability could not be updated because the fishing rod card was not found.");
            return;
        }

        fishingCard.NormalizeDurability();
        int before = fishingCard.durability;
        // Durability never goes below 0, and only what was actually removed is recorded. With 2
        // left and a cost of 3, durability becomes 0 and the loss recorded is 2.
        fishingCard.durability = Mathf.Max(0, before - amount);
        LastRodDurabilityLoss += before - fishingCard.durability;
        if (fishingCard.durability <= 0)
        {
            // The break itself is deferred. It plays when the current cast is reset.
            fishingCard.isBroken = true;
            pendingRodBreak = true;
        }
        HUDLogic.Instance?.RefreshToolDurabilityHUD();
    }

    private void BeginRodBreakSequence()
    {
        // Ignores calls while the effect is already playing.
        if (rodBreakInProgress)
            return;

        pendingRodBreak = false;
        FishingRod spentRod = currentRod;
        // With no rod, the tool hand-back happens right away without an effect.
        if (spentRod == null)
        {
            FinishRodBreakSequence();
            return;
        }

        // The flags are set before ResetBobber, so the reset's own pending-break check does not
        // start a second sequence.
        rodBreakInProgress = true;
        ResetBobber();
        // Shows the rod again, since CompleteCatch hides it, so the effect plays on a visible
        // object.
        spentRod.gameObject.SetActive(true);
        FishingRodBreakEffect effect = GetComponent<FishingRodBreakEffect>();
        if (effect == null)
            effect = gameObject.AddComponent<FishingRodBreakEffect>();
        // The effect component is added on first use. FinishRodBreakSequence runs as its
        // completion callback.
        effect.Play(spentRod, FinishRodBreakSequence);
    }

    private void FinishRodBreakSequence()
    {
        rodBreakInProgress = false;
        pendingRodBreak = false;
        // Returns the broken tool to the hand only if the rod is still the current tool.
        if (ToolSystem.Instance != null && ToolSystem.Instance.currentTool == ToolSystem.ToolType.FishingRod)
            ToolSystem.Instance.HandleBrokenToolAndReturnToHand();
    }

    public void CompleteCatch()
    {
        // Requires a catchable fish, a rod and a locked catch. Any other call is ignored.
        if ((CurrentState != FishingState.Nibbling && CurrentState != FishingState.Reeling) || !canReelFish || currentRod == null || LockedCatch == null)
        {
            return;
        }

        // Fight wear is charged before coroutines stop. A rod worn to zero here breaks on the next
        // reset.
        ApplyCatchDurabilityLoss();

        // Stops every routine on this component, including pending wait, spook and flee routines,
        // so none of them can reset the caught state.
        StopAllCoroutines();
        canReelFish = false;
        catchRevealed = false;
        SetState(FishingState.Caught);
        CardenSfx.Play(37);
        DestroyBobber();
        nibbleFX?.SetActive(false);


        currentCastVelocity = castHoldTimer = 0f;
        isHoldingCast = false;
        StopCastWhistle();

        currentRod.SetStage(FishingRod.FishingStage.caught);

        if (FishRevealMenu != null)
        {
            FishRevealMenu.SetActive(true);
        }

        // Card art never depends on the (decorative) animator. This interactive
        // reveal intentionally freezes after the opening pose until the player opens it.
        if (FishRevealAnim != null && FishRevealAnim.isActiveAndEnabled && FishRevealAnim.runtimeAnimatorController != null)
        {
            // An animator that is not yet initialized is rebound so that the following SetBool
            // calls apply.
            if (!FishRevealAnim.isInitialized)
                FishRevealAnim.Rebind();
            FishRevealAnim.SetBool("Reveal", false);
            FishRevealAnim.SetBool("CardOpen", true);
        }

        // Locks the player's view while the catch card is open and saves the previous setting for
        // ClearFishingSession.
        if (playerMovement.Instance != null)
        {
            previousCanLook = playerMovement.Instance.CanLook;
            ownsLookLock = true;
            playerMovement.Instance.CanLook = false;
        }

        // The rod stays hidden until FullResetFishing or a break sequence shows it again.
        currentRod.gameObject.SetActive(false);
    }

    public bool TryRevealCatch()
    {
        // Returns true only for the first reveal of each catch.
        if (CurrentState != FishingState.Caught || catchRevealed || LockedCatch == null)
            return false;

        catchRevealed = true;
        CardenSfx.Play(38);
        if (defaultMapNav.Instance != null)
        {
            defaultMapNav.Instance.hasRevealedFish = true;
        }

        return true;
    }

    private IEnumerator FinishReel()
    {
        // Wait a bit for animation or any other timing before finishing
        yield return new WaitForSeconds(1f);

        

        
    }


    // Destroy the bobber and resets the state to Idle
    public void ResetBobber()
    {
        // The hold is stopped first, while its coroutine handle is still valid. StopAllCoroutines
        // would otherwise end WaitingReelRoutine before its cleanup, leaving the rod's
        // waiting-reel flag set.
        StopWaitingReelHold();
        StopAllCoroutines();
        // The timer coroutine was just stopped, so its handle is cleared.
        holdTimerCoroutine = null;
        isHoldingCast = false;
        StopCastWhistle();
        castHoldTimer = 0f;
        currentCastVelocity = 0f;
        DestroyBobber();
        nibbleFX?.SetActive(false);

        canReelFish = false;
        hookSet = false;
        reelStartedAt = -1f;
        catchDurabilityApplied = false;
        LockedCatch = null;
        ActiveFishingZone = null;
        FishingStatus = "Ready";
        nextFishStruggleTime = 0f;

        if (currentRod != null)
        {
            currentRod.CancelFishing();
        }

        // The state lands on Equipped with a rod and Idle without one.
        SetState(currentRod != null ? FishingState.Equipped : FishingState.Idle);

        // A queued break plays only after the session state is cleared.
        if (pendingRodBreak && !rodBreakInProgress)
            BeginRodBreakSequence();
    }

    public void SetState(FishingState newState)
    {
        // No transition checks are made. Callers are responsible for any ordering.
        currentState = newState;
    }

    private void Update()
    {
        // Fight time builds up in scaled time only while hooked in Reeling and not paused, and
        // wear is charged as it grows.
        if (hookSet && CurrentState == FishingState.Reeling && Time.timeScale > 0f)
        {
            fightElapsedSeconds += Time.deltaTime;
            ChargeFightWear();
        }
        UpdateHookedStruggle();
        // Steady state: nothing to do once the refs exist — only retry while they are missing.
        if (FishingRodScript != null && castPowerBar != null)
            return;

        rodAssignRetryTimer -= Time.deltaTime;
        if (rodAssignRetryTimer <= 0f)
        {
            rodAssignRetryTimer = RodAssignRetryInterval;
            TryAssignFishingRodAndBar();
        }
    }

    private void UpdateHookedStruggle()
    {
        // Struggle kicks are scheduled in unscaled time but skipped while paused or unhooked.
        // After the first kick, each follows 0.75–1.25 s later.
        if (!hookSet || CurrentState != FishingState.Reeling || Time.timeScale <= 0f || bobberInstance == null)
            return;

        if (Time.unscaledTime < nextFishStruggleTime)
            return;

        BobberController bobber = bobberInstance.GetComponent<BobberController>();
        if (bobber == null)
            return;

        bobber.ApplyFishStruggle();
        nextFishStruggleTime = Time.unscaledTime + Random.Range(0.75f, 1.25f);
    }

    public void SpawnBobber(Vector3 spawnPos)
    {
        // Clones the current bobber object at spawnPos and ties the clone to the rod's line spawn
        // point. The clone is not stored in bobberInstance.
        GameObject newBobber = Object.Instantiate(bobberInstance, spawnPos, Quaternion.identity);
        BobberController bobberScript = newBobber.GetComponent<BobberController>();
        bobberScript.Init(currentRod.lineSpawnPoint, currentRod);
    }

    private void Start()
    {
        TryAssignFishingRodAndBar();
    }

    private void TryAssignFishingRodAndBar()
    {
        // Without a rod script, it uses the singleton's registered rod. If there is none, it stops
        // here.
        if (FishingRodScript == null)
        {
            // Backup source if this manager is not attached to the rod hierarchy.
            if (Instance != null && Instance.currentRod != null)
            {
                FishingRodScript = Instance.currentRod;
            }
            else
            {
                return;
            }
        }

        if (FishingRodScript == null)
            return;

        Transform rodObject = FishingRodScript.transform;

        // Fallback for rigs that still expose the bar as a direct child.
        if (castPowerBar == null && rodObject != null && rodObject.childCount > 1)
        {
            // Falls back to a Slider on the rod's second child, resetting the cached fill so the
            // colours track that slider.
            castPowerBar = rodObject.GetChild(1).GetComponent<Slider>();
            castPowerFill = null;
            hasCastPowerOriginalColor = false;
            CacheCastPowerFill();
        }

        if (castPowerBar == null && !warnedMissingCastPowerBar)
        {
            warnedMissingCastPowerBar = true;
            Debug.LogWarning("Could not find any Slider under FishingRod.");
        }
    }

    public void DestroyBobber()
    {
        // The reference is cleared before the deferred Destroy, so later checks in the same frame
        // already see no bobber. Clearing hookSet stops fight wear and struggle kicks.
        GameObject oldBobber = bobberInstance;
        bobberInstance = null;
        bobberActive = false;
        hookSet = false;
        nextFishStruggleTime = 0f;

        if (oldBobber != null)
            Destroy(oldBobber);
    }

    public void FullResetFishing()
    {
        // Destroy bobber
        bool hadPendingBreak = pendingRodBreak;
        pendingRodBreak = false;
        ClearFishingSession();

        // Find and reactivate rod
        if (currentRod != null)
        {
            currentRod.gameObject.SetActive(true);
        }

        if (hadPendingBreak)
        {
            pendingRodBreak = true;
            BeginRodBreakSequence();
            return;
        }

        SetState(currentRod != null ? FishingState.Equipped : FishingState.Idle);
    }

    public void ForceExitFishing()
    {
        // Forceful interruptions (tool swap, scene unload, FishingBreak) release
        // whatever is out on the water rather than spending the durability bill.
        pendingRodBreak = false;

        // The sound plays only if a line was out waiting.
        if (CurrentState == FishingState.Waiting && bobberInstance != null)
        {
            CardenSfx.Play(40);
        }

        ClearFishingSession();
        // Ends in Idle even with a rod. RegisterRod sets Equipped right after calling this.
        SetState(FishingState.Idle);
    }

    void ClearFishingSession()
    {
        // Besides the bobber reset, this undoes the catch reveal: it hides the card, returns the
        // view lock if this manager took it, clears the map's reveal flag and zeroes the power
        // bar.
        ResetBobber();
        catchRevealed = false;
        HideCatchCard();

        if (ownsLookLock && playerMovement.Instance != null)
        {
            playerMovement.Instance.CanLook = previousCanLook;
        }
        ownsLookLock = false;

        if (defaultMapNav.Instance != null)
        {
            defaultMapNav.Instance.hasRevealedFish = false;
        }

        if (castPowerBar != null)
        {
            castPowerBar.value = 0f;
        }

        RestoreCastPowerColor();
    }

    private void HideCatchCard()
    {
        // Unlike CompleteCatch, this never rebinds. An animator that has not initialized is left
        // alone and only the menu is hidden.
        if (FishRevealAnim != null && FishRevealAnim.isActiveAndEnabled
            && FishRevealAnim.runtimeAnimatorController != null && FishRevealAnim.isInitialized)
        {
            FishRevealAnim.SetBool("Reveal", false);
            FishRevealAnim.SetBool("CardOpen", false);
        }

        if (FishRevealMenu != null)
        {
            FishRevealMenu.SetActive(false);
        }
    }

}
