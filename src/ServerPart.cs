using System.Collections.Generic;
using System.Globalization;
using System.IO;
using BepInEx;
using BepInEx.Configuration;
using ProjectM;
using ProjectM.Gameplay.Scripting;
using ProjectM.Gameplay.Systems;
using ProjectM.Network;
using Stunlock.Network;
using Unity.Collections;
using Unity.Entities;

namespace VeinControl;

/// <summary>
/// The server half: greets each client, takes its settings from chat, edits its character's
/// input (safety net, spare) and holds back its own hits on a spared target for a short while.
/// </summary>
internal static class ServerPart
{
    private const string Section = "Server";

    private static ConfigEntry<bool> _enableNonLethalCancel;
    private static ConfigEntry<float> _maxSpareGraceSeconds;

    /// <summary>A user's settings from its last valid settings line, with the character it plays.</summary>
    private record struct UserSettings(Entity Character, bool Separate, bool Spare, float Grace);

    // By Util.Key of the user entity.
    private static Dictionary<long, UserSettings> _users;
    /// <summary>End of each grace window (Time.time), by Util.Key of the character and of the victim.</summary>
    private static Dictionary<(long Character, long Victim), float> _graceUntil;
    // Rejected lines already logged, so a client repeating one does not flood the log.
    private static HashSet<string> _droppedLogged;

    internal static void Load()
    {
        // Load gives the server its own entries in the plugin's config file; the client entries are
        // never bound here.
        var cfg = new ConfigFile(Path.Combine(Paths.ConfigPath, VeinControlPlugin.PluginGUID + ".cfg"), true);
        _enableNonLethalCancel = cfg.Bind(Section, "EnableNonLethalCancel", true,
            "Players with VeinControl can stop a bite early and spare the target (never a V Blood boss, never a revive). " +
            "Off: stopping a bite kills the target, as in vanilla.");
        _maxSpareGraceSeconds = cfg.Bind(Section, "MaxSpareGraceSeconds", Protocol.DefaultGraceSeconds,
            new ConfigDescription(
                "Upper limit for the players' SpareGraceSeconds: after a spare, the player's own hits on the spared target " +
                "(and those of the player's minions) do no damage for at most this many seconds. 0 = off.",
                new AcceptableValueRange<float>(0f, 5f)));

        // A fresh load starts with no users and no windows.
        _users = new();
        _graceUntil = new();
        _droppedLogged = new();
    }

    // --- greeting ---------------------------------------------------------------------

    internal static void Greet(ServerBootstrapSystem sys, NetConnectionId netConnectionId)
    {
        var em = sys.EntityManager;
        var userEntity = sys._ApprovedUsersLookup[sys._NetEndPointToApprovedUserIndex[netConnectionId]].UserEntity;
        var user = em.GetComponentData<User>(userEntity);
        // The client reads "spare=0" as: sparing is switched off on this server.
        var message = new FixedString512Bytes(Protocol.Hello + (_enableNonLethalCancel.Value ? "" : " spare=0"));
        ServerChatUtils.SendSystemMessageToClient(em, user, ref message);
        VeinControlPlugin.Log.LogInfo($"Greeting sent to {user.PlatformId}.");
    }

    // --- settings from the clients ------------------------------------------------------

    internal static void ReadSettings(ChatMessageSystem sys)
    {
        var em = sys.EntityManager;
        var entities = sys.__query_661171423_0.ToEntityArray(Allocator.Temp);
        try
        {
            foreach (var entity in entities)
            {
                var text = em.GetComponentData<ChatMessageEvent>(entity).MessageText.ToString();
                if (!text.StartsWith(Protocol.Marker, System.StringComparison.Ordinal)) continue;
                var from = em.GetComponentData<FromCharacter>(entity);

                // Every marked line is meant for this mod, valid or not, and stays out of the chat.
                em.DestroyEntity(entity);

                var line = text.Substring(Protocol.Marker.Length);
                if (!TryParse(line, from.Character, out var settings))
                {
                    if (_droppedLogged.Add(line))
                        VeinControlPlugin.Log.LogWarning($"Settings line dropped (expected 'set {Protocol.Version} ...'): '{line}'");
                    continue;
                }
                _users[Util.Key(from.User)] = settings;
                VeinControlPlugin.Log.LogInfo(
                    $"Settings taken from {em.GetComponentData<User>(from.User).PlatformId}: '{line}' (grace {Util.F(settings.Grace)} s).");
            }
        }
        finally { entities.Dispose(); }
    }

