using HarmonyLib;
using ProjectM;
using ProjectM.UI;
using Unity.Entities;

namespace VeinControl;

[HarmonyPatch]
internal static class ClientPatches
{
    /// <summary>
    /// Runs before the input system reads the keys: applies config hot reloads,
    /// decides the feed keys and sends the settings to the server.
    /// </summary>
    [HarmonyPatch(typeof(GameplayInputSystem), "OnUpdate")]
    [HarmonyPrefix]
    static void InputPrefix(GameplayInputSystem __instance)
    {
        // Each step has its own try, so one failing step neither skips the later steps nor breaks
        // the game's input update. LogExceptionOnce stops an error that repeats every frame from
        // flooding the log.
        try { VeinControlConfig.PollLiveReload(); }
        catch (System.Exception e) { Util.LogExceptionOnce("PollLiveReload", e); }

        // Reload runs first, so the feed keys decided in this frame already use freshly saved
        // settings.
        try { FeedInput.Prefix(__instance); }
        catch (System.Exception e) { Util.LogExceptionOnce("FeedInput", e); }

        // Tick runs after the reload, so a changed setting reaches the server at its next check.
        try { ClientLink.Tick(__instance.World); }
        catch (System.Exception e) { Util.LogExceptionOnce("ClientLink", e); }
    }

    /// <summary>Relabels the interact prompt after the HUD has updated it.</summary>
    [HarmonyPatch(typeof(InteractHUDSystem), "OnUpdate")]
    [HarmonyPostfix]
    static void InteractHudPostfix(InteractHUDSystem __instance)
    {
        try { FeedHudLabels.Update(__instance); }
        catch (System.Exception e) { Util.LogExceptionOnce("FeedHudLabels", e); }
    }

    /// <summary>Updates the abort line of the feed progress HUD while a bite is running.</summary>
    [HarmonyPatch(typeof(FeedInteractionProgressSystem), "OnUpdate")]
    [HarmonyPostfix]
    static void FeedProgressPostfix(FeedInteractionProgressSystem __instance)
    {
        try { FeedHudLabels.UpdateAbortLine(__instance); }
        catch (System.Exception e) { Util.LogExceptionOnce("FeedHudLabels.AbortLine", e); }
    }

    /// <summary>Reads the setup confirmation from the server.</summary>
    [HarmonyPatch(typeof(ClientChatSystem), "OnUpdate")]
    [HarmonyPrefix]
    static void ChatPrefix(ClientChatSystem __instance)
    {
        // As a prefix this runs before the chat system handles the frame's messages, so the
        // confirmation entity can be removed first.
        try { ClientLink.ReadServerMessages(__instance); }
        catch (System.Exception e) { Util.LogExceptionOnce("ClientLink.Read", e); }
    }
}
