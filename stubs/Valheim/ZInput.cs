// Stand-in for Valheim's ZInput: buttons, keys and mouse buttons that the host holds, with a "down" and "up" in the frame they change.
using System.Collections.Generic;
using UnityEngine;

public partial class ZInput
{
    /// <summary>Per input: whether it is held and the frame in which it last changed.</summary>
    private static readonly Dictionary<string, (bool down, int frame)> s_state = new Dictionary<string, (bool, int)>();

    /// <summary>The pointer on the screen; for a click on the large map the host puts (world x, 0, world z) here.</summary>
    public static Vector3 pointerPosition { get; set; }

    /// <summary>The game's default bindings of buttons to mouse buttons: Attack is the left button, Block the right.</summary>
    private static readonly Dictionary<string, string> s_bound = new Dictionary<string, string> { { "Attack", "mouse:0" }, { "Block", "mouse:1" } };

    public static bool GetButton(string name) => Held("button:" + name) || s_bound.TryGetValue(name, out string bound) && Held(bound);
    public static bool GetButtonDown(string name) => Changed("button:" + name, true) || s_bound.TryGetValue(name, out string bound) && Changed(bound, true);
    public static bool GetButtonUp(string name) => Changed("button:" + name, false) || s_bound.TryGetValue(name, out string bound) && Changed(bound, false);
    public static bool GetKey(KeyCode key, bool logWarning = true) => Held("key:" + key);
    public static bool GetKeyDown(KeyCode key, bool logWarning = true) => Changed("key:" + key, true);
    public static bool GetMouseButton(int button) => Held("mouse:" + button);
    public static bool GetMouseButtonDown(int button) => Changed("mouse:" + button, true);
    public static bool GetMouseButtonUp(int button) => Changed("mouse:" + button, false);
    public static float GetMouseScrollWheel() => 0f;

    /// <summary>For the host: presses or releases a button by its game name ("Use", "Attack", "Jump", ...).</summary>
    public static void SetButton(string name, bool down) => Set("button:" + name, down);

    public static void SetKey(KeyCode key, bool down) => Set("key:" + key, down);

    public static void SetMouseButton(int button, bool down) => Set("mouse:" + button, down);

    /// <summary>For the host: releases everything.</summary>
    public static void Reset()
    {
        s_state.Clear();
        pointerPosition = Vector3.zero;
    }

    private static void Set(string input, bool down)
    {
        if (Held(input) == down) return;
        // The host sets inputs between frames, so the change belongs to the next frame.
        s_state[input] = (down, Time.frameCount + 1);
    }

    private static bool Held(string input) => s_state.TryGetValue(input, out var state) && state.down;

    private static bool Changed(string input, bool down)
    {
        return s_state.TryGetValue(input, out var state) && state.down == down && state.frame == Time.frameCount;
    }
}
