/*
 * Tracks the current story phase through a single instance. At start it resumes from saved
 * tutorial progress, and entering the boat-start phase hides the HUD panels.
 */
using UnityEngine;

public class MainStoryManager : MonoBehaviour
{
    public static MainStoryManager Instance;
    [SerializeField] private StoryPhase currentPhase;

    public StoryPhase CurrentPhase{get{return currentPhase;}}

    void Start()
    {
        // Only a scene that starts at BoatStart is redirected. Saved Infrastructure resumes there,
        // and any other saved phase past BoatStart, including ResearchBegins, resumes at
        // ArriveIsland.
        if (currentPhase==StoryPhase.BoatStart && (StoryPhase)TutorialResumeProgress.Phase!=StoryPhase.BoatStart)
            currentPhase=(StoryPhase)TutorialResumeProgress.Phase==StoryPhase.Infrastructure
                ? StoryPhase.Infrastructure
                : StoryPhase.ArriveIsland;
        SetPhase(currentPhase);
    }

    void OnDestroy()
    {
        if(Instance==this) Instance=null;
    }
    
    void Awake()
    {   
        if(Instance!=null){
            // A duplicate destroys its whole game object, not only this component.
            Destroy(this.gameObject);
            return;
        }
        Instance=this;
    }

    /// <summary>
    /// Declaration order matters, because IsPhaseAtLeast compares the underlying enum values.
    /// </summary>
    public enum StoryPhase
    {
        BoatStart,
        ArriveIsland,
        Infrastructure,
        ResearchBegins
    }

    
    public void setPhase00()
    {
        Debug.Log("Hello hello!");
        // HUDLogic.Instance must already exist when BoatStart is entered.
        HUDLogic.Instance.LeftHUD.SetActive(false);
        HUDLogic.Instance.RightHUD.SetActive(false);
        HUDLogic.Instance.BottomHUD.SetActive(false);
    }

    public void SetPhase(StoryPhase newPhase)
    {
        currentPhase=newPhase;

        Debug.Log("Story Phase: " + currentPhase);

        if(currentPhase==StoryPhase.BoatStart)
        {
            setPhase00();
        }

    }

    public bool IsPhaseAtLeast(StoryPhase phase)
    {
        return currentPhase >= phase;
    }

}
