using UnityEngine;
using UnityEngine.PostProcessing;

namespace WeaponsOfMassDestruction;

/// <summary>
/// The picture settings that a rocket in a troll's face straps onto its camera: the game's own ones, copied.
/// Motion blur, depth of field, reflections in screen space, ambient occlusion and the debug views are switched
/// off.
/// </summary>
internal static class TrollCamLook
{
    /// <summary>
    /// A copy of the game's picture settings put on the rocket's camera, with the component that carries it,
    /// and a note saying what it did. null when the game's camera has no picture settings of its own, with the
    /// note saying what was left out.
    /// </summary>
    internal static Object TryAdd(GameObject host, Camera main, bool fog,
        out Behaviour part, out string note)
    {
        // part stays null on every path that returns null, so a caller can test either one.
        part = null;
        PostProcessingBehaviour own = main.GetComponent<PostProcessingBehaviour>();
        if (own == null || own.profile == null)
        {
            note = "the game's camera has no picture settings to copy: no fog, plain colours";
            return null;
        }

        // Instantiate makes a separate profile asset, so the switches below never touch the game's
        // own camera.
        PostProcessingProfile profile = Object.Instantiate(own.profile);
        profile.name = "WMD_TrollCam";

        profile.motionBlur.enabled = false;
        profile.depthOfField.enabled = false;
        profile.screenSpaceReflection.enabled = false;
        profile.ambientOcclusion.enabled = false;
        profile.debugViews.enabled = false;

        // The sky and the world fading into it is the game's fog, and it goes where the camera does unless it is
        // not wanted.
        if (!fog) profile.fog.enabled = false;

        string smoothing = "off";
        if (profile.antialiasing.enabled)
        {
            // Only temporal smoothing is switched off here; any other smoothing method is kept on, and the note
            // reports which case applied.
            if (profile.antialiasing.settings.method == AntialiasingModel.Method.Taa)
            {
                profile.antialiasing.enabled = false;
                smoothing = "off (the game's kind needs every frame)";
            }
            else smoothing = "on";
        }

        PostProcessingBehaviour copy = host.AddComponent<PostProcessingBehaviour>();
        copy.profile = profile;
        // The copy follows the game's own on/off state, so a game with its picture settings off
        // leaves the rocket's off too.
        copy.enabled = own.enabled;
        part = copy;

        note = "the game's own picture settings" + (own.enabled ? "" : " (switched off, as the game's are)")
            + ": fog " + OnOff(profile.fog.enabled) + ", bloom " + OnOff(profile.bloom.enabled)
            + ", colours " + OnOff(profile.colorGrading.enabled) + ", eye adaptation "
            + OnOff(profile.eyeAdaptation.enabled) + ", vignette " + OnOff(profile.vignette.enabled)
            + ", colour fringes " + OnOff(profile.chromaticAberration.enabled) + ", grain "
            + OnOff(profile.grain.enabled) + ", smoothing " + smoothing;
        // The caller gets the copied profile, the same object the new component holds.
        return profile;
    }

    private static string OnOff(bool on) { return on ? "on" : "off"; }
}
