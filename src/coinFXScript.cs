/*
 * Keeps a coin balance in CardenSave under "CountDollar" and plays the reward effect for it.
 * Static methods award, spend or set the balance, keeping it between 0 and int.MaxValue, then
 * refresh the counter text and the CardManager coin card through RefreshBalanceViews. One
 * registered instance, held in Instance, owns a pile of UI coin children whose starting poses are
 * cached in parallel arrays. AnimateCoins flies each coin from the pile or a hand origin to
 * coinTarget in a DOTween sequence, and each landing calls PlayPop to bounce targetToScale. The
 * default reward is 50 plus any stored "BPrize" bonus, which is cleared once paid.
 */
using System;
using DG.Tweening;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.InputSystem;
using UnityEngine.UI;


public class coinFXScript : MonoBehaviour
{
    [Header("References")]
    [SerializeField] private GameObject pileOfCoins;
    [SerializeField] private TextMeshProUGUI counter;

    [SerializeField] private int coinsAmount = 10;

    [SerializeField] private RectTransform coinTarget;

    /// <summary>
    /// Falls back to this object's transform in Awake when unassigned.
    /// </summary>
    [SerializeField] public Transform targetToScale;

    /// <summary>
    /// Captured once in Awake; PlayPop and OnDisable always return targetToScale to this scale.
    /// </summary>
    private Vector3 originalScale;

    /// <summary>
    /// PlayPop shrinks to originalScale times downScale over downDuration, then springs back over
    /// popDuration; with scale 1 it goes to 0.9 in 0.08s and back to 1 in 0.12s.
    /// </summary>
    public float downScale = 0.9f;
    public float downDuration = 0.08f;
    public float popDuration = 0.12f;

    /// <summary>
    /// Parallel arrays indexed by child order under pileOfCoins, all built together by
    /// InitializeCoins so they share one length.
    /// </summary>
    private RectTransform[] coins;
    private Vector2[] initialPos;
    private Quaternion[] initialRotation;
    private Sequence[] coinFlights;

    public static coinFXScript Instance { get; private set; }

    /// <summary>
    /// A negative stored value reads as 0.
    /// </summary>
    public static int Balance => Mathf.Max(0, CardenSave.GetInt("CountDollar", 0));

    public static void AwardCoins(int amount)
    {
        if (amount <= 0) return;
        // Computed before the write because Balance reads the stored value; with a balance of
        // int.MaxValue - 10 and an amount of 50, it stores int.MaxValue and records 10 as earned.
        int awarded = (int)Math.Min(amount, int.MaxValue - (long)Balance);
        CardenSave.SetInt("CountDollar", (int)Math.Min(int.MaxValue, (long)Balance + amount));
        DailyActivityRecap.Record("coins", "Coins earned", awarded);
        CardenSave.Save();
        RefreshBalanceViews();
    }

    /// <summary>
    /// Rejects zero, negative or unaffordable amounts, returning false with nothing changed. The
    /// callback runs after the deduction, and a checkpoint is requested instead of an immediate
    /// Save.
    /// </summary>
    public static bool TrySpendCoins(int amount, Action recordPurchase = null)
    {
        if (amount <= 0 || amount > Balance) return false;
        CardenSave.SetInt("CountDollar", Balance - amount);
        recordPurchase?.Invoke();
        CardenSave.RequestCheckpoint();
        RefreshBalanceViews();
        return true;
    }

    /// <summary>
    /// Negative amounts store as 0; the value is saved immediately.
    /// </summary>
    public static void SetBalance(int amount)
    {
        CardenSave.SetInt("CountDollar", Mathf.Max(0, amount));
        CardenSave.Save();
        RefreshBalanceViews();
    }

    /// <summary>
    /// Both views are optional, and either may be absent without error.
    /// </summary>
    public static void RefreshBalanceViews()
    {
        if (Instance != null) Instance.RefreshCounter();
        if (CardManager.Instance != null) CardManager.Instance.RefreshCoinCard();
    }

