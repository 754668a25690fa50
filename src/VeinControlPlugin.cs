/*
 * Serves as the BepInEx entry point for both sides. It decides by the product name whether it runs
 * on the dedicated server or on a client, then loads and patches only that side. On Unload it
 * tears down the client helpers before removing all patches.
 */
using BepInEx;
using BepInEx.Unity.IL2CPP;
using HarmonyLib;

namespace VeinControl;

[BepInPlugin(PluginGUID, PluginName, PluginVersion)]
public class VeinControlPlugin : BasePlugin
{
    public const string PluginGUID = "com.zenroVel.VeinControl";
    public const string PluginName = "VeinControl";
    public const string PluginVersion = "1.0.0";

    internal static BepInEx.Logging.ManualLogSource Log;
    internal static bool IsServer;

    private Harmony _harmony;

    public override void Load()
    {
        Log = base.Log;
        // A client hosting or playing solo does not match this name and loads the client part.
        IsServer = UnityEngine.Application.productName == "VRisingServer";
        _harmony = new Harmony(PluginGUID);
        if (IsServer)
        {
            ServerPart.Load();
            _harmony.PatchAll(typeof(ServerPatches));
            Log.LogInfo($"{PluginName} v{PluginVersion} loaded (server part: non-lethal feed cancel, feed key safety net).");
        }
        else
        {
            // The config is bound only on the client, so its entries stay null on the server.
            VeinControlConfig.Bind(Config);
            _harmony.PatchAll(typeof(ClientPatches));
            Log.LogInfo($"{PluginName} v{PluginVersion} loaded (client part: separate feed key, cancel keys, prompt label).");
        }
    }

    public override bool Unload()
    {
        if (!IsServer)
        {
            FeedInput.Teardown();
            FeedHudLabels.Teardown();
        }
        // Removes every patch made with this plugin's Harmony id.
        _harmony?.UnpatchSelf();
        return true;
    }
}
