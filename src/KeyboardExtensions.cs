/*
 * Extension checks for a BepInEx KeyboardShortcut that fail when no main key is set and need every
 * modifier held. IsKeyDown is true only on the frame the main key is pressed, and IsKeyHeld is
 * true on every frame while it stays down.
 */
using System.Linq;
using BepInEx.Configuration;
using UnityEngine;

namespace ValheimCuisine;

public static class KeyboardExtensions
{
    public static bool
    IsKeyDown(this KeyboardShortcut shortcut)
    {
        // With no modifiers, All over the empty set is true, so the main key alone decides.
        return shortcut.MainKey != KeyCode.None && UnityEngine.Input.GetKeyDown(shortcut.MainKey)
                                                && shortcut.Modifiers.All(UnityEngine.Input.GetKey);
    }

    public static bool
    IsKeyHeld(this KeyboardShortcut shortcut)
    {
        return shortcut.MainKey != KeyCode.None && UnityEngine.Input.GetKey(shortcut.MainKey)
                                                && shortcut.Modifiers.All(UnityEngine.Input.GetKey);
    }
}