    /// <summary>
    /// A stored BPrize of 30 pays 80; negatives count as 0. The bonus is zeroed before paying so it
    /// is paid only once, and the long sum is clamped before the int cast.
    /// </summary>
    private static void AwardDefaultReward()
    {
        long amount = 50L + Mathf.Max(0, CardenSave.GetInt("BPrize", 0));
        CardenSave.SetInt("BPrize", 0);
        AwardCoins((int)Math.Min(int.MaxValue, amount));
    }

    /// <summary>
    /// A second instance destroys its whole GameObject and keeps the first registered.
    /// </summary>
    private void Awake()
    {
        if (Instance != null && Instance != this)
        {
            Destroy(gameObject);
            return;
        }
        Instance = this;
        if (targetToScale == null) targetToScale = transform;
        originalScale = targetToScale.localScale;
    }

    private void OnEnable() => RefreshCounter();

    /// <summary>
    /// The coin cache is built here, after every Awake has run.
    /// </summary>
    void Start()
    {
        InitializeCoins();
        RefreshCounter();
    }

    private void RefreshCounter()
    {
        if (counter != null) counter.text = Balance.ToString();
    }

    /// <summary>
    /// A child that is not a RectTransform leaves a null slot, which ResetCoins and AnimateCoins
    /// skip. With no pile assigned, every array is empty.
    /// </summary>
    private void InitializeCoins()
    {
        int count = pileOfCoins != null ? pileOfCoins.transform.childCount : 0;
        coins = new RectTransform[count];
        initialPos = new Vector2[count];
        initialRotation = new Quaternion[count];
        coinFlights = new Sequence[count];

        for (int i = 0; i < count; i++)
        {
            coins[i] = pileOfCoins.transform.GetChild(i) as RectTransform;
            if (coins[i] == null) continue;
            initialPos[i] = coins[i].anchoredPosition;
            initialRotation[i] = coins[i].localRotation;
        }
    }

    /// <summary>
    /// Pays the reward and flies the coins without the sounds that PlayCollectionFeedback adds.
    /// </summary>
    public void CountCoins()
    {
        AwardDefaultReward();
        AnimateCoins();
    }

    /// <summary>
    /// Pays the reward on its first step and ends at once, with no animation.
    /// </summary>
    public System.Collections.IEnumerator CountDollars()
    {
        AwardDefaultReward();
        yield break;
    }

