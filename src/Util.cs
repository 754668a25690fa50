using System;
using System.Collections.Generic;
using System.Globalization;
using BepInEx.Logging;
using Il2CppInterop.Runtime;
using ProjectM;
using ProjectM.Shared;
using Stunlock.Core;
using Unity.Collections;
using Unity.Entities;
using Unity.Mathematics;
using Unity.Transforms;

namespace VeinControl;

/// <summary>Small utilities used by the server and the client part.</summary>
internal static class Util
{
    internal static ManualLogSource Log => VeinControlPlugin.Log;

    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
    private static readonly HashSet<string> LoggedExceptions = new();

    internal static string F(float v) => v.ToString("0.##", Inv);

    internal static void LogExceptionOnce(string where, Exception ex)
    {
        // The key includes the message, so the same exception type with a different message is
        // logged again. Exact repeats are dropped for the rest of the session.
        var key = where + ":" + ex.GetType().Name + ":" + ex.Message;
        if (LoggedExceptions.Add(key)) Log.LogError($"[{where}] {ex}");
    }

    /// <summary>Checks for the null entity (index 0, version 0).</summary>
    internal static bool IsNull(Entity e) => e.Index == 0 && e.Version == 0;

    /// <summary>
    /// Compares the version as well, so a reused index with a newer version counts as a different
    /// entity.
    /// </summary>
    internal static bool Same(Entity a, Entity b) => a.Index == b.Index && a.Version == b.Version;

    /// <summary>
    /// Index goes to the upper 32 bits and Version to the lower 32. The uint cast stops a negative
    /// version from filling the upper bits. Example: Index 5, Version 2 gives 5·2^32 + 2 =
    /// 21474836482.
    /// </summary>
    internal static long Key(Entity e) => ((long)e.Index << 32) | (uint)e.Version;

    internal const SyncedButtonInputAction Interact = (SyncedButtonInputAction)1;
    internal const SyncedButtonInputAction Interrupt = (SyncedButtonInputAction)4096;
    internal const SyncedButtonInputAction Primary = (SyncedButtonInputAction)2;
    internal const SyncedButtonInputAction None = SyncedButtonInputAction.None;

    /// <summary>
    /// True when any bit of `bit` is set in `set`.
    /// </summary>
    internal static bool Has(SyncedButtonInputAction set, SyncedButtonInputAction bit) =>
        (set & bit) != SyncedButtonInputAction.None;

    // --- feed abilities --------------------------------------------------------------

    // Caches per prefab GUID hash.
    private static readonly Dictionary<int, bool> FeedTagCache = new();
    private static readonly Dictionary<int, string> PrefabNames = new();

    /// <summary>True for prefabs carrying the game's feed ability tag.</summary>
    internal static bool IsFeedAbility(World world, EntityManager em, PrefabGUID ability)
    {
        var guid = ability.GuidHash;
        // Hash 0 is never looked up and is never a feed ability.
        if (guid == 0) return false;
        if (FeedTagCache.TryGetValue(guid, out var known)) return known;

        var result = false;
        try
        {
            var pcs = world.GetExistingSystemManaged<PrefabCollectionSystem>();
            if (pcs != null && pcs._PrefabLookupMap.TryGetValue(ability, out var e) && em.Exists(e))
                result = em.HasComponent<FeedAbilityTag>(e);
        }
        catch (Exception e)
        {
            LogExceptionOnce("IsFeedAbility", e);
        }
        // The answer is cached even when the lookup failed, so each hash is looked up at most once
        // per session.
        FeedTagCache[guid] = result;
        return result;
    }

    /// <summary>
    /// True when the whole interact ability buffer of the unit consists of feed abilities.
    /// </summary>
    internal static bool OnlyFeedAbilities(World world, EntityManager em, Entity u)
    {
        if (!em.HasComponent<InteractAbilityBuffer>(u)) return false;
        // Read-only access to the buffer.
        var buffer = em.GetBuffer<InteractAbilityBuffer>(u, true);
        // An empty buffer does not count as "only feed abilities", so a unit with nothing to
        // interact with is not a feed target.
        if (buffer.Length == 0) return false;
        for (int i = 0; i < buffer.Length; i++)
            if (!IsFeedAbility(world, em, buffer[i].Ability)) return false;
        return true;
    }

