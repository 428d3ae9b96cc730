using UnityEngine;
using UnityEngine.InputSystem;

namespace PeakRoguelike;

/// <summary>
/// Bing Bong's lights-out prank: on this scout's screen the sun, the moon and the ambient light go
/// dark for a while. The flashlight key switches a torch on the scout's head on and off meanwhile.
/// End puts back exactly what Begin changed.
/// </summary>
internal class LightsOut : MonoBehaviour
{
    private static readonly int AmbStrength = Shader.PropertyToID("_AmbienceStrength");
    private static LightsOut instance;
    private float until;
    private float ambience;
    private Light sun, moon;
    private float sunWas, moonWas;
    private Light torch;

    internal static bool Active => instance != null;

    internal static void Begin(float seconds)
    {
        if (instance == null)
        {
            var go = new GameObject("PEAK Roguelike - Lights Out");
            DontDestroyOnLoad(go);
            go.hideFlags = HideFlags.HideAndDontSave;
            instance = go.AddComponent<LightsOut>();
            instance.Darken();
            Hud.Toast($"Lights out - [{ModConfig.FlashlightKey.Value}] flashlight", ChoiceScreen.Muted);
        }
        // A second prank while dark only lengthens the night.
        instance.until = Mathf.Max(instance.until, Time.time + seconds);
        Plugin.Log.LogInfo($"Lights out for {seconds:0}s.");
    }

    internal static void End()
    {
        if (instance == null) return;
        instance.Restore();
        Destroy(instance.gameObject);
        instance = null;
        Plugin.Log.LogInfo("Lights back on.");
    }

    private void Darken()
    {
        ambience = Shader.GetGlobalFloat(AmbStrength);
        var dnm = DayNightManager.instance;
        if (dnm != null)
        {
            sun = dnm.sun; moon = dnm.moon;
            if (sun != null) sunWas = sun.intensity;
            if (moon != null) moonWas = moon.intensity;
        }
    }

    private void Restore()
    {
        Shader.SetGlobalFloat(AmbStrength, ambience);
        if (sun != null) sun.intensity = sunWas;
        if (moon != null) moon.intensity = moonWas;
        if (torch != null) Destroy(torch.gameObject);
    }

    private void Update()
    {
        if (Time.time >= until) { End(); return; }
        var kb = Keyboard.current;
        if (kb != null && kb[ModConfig.FlashlightKey.Value].wasPressedThisFrame && !ChoiceScreen.IsOpen) Toggle();
    }

    private void Toggle()
    {
        var me = Character.localCharacter;
        if (me == null) return;
        if (torch == null)
        {
            var go = new GameObject("Flashlight");
            go.transform.SetParent(me.refs.head != null ? me.refs.head : me.transform, false);
            torch = go.AddComponent<Light>();
            torch.type = LightType.Spot;
            torch.range = 25f;
            torch.spotAngle = 55f;
            torch.intensity = 2f;
            torch.enabled = false;
        }
        torch.enabled = !torch.enabled;
        torch.transform.rotation = Quaternion.LookRotation(me.data.lookDirection);
    }

    // After the game's own lighting has run this frame, the dark wins.
    private void LateUpdate()
    {
        Shader.SetGlobalFloat(AmbStrength, 0f);
        if (sun != null) sun.intensity = 0f;
        if (moon != null) moon.intensity = 0f;
        if (torch != null && torch.enabled && Character.localCharacter is { } me)
            torch.transform.rotation = Quaternion.LookRotation(me.data.lookDirection);
    }
}