    void AnimateCoins()
    {
        if (pileOfCoins == null || coinTarget == null) return;
        // While any earlier flight is still running, the whole animation is skipped; the caller
        // has already paid the reward.
        if (coinFlights != null)
            foreach (var flight in coinFlights)
                if (flight != null && flight.IsActive() && !flight.IsComplete()) return;
        // The cache is rebuilt if children were added or removed since it was built.
        if (coins == null || coins.Length != pileOfCoins.transform.childCount)
            InitializeCoins();

        ResetCoins();
        // Coins start at the hand's CoinRewardOrigin when it is active; otherwise each coin starts
        // at its own position and gathers 100 units higher.
        RectTransform origin = TestingHand.Instance != null ? TestingHand.Instance.CoinRewardOrigin : null;
        if (origin != null && !origin.gameObject.activeInHierarchy) origin = null;
        for (int i = 0; i < coins.Length; i++)
        {
            RectTransform coin = coins[i];
            if (coin == null || !(coin.parent is RectTransform parent)) continue;

            Vector3 source = coin.localPosition;
            Vector3 cluster = source + Vector3.up * 100f;
            if (origin != null)
            {
                source = LocalPoint(origin, origin.rect.center, parent);
                cluster = LocalPoint(origin, new Vector2(origin.rect.center.x, origin.rect.yMax), parent)
                    + Vector3.up * 65f;
            }
            // With 10 coins, i = 0 gives (0 - 4.5) * 12 = -54 and i = 9 gives 54. arcTop doubles
            // that to ±108 and lifts by 30, 38 or 46 (i % 3), and fanned narrows it to ±18.9 with
            // a 7-unit offset on odd coins.
            float spread = (i - (coins.Length - 1) * 0.5f) * 12f;
            Vector3 arcTop = cluster + new Vector3(spread * 2f, 30f + (i % 3) * 8f, 0f);
            Vector3 fanned = cluster + new Vector3(spread * 0.35f, (i % 2) * 7f, 0f);

            coin.localPosition = source;
            // A per-coin Canvas with overrideSorting draws the coin one order below the source
            // canvas while it rises. The callback below then moves it onto the HUD's layer, above
            // both canvases.
            Canvas coinLayer = coin.GetComponent<Canvas>();
            if (coinLayer == null) coinLayer = coin.gameObject.AddComponent<Canvas>();
            Canvas sourceCanvas = EffectiveCanvas(origin != null ? origin : parent);
            Canvas hudCanvas = EffectiveCanvas(coinTarget);
            coinLayer.overrideSorting = true;
            coinLayer.sortingLayerID = sourceCanvas != null ? sourceCanvas.sortingLayerID : 0;
            coinLayer.sortingOrder = (sourceCanvas != null ? sourceCanvas.sortingOrder : 1) - 1;
            // Flying coins must not catch clicks meant for the UI beneath them.
            foreach (Graphic graphic in coin.GetComponentsInChildren<Graphic>(true))
                graphic.raycastTarget = false;
            coin.gameObject.SetActive(true);

            // Runs on unscaled time, so the flight still plays while timeScale is 0.
            Sequence flight = DOTween.Sequence().SetUpdate(true);
            coinFlights[i] = flight;
            flight.AppendInterval(i * 0.025f);
            flight.Append(coin.DOLocalMove(arcTop, 0.22f).SetEase(Ease.OutCubic));
            flight.Join(coin.DOScale(0.65f, 0.15f).SetEase(Ease.OutQuad));
            flight.Append(coin.DOLocalMove(fanned, 0.1f).SetEase(Ease.InOutQuad));
            flight.AppendInterval(0.06f);
            flight.AppendCallback(() =>
            {
                coinLayer.sortingLayerID = hudCanvas != null ? hudCanvas.sortingLayerID : 0;
                coinLayer.sortingOrder = Mathf.Max(
                    sourceCanvas != null ? sourceCanvas.sortingOrder : 0,
                    hudCanvas != null ? hudCanvas.sortingOrder : 0) + 1;
            });
            // The last leg tweens a 0-to-1 progress value and re-reads coinTarget's position at
            // every step, so coins follow a target that moves during the 0.42s flight.
            float progress = 0f;
            flight.Append(DOTween.To(() => progress, value =>
            {
                progress = value;
                if (coin == null || coinTarget == null) return;
                Vector3 moving = LocalPoint(coinTarget, coinTarget.rect.center, parent);
                coin.localPosition = Vector3.Lerp(fanned, moving, value);
            }, 1f, 0.42f).SetEase(Ease.InCubic));
            flight.Join(coin.DOScale(0.2f, 0.42f).SetEase(Ease.InQuad));
            flight.Join(coin.DOLocalRotate(Vector3.zero, 0.42f, RotateMode.Fast).SetEase(Ease.OutQuad));
            // Every coin triggers PlayPop as it lands, so the pop restarts once per coin.
            flight.OnComplete(() =>
            {
                if (coin != null) coin.gameObject.SetActive(false);
                PlayPop();
            });
        }
    }

    /// <summary>
    /// Kills running flights and tweens, then returns each coin, hidden and at zero scale, to its
    /// cached pose.
    /// </summary>
    private void ResetCoins()
    {
        if (coins == null) return;
        for (int i = 0; i < coins.Length; i++)
        {
            RectTransform coin = coins[i];
            if (coin == null) continue;
            if (coinFlights != null && i < coinFlights.Length) coinFlights[i]?.Kill();
            coin.DOKill();
            coin.localScale = Vector3.zero;
            coin.anchoredPosition = initialPos[i];
            coin.localRotation = initialRotation[i];
            coin.gameObject.SetActive(false);
        }
    }

