/*
 * An asset, creatable from the editor, storing three colour gradients for ambient light,
 * directional light and fog.
 */
using UnityEngine;

[System.Serializable]
[CreateAssetMenu(fileName = "Lighting preset", menuName = "Scriptables/Lighting Preset", order = 1)]
public class lightingPresets : ScriptableObject
{
    public Gradient AmbientColor; 
    public Gradient DirectionalColor;
    public Gradient FogColor;

    void Start()
    {
        
    }

    
    void Update()
    {
        
    }
}
