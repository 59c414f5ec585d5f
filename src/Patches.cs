/*
 * The Harmony patches that join the game's methods to the plugin's static entry points. Each only
 * hands the game method's arguments on; the entry points check Instance, so a stopped plugin does
 * nothing even before UnpatchSelf has run.
 */
using HarmonyLib;

namespace CylaTra.AxeClues
{
    /// <summary>
    /// A runestone read: the prefix prepares the clue before the stone shows its text, the postfix
    /// starts the trail and adds the note. Example: a plain use of a Meadows stone keeps active
    /// true in __state; a held use leaves it false and the postfix does nothing.
    /// </summary>
    [HarmonyPatch(typeof(RuneStone), nameof(RuneStone.Interact))]
    static class RuneStoneInteractPatch
    {
        static void Prefix(RuneStone __instance, Humanoid character, bool hold, out bool __state) { AxeCluesPlugin.BeforeRune(__instance, character, hold, out __state); }
        static void Postfix(RuneStone __instance, bool __state) { AxeCluesPlugin.AfterRune(__instance, __state); }
    }

    /// <summary>
    /// The stone's ShowText runs inside Interact, between BeforeRune and AfterRune, so the pending
    /// clue goes beneath the viewer's text. Example: a Raven text shows no clue.
    /// </summary>
    [HarmonyPatch(typeof(TextViewer), nameof(TextViewer.ShowText))]
    static class TextViewerShowTextPatch
    {
        static void Postfix(TextViewer __instance, TextViewer.Style style) { AxeCluesPlugin.ShowScratchText(__instance, style); }
    }

    /// <summary>Closing the viewer puts its text back and removes the overlay.</summary>
    [HarmonyPatch(typeof(TextViewer), nameof(TextViewer.Hide))]
    static class TextViewerHidePatch
    {
        static void Postfix() { AxeCluesPlugin.HideScratchText(); }
    }

    /// <summary>
    /// The prefix keeps the chest while the GUI still holds it; the postfix acts on it once the
    /// inventory is closed. Example: closing a ruin chest gives its clue.
    /// </summary>
    [HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.Hide))]
    static class InventoryGuiHidePatch
    {
        static void Prefix(InventoryGui __instance, out Container __state) { __state = AxeCluesPlugin.BeforeInventoryHide(__instance); }
        static void Postfix(Container __state) { AxeCluesPlugin.AfterInventoryHide(__state); }
    }

    /// <summary>
    /// The prefix finds the world's UID while it is still listed; the postfix removes its progress
    /// file once it is gone. Example: removing world 42 deletes MelveDexWorlds/world-42.dat.
    /// </summary>
    [HarmonyPatch(typeof(World), nameof(World.RemoveWorld))]
    static class WorldRemoveWorldPatch
    {
        static void Prefix(string name, FileHelpers.FileSource fileSource, out long __state) { __state = AxeCluesPlugin.BeforeWorldDeleted(name, fileSource); }
        static void Postfix(long __state) { AxeCluesPlugin.AfterWorldDeleted(__state); }
    }
}