    /// <summary>
    /// Climbs from the nearest canvas to the first one that is a root or overrides sorting, since
    /// that canvas's layer and order decide draw order. Returns null if there is none.
    /// </summary>
    private static Canvas EffectiveCanvas(RectTransform rect)
    {
        Canvas canvas = rect.GetComponentInParent<Canvas>();
        while (canvas != null && !canvas.isRootCanvas && !canvas.overrideSorting)
            canvas = canvas.transform.parent?.GetComponentInParent<Canvas>();
        return canvas;
    }

    /// <summary>
    /// Maps a point in source's local space into parent's local space through screen space. The
    /// camera is null for overlay canvases, as RectTransformUtility expects.
    /// </summary>
    private static Vector3 LocalPoint(RectTransform source, Vector2 point, RectTransform parent)
    {
        Canvas sourceCanvas = source.GetComponentInParent<Canvas>();
        Canvas parentCanvas = parent.GetComponentInParent<Canvas>();
        Camera sourceCamera = sourceCanvas != null && sourceCanvas.rootCanvas.renderMode != RenderMode.ScreenSpaceOverlay
            ? sourceCanvas.rootCanvas.worldCamera : null;
        Camera parentCamera = parentCanvas != null && parentCanvas.rootCanvas.renderMode != RenderMode.ScreenSpaceOverlay
            ? parentCanvas.rootCanvas.worldCamera : null;
        Vector2 screen = RectTransformUtility.WorldToScreenPoint(
            sourceCamera, source.TransformPoint(point));
        RectTransformUtility.ScreenPointToLocalPointInRectangle(
            parent, screen, parentCamera, out Vector2 local);
        return new Vector3(local.x, local.y, 0f);
    }

    public void PlayPop()
    {
        // Does nothing while this component is inactive.
        if (targetToScale == null || !isActiveAndEnabled) return;

        // Killing running scale tweens and snapping back first keeps rapid pops from shrinking the
        // target cumulatively.
        targetToScale.DOKill();
        targetToScale.localScale = originalScale;

        targetToScale.DOScale(originalScale * downScale, downDuration)
            .SetEase(Ease.OutQuad)
            .OnComplete(() =>
            {
                if (targetToScale != null)
                    targetToScale.DOScale(originalScale, popDuration)
                         .SetEase(Ease.OutBack);
            });
    }

    public static void AwardCollectionReward(bool advanced = true)
    {
        AwardDefaultReward();
        PlayCollectionFeedback(advanced);
    }

    /// <summary>
    /// Advanced plays "Coins" with a follow-up sound, the coin flight and the pop; basic plays
    /// "CoinsLong" and only the pop. Sound still plays when no active instance exists.
    /// </summary>
    public static void PlayCollectionFeedback(bool advanced = true)
    {
        if (soundManager.Instance != null)
        {
            soundManager.Instance.PlayRandom(advanced ? "Coins" : "CoinsLong");
            if (advanced) soundManager.Instance.PlayCoinsFollowUp();
        }
        if (Instance == null || !Instance.isActiveAndEnabled) return;
        if (advanced) Instance.AnimateCoins();
        Instance.PlayPop();
    }

    public void AddCoinsBasic()
    {
        AwardCollectionReward(advanced: false);
    }

    public void addCoinsAdvanced()
    {
        AwardCollectionReward();
    }

    /// <summary>
    /// Leaves coins hidden and the target at rest scale, so nothing is stranded mid-tween when
    /// re-enabled.
    /// </summary>
    private void OnDisable()
    {
        ResetCoins();
        if (targetToScale != null)
        {
            targetToScale.DOKill();
            targetToScale.localScale = originalScale;
        }
    }

    private void OnDestroy()
    {
        // Clears the registration only if this object holds it.
        if (Instance == this) Instance = null;
    }
}
