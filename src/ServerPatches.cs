using HarmonyLib;
using ProjectM;
using ProjectM.Gameplay.Systems;
using ProjectM.Network;
using Stunlock.Network;

namespace VeinControl;

[HarmonyPatch]
internal static class ServerPatches
{
    /// <summary>Greets a user whose client has just connected.</summary>
    [HarmonyPatch(typeof(ServerBootstrapSystem), "OnUserConnected")]
    [HarmonyPostfix]
    static void ConnectedPostfix(ServerBootstrapSystem __instance, NetConnectionId netConnectionId)
    {
        try { ServerPart.Greet(__instance, netConnectionId); }
        catch (System.Exception e) { Util.LogExceptionOnce("ServerPart.Greet", e); }
    }

    /// <summary>Takes the clients' settings lines before the chat posts the frame's messages.</summary>
    [HarmonyPatch(typeof(ChatMessageSystem), "OnUpdate")]
    [HarmonyPrefix]
    static void ChatPrefix(ChatMessageSystem __instance)
    {
        try { ServerPart.ReadSettings(__instance); }
        catch (System.Exception e) { Util.LogExceptionOnce("ServerPart.ReadSettings", e); }
    }

    /// <summary>
    /// Edits the input right after the clients' input is written and before gameplay reads it.
    /// </summary>
    [HarmonyPatch(typeof(UpdateEntityInput_Server), "OnUpdate")]
    [HarmonyPostfix]
    static void InputPostfix(UpdateEntityInput_Server __instance)
    {
        try { ServerPart.EditInput(__instance); }
        catch (System.Exception e) { Util.LogExceptionOnce("ServerPart.EditInput", e); }
    }

    /// <summary>Removes held-back hits before the damage system deals them.</summary>
    [HarmonyPatch(typeof(DealDamageSystem), "OnUpdate")]
    [HarmonyPrefix]
    static void DamagePrefix(DealDamageSystem __instance)
    {
        try { ServerPart.HoldBackHits(__instance); }
        catch (System.Exception e) { Util.LogExceptionOnce("ServerPart.HoldBackHits", e); }
    }
}