    /// <summary>V Blood bosses carry this component while they can be consumed.</summary>
    internal static bool IsVBlood(EntityManager em, Entity e) =>
        !IsNull(e) && em.Exists(e) && em.HasComponent<VBloodConsumeSource>(e);

    internal static bool IsMount(EntityManager em, Entity e) =>
        !IsNull(e) && em.Exists(e) && em.HasComponent<Mountable>(e);

    /// <summary>
    /// Whether Interact is barred from the SeparateFeedKey function for a bite on the
    /// target (client side): a feed ability and a target that can really be bitten.
    /// Mounts are excluded, so healing one's own slain horse works with Interact.
    /// </summary>
    internal static bool IsSeparatedFeedTarget(World world, EntityManager em, Entity target,
        PrefabGUID ability, bool vbloodNeedsFeedKey)
    {
        // The cached feed check runs first. Existence is checked before any component lookups on
        // the target.
        if (!IsFeedAbility(world, em, ability)) return false;
        if (IsNull(target) || !em.Exists(target)) return false;
        if (IsMount(em, target)) return false;
        if (!vbloodNeedsFeedKey && IsVBlood(em, target)) return false;
        return true;
    }

    // --- interactor read -------------------------------------------------------------

    /// <summary>Returns the character's interactor state (false when the component is missing).</summary>
    internal static bool TryGetInteractor(EntityManager em, Entity character, out Interactor interactor)
    {
        interactor = default;
        if (!em.HasComponent<Interactor>(character)) return false;
        interactor = em.GetComponentData<Interactor>(character);
        return true;
    }

    /// <summary>Target of an ability buff (who it is on).</summary>
    internal static Entity SpellTargetOf(EntityManager em, Entity buff) =>
        em.HasComponent<SpellTarget>(buff) ? em.GetComponentData<SpellTarget>(buff).Target._Entity : Entity.Null;

    /// <summary>Owner of an entity.</summary>
    internal static Entity OwnerOf(EntityManager em, Entity e) =>
        em.HasComponent<EntityOwner>(e) ? em.GetComponentData<EntityOwner>(e).Owner : Entity.Null;

    /// <summary>World position of an entity (false when it has no LocalToWorld, e.g. buffs).</summary>
    internal static bool TryPos(EntityManager em, Entity e, out float3 pos)
    {
        pos = default;
        if (!em.HasComponent<LocalToWorld>(e)) return false;
        // Column c3 of the local-to-world matrix holds the translation.
        var p = em.GetComponentData<LocalToWorld>(e).Value.c3;
        pos = new float3(p.x, p.y, p.z);
        return true;
    }

    /// <summary>Squared distance between positions (cheaper than the real distance).</summary>
    internal static float DistSq(float3 a, float3 b)
    {
        var dx = a.x - b.x;
        var dy = a.y - b.y;
        var dz = a.z - b.z;
        // Compare this against a squared radius. Example: a 3 m reach is compared against 9.
        return dx * dx + dy * dy + dz * dz;
    }

    // --- diagnostics -----------------------------------------------------------------

    /// <summary>Name of a prefab for diagnostics (GUID as fallback).</summary>
    internal static string PrefabName(World world, PrefabGUID guid)
    {
        var hash = guid.GuidHash;
        if (hash == 0) return "none";
        if (PrefabNames.TryGetValue(hash, out var cached)) return cached;

        // The numeric hash is the fallback. It is cached as well, so a failed lookup is not
        // retried.
        string name = hash.ToString(CultureInfo.InvariantCulture);
        try
        {
            var pcs = world.GetExistingSystemManaged<PrefabCollectionSystem>();
            if (pcs != null && pcs._PrefabLookupMap.TryGetFixedName(guid, out var fixedName))
                name = $"{fixedName}({hash})";
        }
        catch (Exception e)
        {
            LogExceptionOnce("PrefabName", e);
        }
        PrefabNames[hash] = name;
        return name;
    }

    internal static string Describe(World world, EntityManager em, Entity e)
    {
        if (IsNull(e)) return "nothing";
        if (!em.Exists(e)) return "gone";
        return em.HasComponent<PrefabGUID>(e)
            ? PrefabName(world, em.GetComponentData<PrefabGUID>(e))
            : $"{e.Index}:{e.Version}";
    }
}
