/*
 * Persists suitcase unpacking progress as a step from 0 to 8, plus a three-bit mask of unlocked
 * navigation widgets, through CardenSave. RecordSuitcaseStep writes the step, the order flag, the
 * mask and the unpacked flag together and never lowers the step. Reads prefer the newest key and
 * fall back through older keys to Cecil's dialogue progress. RestoreSuitcase, Restore and
 * HideCollectedProps apply the saved step and mask to the scene's props, suitcase and HUD icons.
 * Whether the camera or the glasses is collected at step 4 depends on CameraFirstOrder.
 */
using UnityEngine;

/// <summary>
/// Saves unlocked navigation widgets as a bit set and the suitcase unpacking
/// step, deriving both from older save data when the keys are missing.
/// </summary>
public static class WidgetUnlockProgress
{
    public const string SaveKey = "Widgets.Unlocked.v1";
    public const string UnpackedKey = "Widgets.SuitcaseUnpacked.v1";
    public const string StepKey = "Tutorial.SuitcaseStep.v1";
    public const string OrderKey = "Tutorial.SuitcaseOrder.v1";
    private const int CameraBit = 1 << 0;
    private const int MapBit = 1 << 1;
    private const int FieldBit = 1 << 2;
    public const int All = CameraBit | MapBit | FieldBit;

    /// <summary>
    /// True when no step is saved, the step is below 4, or the order flag is at least 2, so only
    /// saves already past step 3 without the flag get the glasses-first order.
    /// </summary>
    public static bool CameraFirstOrder =>
        !CardenSave.HasKey(StepKey) || CardenSave.GetInt(StepKey, 0) < 4 || CardenSave.GetInt(OrderKey, 0) >= 2;

    public static int Mask(NPCDialogueData cecil)
    {
        // Masking with All drops any unknown bits; without the key, legacy progress unlocks all
        // three widgets or none.
        if (CardenSave.HasKey(SaveKey)) return CardenSave.GetInt(SaveKey, 0) & All;
        return LegacyFullyUnpacked(cecil) ? All : 0;
    }

    public static bool FullyUnpacked(NPCDialogueData cecil)
    {
        // Precedence is step key (7 or more), then the unpacked flag, then legacy dialogue
        // progress.
        return CardenSave.HasKey(StepKey)
            ? CardenSave.GetInt(StepKey, 0) >= 7
            : CardenSave.HasKey(UnpackedKey)
                ? CardenSave.GetInt(UnpackedKey, 0) != 0
                : LegacyFullyUnpacked(cecil);
    }
    static bool LegacyFullyUnpacked(NPCDialogueData cecil)
    {
        // Phase 2 counts as unpacked and Phase 0 as not started; in other phases Cecil's saved
        // dialogue decides, and missing or unreadable JSON counts as not unpacked.
        if (TutorialResumeProgress.Phase == 2) return true;
        if (TutorialResumeProgress.Phase == 0 || cecil == null) return false;
        string json=CardenSave.GetString(NPCDialogueProgress.Key(cecil),"");
        if(string.IsNullOrEmpty(json))return false;
        try{
            var state=UnityEngine.JsonUtility.FromJson<NPCDialogueProgress.State>(json);
            return state!=null&&state.version==1&&state.progress>=9;
        }catch(System.Exception){
            return false;
        }
    }

    public static void RecordSuitcaseStep(int step, NPCDialogueData cecil)
    {
        // CameraFirstOrder is read before OrderKey is written. The step never goes backwards:
        // saved 5 and called with 3 stays 5, and the result is clamped to 0 to 8.
        bool cameraFirst=CameraFirstOrder; step=Mathf.Clamp(System.Math.Max(step, SuitcaseStep(cecil)), 0, 8);
        // Writing 2 locks in the camera-first order for all later reads.
        if(cameraFirst)CardenSave.SetInt(OrderKey,2);
        CardenSave.SetInt(StepKey, step);
        // Existing bits are kept. Camera unlocks at step 2, field guide at 3, and map at 4 in
        // camera-first order, otherwise at 5. Example: camera-first at step 4 gives 1|4|2 = 7.
        int mask = Mask(cecil) | (step >= 2 ? CameraBit : 0);
        mask |= step >= 3 ? FieldBit : 0;
        mask |= step >= (cameraFirst ? 4 : 5) ? MapBit : 0;
        CardenSave.SetInt(SaveKey, mask);
        CardenSave.SetInt(UnpackedKey, step >= 7 ? 1 : 0);
        SuitcaseEditorRewards.RestoreCollected(step,cameraFirst); CardenSave.RequestCheckpoint();
    }

