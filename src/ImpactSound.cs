using System;
using System.Text;
using BepInEx.Logging;
using UnityEngine;

namespace WeaponsOfMassDestruction;

/// <summary>
/// The blast's voice: built-in audio taken from the game's own effect prefabs and played once,
/// from far away. Nothing is synthesized, and a clip that is missing stays missing.
///
/// The components are children of the effect's own rig, placed at the blast point, so each
/// source is in place before the first frame it is audible.
/// </summary>
internal static class ImpactSound
{
    /// <summary>One ordered sound: which clip it comes from and how it is mixed. A prefab that is
    /// missing in a game build skips its layer and falls back to the second choice.</summary>
    private readonly struct Layer
    {
        public readonly string Role, Prefab, Child, Prefab2, Child2;
        /// <summary>True: starts with the flash instead of after the blast's arrival, loops and
        /// fades out on its own.</summary>
        public readonly bool WithFlash;
        public readonly float After, Gain, Pitch, FullWithinRadii, SilentBeyond;
        public readonly bool Caption;
        /// <summary>The clips worth hearing from the source, by name, used only when the list finds
        /// at least one - null takes them all.</summary>
        public readonly string[] Clips;

        public Layer(string role, string prefab, string child, string prefab2, string child2,
            bool withFlash, float after, float gain, float pitch, float fullWithinRadii, float silentBeyond, bool caption,
            string[] clips)
        {
            Role = role; Prefab = prefab; Child = child; Prefab2 = prefab2; Child2 = child2;
            WithFlash = withFlash; After = after; Gain = gain; Pitch = pitch;
            FullWithinRadii = fullWithinRadii; SilentBeyond = silentBeyond; Caption = caption; Clips = clips;
        }
    }

    /// <summary>
    /// The order and what each part is. Every source is at the blast itself, so the world hears
    /// one blast, the way it sees one.
    /// </summary>
    private static readonly Layer[] Layers = new[]
    {
        new Layer("rumble",
            "fx_leviathan_reaction", "SFX_rumble", "fx_leviathan_leave", "SFX_rumble",
            withFlash: true, after: 0f, gain: 0.8f, pitch: 0.8f, fullWithinRadii: 3f, silentBeyond: 1500f,
            caption: false, clips: null),
        new Layer("crack",
            "sfx_firework_explode", "sfx explosion", "fx_goblinking_nova", "SFx_wall",
            withFlash: false, after: 0f, gain: 1f, pitch: 0.8f, fullWithinRadii: 2f, silentBeyond: 400f,
            caption: true, clips: new[] { "Firework01", "Firework02", "Firework03", "Firework07" }),
        new Layer("boom",
            "fx_fader_meteor_hit", "sfx_fader_meteor_impact", "sfx_unstablerock_explosion", null,
            withFlash: false, after: 0.03f, gain: 0.9f, pitch: 0.75f, fullWithinRadii: 2.5f, silentBeyond: 900f,
            caption: false, clips: null),
        new Layer("tail",
            "sfx_fader_spawn_meteor_impact", null, "sfx_fader_death_explosion", null,
            withFlash: false, after: 0.15f, gain: 0.85f, pitch: 0.85f, fullWithinRadii: 3f, silentBeyond: 1500f,
            caption: false, clips: null),
    };

    /// <summary>How long a rumble takes to come up.</summary>
    private const float RumbleFadeIn = 0.2f;
    /// <summary>How long the rumble is held at full after the blast arrives.</summary>
    private const float RumbleHold = 1.5f;
    /// <summary>How long the rumble takes to fade out.</summary>
    private const float RumbleFadeOut = 3f;
    /// <summary>How far the pitch may wander either way around the layer's choice.</summary>
    private const float PitchSpread = 0.03f;

    internal static int LayerCount => Layers.Length;

