using HarmonyLib;

namespace VeinControl;

[HarmonyPatch]
internal static class ServerPatches
{
}