    public static int SuitcaseStep(NPCDialogueData cecil)
    {
        // Old saves without a step are estimated from phase, unpacked state and the mask: map bit
        // 5, field bit 3, camera bit 2.
        if(CardenSave.HasKey(StepKey))return Mathf.Clamp(CardenSave.GetInt(StepKey,0),0,8);
        if(TutorialResumeProgress.Phase==0)return 0;
        if(TutorialResumeProgress.Phase==2)return 8;
        if(FullyUnpacked(cecil))return 7;
        int m=Mask(cecil);
        if((m&MapBit)!=0)return 5;
        if((m&FieldBit)!=0)return 3;
        if((m&CameraBit)==0)return 0;
        return 2;
    }

    public static void RestoreSuitcase(ToolSystem tools, NPCDialogueData cecil)
    {
        tools.suitcaseStep = SuitcaseStep(cecil);
        SuitcaseEditorRewards.RestoreCollected(tools.suitcaseStep, CameraFirstOrder);
        // Each prop's index is the step at which it is collected minus one, so it stays visible
        // while step <= index. At step 3 the radio, field book and map are hidden. The camera and
        // glasses slots swap by order.
        var props = new[] { tools.SuitCaseRadio, tools.SuitCaseFieldBook, tools.SuitCaseMap, CameraFirstOrder ? tools.SuitCaseCamera : tools.SuitCaseGlasses, CameraFirstOrder ? tools.SuitCaseGlasses : tools.SuitCaseCamera, tools.SuitCaseBook, tools.SuitGameSystem };
        for (int i = 0; i < props.Length; i++)
            if (props[i] != null) props[i].SetActive(i >= tools.suitcaseStep);
        GameObject suitcase = lightingManager.Instance != null ? lightingManager.Instance.unPackSuitCase : null;
        if (suitcase != null) TentSuitcasePosition.Restore(suitcase.transform);
        // The suitcase is hidden from step 7, shown for steps 1 to 6, and left untouched at step
        // 0.
        if (suitcase != null && tools.suitcaseStep >= 7) suitcase.SetActive(false);
        else if (suitcase != null && tools.suitcaseStep > 0) { suitcase.SetActive(true); }
        // The open animation bool is set for steps 3 to 7 only.
        if (tools.unpackSuitCaseAnim != null && tools.suitcaseStep >= 3 && tools.suitcaseStep < 8)
            tools.unpackSuitCaseAnim.SetBool("open", true);
    }

    public static void Restore(ToolSystem tools, NPCDialogueData cecil)
    {
        int mask = Mask(cecil);
        tools.WidgetIcon1?.SetActive((mask & CameraBit) != 0);
        tools.WidgetIcon2?.SetActive((mask & MapBit) != 0);
        tools.WidgetIcon3?.SetActive((mask & FieldBit) != 0);
        HUDLogic hud = HUDLogic.Instance;
        // The right-side HUD appears once any widget is unlocked.
        if (hud != null) hud.RightHUD.SetActive(mask != 0);
    }

    public static void HideCollectedProps(ToolSystem tools)
    {
        int step = tools.suitcaseStep;
        // Only deactivates props already collected and never reactivates any, unlike
        // RestoreSuitcase.
        void Hide(GameObject prop, int collectedAt) { if (step >= collectedAt && prop != null && prop.activeSelf) prop.SetActive(false); }
        if (step<=0) return;Hide(tools.SuitCaseRadio,1);Hide(tools.SuitCaseFieldBook,2);Hide(tools.SuitCaseMap,3);bool camFirst=CameraFirstOrder;Hide(tools.SuitCaseCamera,camFirst?4:5);Hide(tools.SuitCaseGlasses,camFirst?5:4);Hide(tools.SuitCaseBook,6);Hide(tools.SuitGameSystem,7);
    }
}
