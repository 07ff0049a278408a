/*
 * Removes a vine either with one armed axe swing or after three hand hits, recording it as
 * depleted in the world-state save and then destroying the object. On the axe path, TryArm arms
 * the vine and CutAtAxeImpact breaks it when the swing lands, dropping branch loot and spending
 * one point of axe durability. HitWithHand counts hits and breaks the vine after a short delay.
 * The cutArmed and breaking flags keep the two paths apart: hand hits are ignored while armed or
 * breaking, and arming fails once breaking has begun.
 */
using System.Collections;
using UnityEngine;

[DisallowMultipleComponent]
public sealed class VineAxeCuttable : MonoBehaviour
{
    /// <summary>
    /// True while the vine is armed for a one-shot Axe cut.
    /// </summary>
    public bool IsCutting => cutArmed;

    [SerializeField] GameObject breakEffect;
    bool cutArmed, breaking;
    int handHits;
    public const int HandHitsRequired = 3;

    /// <summary>
    /// Lets the world-state record restore this vine when the object starts.
    /// </summary>
    void Start() => ResourceWorldProgress.Ensure(gameObject).Restore();

    public bool TryArm()
    {
        if (cutArmed || breaking) return false;
        cutArmed = true;
        return true;
    }

    public void CancelArm() => cutArmed = false;

    public void CutAtAxeImpact()
    {
        if (!cutArmed) return;
        cutArmed = false;
        BreakVine(true);
    }

    public void HitWithHand(Vector3 playerPosition)
    {
        if (cutArmed || breaking) return;
        handHits++;
        CardenMilestoneRewards.ActiveToolUsed();
        TreeChopHitShake shake = GetComponent<TreeChopHitShake>();
        if (shake == null) shake = gameObject.AddComponent<TreeChopHitShake>();
        shake.Hit(transform.position - playerPosition);
        CardenSfx.PlayGroup("TreeHitLeafRustle", transform.position, 0.55f, 1.12f);
        // On the third hit, breaking is set at once, so further hits and arming are refused during
        // the 0.30 s wait that lets the final shake play.
        if (handHits >= HandHitsRequired)
        {
            breaking = true;
            StartCoroutine(BreakAfterFinalHandShake());
        }
    }

    IEnumerator BreakAfterFinalHandShake()
    {
        yield return new WaitForSeconds(0.30f);
        BreakVine(false);
    }

    void BreakVine(bool playAxeSound)
    {
        // An axe break is dropped once a hand break is under way; the hand path's own call still
        // passes because it plays no axe sound.
        if (breaking && playAxeSound) return;
        breaking = true;
        ResourceWorldProgress.Ensure(gameObject).RecordDepleted();
        if (playAxeSound)
        {
            CardenMilestoneRewards.ActiveToolUsed();
            CardenSfx.Play(21, transform.position);
        }
        if (breakEffect != null)
        {
            GameObject fx = Instantiate(
                breakEffect, transform.position, transform.rotation);
            Destroy(fx, 1f);
        }
        if (playAxeSound)
        {
            var loot = Resources.Load<TreeShakeLootTable>("TreeShakeLoot");
            if (loot != null && loot.branch != null)
                LootTerrainSafety.Spawn(
                    loot.branch, transform.position + Vector3.up * 0.5f,
                    Quaternion.identity);
            ToolSystem tools = ToolSystem.Instance;
            CardID axe = tools != null
                ? tools.EquippedToolCard(ToolSystem.ToolType.Axe) : null;
            axe?.SpendDurability(1);
            HUDLogic.Instance?.RefreshToolDurabilityHUD();
            tools?.CompleteOneShotAxeCut(gameObject);
            // The broken-tool handling runs only after the cut has been completed and only when
            // the axe has broken.
            if (axe != null && axe.isBroken)
                tools.HandleBrokenToolAndReturnToHand();
        }
        else
            ToolSystem.Instance?.EndInteraction();
        Destroy(gameObject);
    }

    public void Configure(GameObject effect) => breakEffect = effect;
}
