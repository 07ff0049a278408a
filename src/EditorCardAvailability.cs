/*
 * Greys out a card view's graphics while the home editor is open and rejects the card, and
 * restores the original colours otherwise. Attach captures the current colours and refreshes at
 * once, and LateUpdate rechecks about every 0.15 seconds of unscaled time.
 */
using UnityEngine;
using UnityEngine.UI;

/// <summary>Dims editor cards while they cannot be used.</summary>
public sealed class EditorCardAvailability : MonoBehaviour
{
    CardID card;
    Graphic[] graphics;Color[] colors;bool? usable;float refreshAt;
    public bool IsUsable=>usable==true;

    public static void Attach(GameObject view,CardID data)
    {
        var availability=view.TryGetComponent(out EditorCardAvailability existing)?existing:view.AddComponent<EditorCardAvailability>();
        // A reattach while dimmed first restores the saved colours, so the dimmed ones are not
        // captured as originals.
        if(availability.usable==false&&availability.graphics!=null)
            for(int i=0;i<availability.graphics.Length;i++)
                if(availability.graphics[i]!=null)availability.graphics[i].color=availability.colors[i];
        // Resetting the state to unknown makes the next Refresh apply colours even if usability is
        // unchanged.
        availability.usable=null;
        availability.card=data;
        availability.graphics=view.GetComponentsInChildren<Graphic>(true);
        availability.colors=new Color[availability.graphics.Length];
        for(int i=0;i<availability.graphics.Length;i++)availability.colors[i]=availability.graphics[i].color;
        availability.Refresh();
    }

    void LateUpdate()
    {
        if(Time.unscaledTime<refreshAt)return;refreshAt=Time.unscaledTime+.15f;Refresh();
    }

    void Refresh()
    {
        var editor=HomeEditorManager.Instance;
        // The card counts as usable whenever there is no editor or the editor is closed.
        bool current=editor==null||!editor.isEditorOpen||editor.CanUseEditorCard(card,null);
        if(current==usable||graphics==null)return;
        usable=current;
        for(int i=0;i<graphics.Length;i++)
            if(graphics[i]!=null)
                graphics[i].color=current?colors[i]:colors[i]*new Color(.4f,.4f,.4f,1f);
    }
}