    /// <summary>
    /// Adds the ordered sounds to a rig, one per layer that the game has, and says what ended up
    /// where in the note - a missing sound is noted, not a crash. Returns how many layers were
    /// added and, in lastEnd, when the last of them stops.
    /// </summary>
    internal static int Add(Transform rig, Vector3 point, float radius, float arrival, StringBuilder note, out float lastEnd)
    {
        lastEnd = 0f;
        if (AudioMan.instance == null) { note.Append("no audio manager"); return 0; }

        int added = 0;
        for (int i = 0; i < Layers.Length; i++)
        {
            Layer layer = Layers[i];
            if (i > 0) { note.Append("; "); }

            // The rumble starts with the flash, so its offset counts from zero; every other layer
            // counts from the moment the blast arrives at the listener.
            float delay = layer.WithFlash ? layer.After : arrival + layer.After;

            string found = null;
            float end = 0f;
            try
            {
                // The first choice is tried before the second; a layer whose both prefabs are
                // absent yields found == null and is noted as missing.
                if (TryAdd(rig, point, radius, arrival, layer, layer.Prefab, layer.Child, delay, out end))
                {
                    found = Name(layer.Prefab, layer.Child);
                }
                else if (TryAdd(rig, point, radius, arrival, layer, layer.Prefab2, layer.Child2, delay, out end))
                {
                    found = Name(layer.Prefab2, layer.Child2) + " (second choice)";
                }
            }
            catch (Exception e)
            {
                // A layer that throws is noted and skipped, so the remaining layers are still
                // added and counted.
                note.Append(layer.Role).Append(" failed (").Append(e.GetType().Name).Append(": ").Append(e.Message).Append(')');
                continue;
            }

            if (found == null) { note.Append(layer.Role).Append(" MISSING"); continue; }
            added++;
            // lastEnd is the latest stop of any added layer, for example a rumble at delay 0 with
            // arrival 2 ends at 0 + 2 + 1.5 + 3 = 6.5 s.
            if (end > lastEnd) { lastEnd = end; }
            note.Append(layer.Role).Append('=').Append(found).Append(" at ")
                .Append(FxLocal.Num(delay, 2)).Append(" s");
        }
        return added;
    }

    private static string Name(string prefab, string child) => child == null ? prefab : prefab + "/" + child;