    /// <summary>Reads "set &lt;version&gt; &lt;separate&gt; &lt;spare&gt; &lt;grace&gt;" of this version.</summary>
    private static bool TryParse(string line, Entity character, out UserSettings settings)
    {
        settings = default;
        var p = line.Split(' ');
        if (p.Length != 5 || p[0] != "set" || p[1] != Protocol.Version.ToString(CultureInfo.InvariantCulture)) return false;
        if (!float.TryParse(p[4], NumberStyles.Float, CultureInfo.InvariantCulture, out var grace)) return false;
        // Clamped here, so the window is already min(user's grace, MaxSpareGraceSeconds).
        settings = new UserSettings(character, p[2] == "1", p[3] == "1",
            System.Math.Clamp(grace, 0f, _maxSpareGraceSeconds.Value));
        return true;
    }

    // --- input ------------------------------------------------------------------------

    internal static void EditInput(UpdateEntityInput_Server sys)
    {
        var em = sys.EntityManager;
        foreach (var user in _users.Values)
        {
            var character = user.Character;
            if (!em.HasComponent<EntityInput>(character)) continue;
            var input = em.GetComponentData<EntityInput>(character);
            var s = input.State;
            var all = s.InputsDown | s.InputsPressed | s.InputsUp;

            // The marker is the client's own bit; the game must never see it.
            var remove = Protocol.BiteMarker;

            // Safety net: an unmarked Interact on a separated feed target is a bite the client's
            // feed key did not ask for.
            if (user.Separate && Util.Has(all, Util.Interact) && !Util.Has(all, Protocol.BiteMarker) &&
                Util.TryGetInteractor(em, character, out var it) &&
                Util.IsSeparatedFeedTarget(sys.World, em, it.Target, it.InteractAbilityGuid, false))
            {
                remove |= Util.Interact;
                // Logged on the press only, not for every frame the key is held.
                if (Util.Has(s.InputsDown, Util.Interact))
                    VeinControlPlugin.Log.LogInfo("Bite blocked: Interact without the feed key on a wounded enemy.");
            }

            if (user.Spare && _enableNonLethalCancel.Value && Util.Has(s.InputsDown, Util.Interrupt))
                TrySpare(sys.World, em, character, user.Grace);

            if (!Util.Has(all, remove)) continue;
            input.State = new InputEdit { Remove = remove }.Apply(s);
            em.SetComponentData(character, input);
        }
    }

    /// <summary>
    /// Ends the character's bite on a spareable victim before the game's abort kills it, and opens
    /// the grace window.
    /// </summary>
    private static void TrySpare(World world, EntityManager em, Entity character, float grace)
    {
        var buffs = em.CreateEntityQuery(ComponentType.ReadOnly<Script_Siphon_Blood_Buff_DataShared>()).ToEntityArray(Allocator.Temp);
        try
        {
            foreach (var buff in buffs)
            {
                if (!Util.Same(Util.OwnerOf(em, buff), character)) continue;
                var victim = Util.SpellTargetOf(em, buff);
                if (em.GetComponentData<Script_Siphon_Blood_Buff_DataShared>(buff).IsRevive || Util.IsVBlood(em, victim)) continue;

                DestroyUtility.Destroy(em, buff);
                _graceUntil[(Util.Key(character), Util.Key(victim))] = UnityEngine.Time.time + grace;
                VeinControlPlugin.Log.LogInfo(
                    $"Target spared: {Util.Describe(world, em, victim)} (grace {Util.F(grace)} s).");
            }
        }
        finally { buffs.Dispose(); }
    }

    // --- grace ------------------------------------------------------------------------

    internal static void HoldBackHits(DealDamageSystem sys)
    {
        // Nothing to look at until someone has spared a target.
        if (_graceUntil.Count == 0) return;
        var em = sys.EntityManager;
        var now = UnityEngine.Time.time;
        var events = sys._Query.ToEntityArray(Allocator.Temp);
        try
        {
            foreach (var e in events)
            {
                var hit = em.GetComponentData<DealDamageEvent>(e);
                var victim = Util.Key(hit.Target);
                var owner = Util.OwnerOf(em, hit.SpellSource);
                // A minion's hit is owned by the minion, which is owned by the character.
                if (!InWindow(owner, victim, now) && !InWindow(Util.OwnerOf(em, owner), victim, now)) continue;

                em.DestroyEntity(e);
                VeinControlPlugin.Log.LogInfo(
                    $"Hit held back: {Util.Describe(sys.World, em, owner)} on spared {Util.Describe(sys.World, em, hit.Target)}.");
            }
        }
        finally { events.Dispose(); }
    }

    private static bool InWindow(Entity character, long victim, float now) =>
        _graceUntil.TryGetValue((Util.Key(character), victim), out var until) && now < until;
}
