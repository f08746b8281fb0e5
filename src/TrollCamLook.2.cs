// WeaponsOfMassDestructionMod/WeaponsOfMassDestructionMod/TrollCamLook.cs
using System;
using UnityEngine;
using UnityEngine.PostProcessing;

namespace WeaponsOfMassDestruction
{
    /// <summary>
    /// Builds the troll camera's picture settings from a copy of the game camera's profile. The
    /// copy is returned so the caller owns it and can destroy it.
    /// </summary>
    internal static class TrollCamLook
    {
        // The look the troll camera takes over from the game's: their own settings, but a copy of
        // them, so nothing here changes what the game looks like. Null, with a note, when the game's
        // camera has no picture settings to copy.
        internal static UnityEngine.Object TryAdd(GameObject host, Camera main, out Behaviour part, out string note)
        {
            part = null;
            var post = main.GetComponent<PostProcessingBehaviour>();
            if (post == null || post.profile == null)
            {
                note = "the game's camera has no picture settings to copy: no fog, plain colours";
                return null;
            }
            //   A copy: the game's own profile is not touched.
            var profile = UnityEngine.Object.Instantiate(post.profile); profile.name = "WMD_TrollCam";
            // These effects are turned off on the copy only; the game's profile keeps them as they
            // were.
            profile.motionBlur.enabled = false;
            profile.depthOfField.enabled = false;
            profile.screenSpaceReflection.enabled = false;
            profile.ambientOcclusion.enabled = false;
            profile.debugViews.enabled = false;
            var smoothing = "off";
            if (profile.antialiasing.enabled)
            {
                // Temporal antialiasing is dropped. Any other method stays as the game has it.
                if (profile.antialiasing.settings.method == AntialiasingModel.Method.Taa)
                {
                    profile.antialiasing.enabled = false;
                    smoothing = "off (the game's kind needs every frame)";
                }
                else smoothing = "on";
            }
            var pp = host.AddComponent<PostProcessingBehaviour>();
            pp.profile = profile;
            pp.enabled = post.enabled;                      //   Off where the game's camera is off
            part = pp;
            // The note records which of the game's effects the copy still carries, for the log.
            note = "the game's own picture settings" + (post.enabled ? "" : " (switched off, as the game's are)")
                + ": fog " + OnOff(profile.fog.enabled)
                + ", bloom " + OnOff(profile.bloom.enabled)
                + ", colours " + OnOff(profile.colorGrading.enabled)
                + ", eye adaptation " + OnOff(profile.eyeAdaptation.enabled)
                + ", vignette " + OnOff(profile.vignette.enabled)
                + ", colour fringes " + OnOff(profile.chromaticAberration.enabled)
                + ", grain " + OnOff(profile.grain.enabled)
                + ", smoothing " + smoothing;
            return profile;
        }

        private static string OnOff(bool on) { return on ? "on" : "off"; }
    }
}