    /// <summary>Spawns one prefab's audible parts under the rig and sets every ZSFX on it up for
    /// the layer. False when nothing audible was found; the spawned copy is then removed.</summary>
    private static bool TryAdd(Transform rig, Vector3 point, float radius, float arrival, Layer layer,
        string prefabName, string child, float delay, out float ends)
    {
        ends = 0f;
        GameObject origin = FxLocal.SpawnLocal(
            child == null ? FxLocal.FindPrefab(prefabName) : FxLocal.FindChild(prefabName, child), point, Quaternion.identity, rig);
        // A prefab or child this game build lacks gives null here, which sends Add on to the
        // second choice.
        if (origin == null) { return false; }
        origin.name = "WMD_Impact_" + layer.Role;
        origin.SetActive(true);

        // Stripping runs before the ZSFX scan, so only the sound parts of the copy are configured
        // and kept.
        FxLocal.Strip(origin, FxLocal.Keep.Sound);

        bool added = false;
        foreach (ZSFX sfx in origin.GetComponentsInChildren<ZSFX>(true))
        {
            if (sfx == null) { continue; }
            AudioSource source = sfx.GetComponent<AudioSource>();
            // A component with no source or no clips could never be heard, so it is removed rather
            // than left to play nothing.
            if (source == null || sfx.m_audioClips == null || sfx.m_audioClips.Length == 0) { UnityEngine.Object.DestroyImmediate(sfx); continue; }

            float chosenLength = Choose(sfx, layer.Clips);
            // The floor of 0.1 keeps the pitch positive, so the length division further down never
            // divides by zero or flips sign.
            float pitch = Mathf.Max(0.1f, layer.Pitch);
            sfx.m_playOnAwake = true;
            // Equal minimum and maximum make the delay exact, so layers keep their set order
            // instead of a random spread.
            sfx.m_minDelay = delay;
            sfx.m_maxDelay = delay;
            sfx.m_minVol = layer.Gain;
            sfx.m_maxVol = layer.Gain;
            // A little pitch jitter around the choice, so repeats do not sound pasted.
            sfx.m_minPitch = pitch * (1f - PitchSpread);
            sfx.m_maxPitch = pitch * (1f + PitchSpread);
            sfx.m_closedCaptionToken = layer.Caption ? "$caption_explosion" : "";
            sfx.m_secondaryCaptionToken = "";

            // The ZSFX plays on awake and drives the source, so the source itself must not also
            // start on its own.
            source.playOnAwake = false;
            source.spatialBlend = 1f;
            source.dopplerLevel = 0f;
            source.priority = 32;
            // Full volume extends to a multiple of the blast radius, and silence comes no sooner
            // than four times that distance, so a big blast is never cut off early.
            FxLocal.SetRolloff(source, layer.FullWithinRadii * radius, Mathf.Max(layer.SilentBeyond, 4f * layer.FullWithinRadii * radius));

            if (layer.WithFlash)
            {
                // The rumble loops, fades in, is held until after the blast arrives, then fades out.
                source.loop = true;
                // The rumble is exempt from the concurrent-source cap; the one-shot layers below
                // use 0 instead.
                sfx.m_maxConcurrentSources = -1;
                sfx.m_fadeInDuration = RumbleFadeIn;
                sfx.m_fadeOutOnAwake = true;
                // The fade-out waits through the flash delay, the arrival and the hold, for
                // example 0 + 2 + 1.5 = 3.5 s when arrival is 2.
                sfx.m_fadeOutDelay = delay + arrival + RumbleHold;
                sfx.m_fadeOutDuration = RumbleFadeOut;
                ends = Mathf.Max(ends, sfx.m_fadeOutDelay + RumbleFadeOut);
            }
            else
            {
                source.loop = false;
                sfx.m_maxConcurrentSources = 0;
                sfx.m_fadeInDuration = 0f;
                sfx.m_fadeOutOnAwake = false;
                // Length is divided by the lowest jittered pitch, since a slower clip plays
                // longer, for example 2 s at 0.8 × 0.97 lasts about 2.58 s.
                ends = Mathf.Max(ends, delay + chosenLength / (pitch * (1f - PitchSpread)));
            }
            added = true;
        }
        // A copy with nothing audible is removed so that a failed first choice leaves nothing
        // under the rig.
        if (!added) { UnityEngine.Object.DestroyImmediate(origin); }
        return added;
    }

    /// <summary>Narrows the component to the clips worth hearing from it (only when that list finds
    /// at least one - never an empty sound behind a real one) and returns the longest that remains.</summary>
    private static float Choose(ZSFX sfx, string[] wanted)
    {
        AudioClip[] clips = sfx.m_audioClips;
        if (wanted != null)
        {
            int kept = 0;
            for (int i = 0; i < clips.Length; i++) if (clips[i] != null && Array.IndexOf(wanted, clips[i].name) >= 0) kept++;
            // The list is narrowed only when it matches some but not all clips; no match leaves
            // every clip in place, never an empty list.
            if (kept > 0 && kept < clips.Length)
            {
                AudioClip[] only = new AudioClip[kept];
                for (int i = 0, k = 0; i < clips.Length; i++)
                    if (clips[i] != null && Array.IndexOf(wanted, clips[i].name) >= 0) only[k++] = clips[i];
                sfx.m_audioClips = only;
                clips = only;
            }
        }
        float longest = 0f;
        // Null clips are skipped, and an empty result gives 0, so the layer then ends at its own
        // delay.
        for (int i = 0; i < clips.Length; i++) if (clips[i] != null) longest = Mathf.Max(longest, clips[i].length);
        return longest;
    }
}
