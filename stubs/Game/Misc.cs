// Stand-in for the game's input, cursor, pause state and HUD messages.
using System.Collections.Generic;
using UnityEngine;

public class Game : MonoBehaviour
{
    public static bool m_pause;
    public static bool IsPaused() => m_pause;
}

/// <summary>Buttons by name: pressed this frame, or held until released.</summary>
public static class ZInput
{
    static readonly Dictionary<string, int> s_pressedFrame = new();
    static readonly HashSet<string> s_held = new();
    public static void Press(string name) { s_pressedFrame[name] = Time.frameCount; s_held.Add(name); }
    public static void Release(string name) => s_held.Remove(name);
    public static bool GetButtonDown(string name) => s_pressedFrame.TryGetValue(name, out var frame) && frame == Time.frameCount;
    public static bool GetButton(string name) => s_held.Contains(name);
}

/// <summary>The game's cursor request: menus ask for the cursor, the camera captures it otherwise.</summary>
public static class ZCursor
{
    public static bool IsRequested { get; private set; }
    public static CursorLockMode LockState { get => Cursor.lockState; set => Cursor.lockState = value; }
    public static void Show() { IsRequested = true; Cursor.visible = true; }
    public static void Hide() => IsRequested = false;
}

/// <summary>The HUD's messages are printed.</summary>
public class MessageHud : MonoBehaviour
{
    public enum MessageType { TopLeft = 1, Center = 2 }
    public static void ShowMessage(MessageType type, string text) => Debug.Log($"[HUD] {text}");
}
