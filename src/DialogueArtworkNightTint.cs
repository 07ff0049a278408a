/*
 * Multiplies every vertex colour of a UI graphic by a tint that blends from the day colour to the
 * night colour as the lighting manager's night blend rises, and optionally dims it at night.
 * LateUpdate rebuilds the mesh only when that tint changes.
 */
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Tints dialogue artwork vertices with the lighting manager's day and night colours.
/// </summary>
[DisallowMultipleComponent]
public sealed class DialogueArtworkNightTint : BaseMeshEffect
{
    Color tint = Color.white;

    [Range(0f, 1f)]
    public float additionalNightBrightness = 1f;

    [Range(0f, 1f)]
    public float nightTintStrength = 1f;
    public bool fullBrightnessInDaylight;

    void LateUpdate()
    {
        lightingManager lighting = lightingManager.Instance;
        Color target = lighting == null
            ? Color.white
            : Color.Lerp(fullBrightnessInDaylight ? Color.white : lighting.worldUIDayColor,
                lighting.worldUINightColor,
                lighting.NightBlend * nightTintStrength);
        if (lighting != null)
        {
            // With additionalNightBrightness at 0.6 and a full night blend, this scales the colour
            // to 0.6; during the day it stays at 1.
            target *= Mathf.Lerp(1f, additionalNightBrightness, lighting.NightBlend);
        }
        // Alpha is forced to 1 so the tint never changes the artwork's transparency.
        target.a = 1f;
        if (target == tint)
        {
            return;
        }

        tint = target;
        if (graphic != null)
        {
            graphic.SetVerticesDirty();
        }
    }

    public override void ModifyMesh(VertexHelper vertices)
    {
        if (!IsActive())
        {
            return;
        }

        UIVertex vertex = new UIVertex();
        for (int i = 0; i < vertices.currentVertCount; i++)
        {
            vertices.PopulateUIVertex(ref vertex, i);
            // Multiplying keeps each vertex's own colour and alpha, with the tint applied on top.
            vertex.color *= tint;
            vertices.SetUIVertex(vertex, i);
        }
    }
}
