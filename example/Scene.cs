using System;
using System.IO;
using System.Linq;
using BepInEx;
using ProjectM;
using ProjectM.Gameplay.Scripting;
using ProjectM.Gameplay.Systems;
using ProjectM.Network;
using ProjectM.Shared;
using ProjectM.UI;
using Stunlock.Core;
using Stunlock.Network;
using Unity.Collections;
using Unity.Entities;
using Unity.Mathematics;
using Unity.Transforms;
using UnityEngine;

namespace VeinControl.Example;

/// <summary>
/// The loader's and the game's part: a config folder of its own, the plugin created and loaded as
/// the loader does it, a world with the game's systems, units to stand next to, and frames.
/// </summary>
public sealed class Scene : IDisposable
{
    public static readonly PrefabGUID FeedAbility = new(-1000), PickUpAbility = new(-2000);
    public const SyncedButtonInputAction Interact = (SyncedButtonInputAction)1, Primary = (SyncedButtonInputAction)2,
        Interrupt = (SyncedButtonInputAction)4096;

    public readonly World World;
    public readonly VeinControlPlugin Plugin;
    public readonly string ConfigFile;

    public Scene(bool server, string config = null)
    {
        UnityEngine.Application.productName = server ? "VRisingServer" : "GameClient";
        Paths.ConfigPath = Directory.CreateTempSubdirectory("VeinControl").FullName;
        ConfigFile = Path.Combine(Paths.ConfigPath, VeinControlPlugin.PluginGUID + ".cfg");
        if (config != null) File.WriteAllText(ConfigFile, config);

        World = new World(server ? "Server" : "Client");
        var prefabs = World.GetOrCreateSystemManaged<PrefabCollectionSystem>()._PrefabLookupMap;
        prefabs.Add(FeedAbility, Em.CreateEntity(ComponentType.ReadOnly<FeedAbilityTag>()), "AB_Feed_Ability");
        prefabs.Add(PickUpAbility, Em.CreateEntity(), "AB_PickUp");
        World.GetOrCreateSystemManaged<InteractSystem>();
        if (server)
        {
            World.GetOrCreateSystemManaged<ServerBootstrapSystem>();
            World.GetOrCreateSystemManaged<ChatMessageSystem>();
            World.GetOrCreateSystemManaged<UpdateEntityInput_Server>();
            World.GetOrCreateSystemManaged<DealDamageSystem>();
        }
        else
        {
            var input = World.GetOrCreateSystemManaged<GameplayInputSystem>();
            input.Keys[KeyCode.F] = Interact;
            input.Keys[KeyCode.Mouse0] = Primary;
            input.Keys[KeyCode.Q] = Interrupt;
            input._InputActionSystem.Bind(ButtonInputAction.Interrupt, "Q");
            input._InputActionSystem.Bind(ButtonInputAction.Primary, "Left Mouse");
            var hud = World.GetOrCreateSystemManaged<InteractHUDSystem>()._InteractHUD;
            hud.InteractKeyText.Text.text = "F";
            hud.InteractKeyText.Text.rectTransform.rect = new Rect(-30f, -30f, 60f, 60f);
            hud.InteractKeyImage.rectTransform.rect = new Rect(-20f, -20f, 40f, 40f);
            World.GetOrCreateSystemManaged<FeedInteractionProgressSystem>()._FeedInteractionProgress.TextAbort.Text.text = "[LMB] Abort";
            World.GetOrCreateSystemManaged<ClientChatSystem>();
        }

        Plugin = new VeinControlPlugin();
        Plugin.Load();
    }

    public EntityManager Em => World.EntityManager;
    public T System<T>() where T : SystemBase => World.GetExistingSystemManaged<T>();

    /// <summary>A character standing at x; the client's own one is its local character.</summary>
    public Entity Character(float x, bool local = false)
    {
        var e = Unit("CHAR_Vampire", x);
        Em.AddComponentData(e, new Interactor());
        Em.AddComponentData(e, new EntityInput());
        if (local) Em.AddComponentData(e, new LocalCharacter());
        return e;
    }

    /// <summary>A wounded unit at x, which can be fed on: an enemy, a V Blood or a slain mount.</summary>
    public Entity Wounded(string name, float x, bool vblood = false, bool mount = false)
    {
        var e = Unit(name, x);
        Em.AddComponentData(e, new BloodConsumeSource { CanBeConsumed = true });
        Em.AddBuffer<InteractAbilityBuffer>(e).Add(new InteractAbilityBuffer { Ability = FeedAbility });
        if (vblood) Em.AddComponentData(e, new VBloodConsumeSource());
        if (mount) Em.AddComponentData(e, new Mountable());
        return e;
    }

    /// <summary>An object at x that Interact picks up (a blood orb, loot).</summary>
    public Entity Item(string name, float x)
    {
        var e = Unit(name, x);
        Em.AddBuffer<InteractAbilityBuffer>(e).Add(new InteractAbilityBuffer { Ability = PickUpAbility });
        return e;
    }

    public Entity Unit(string name, float x)
    {
        var e = Em.CreateEntity();
        var guid = new PrefabGUID(name.Aggregate(17, (h, c) => h * 31 + c));
        Em.AddComponentData(e, guid);
        Em.AddComponentData(e, new LocalToWorld { Value = new float4x4 { c3 = new float4(x, 0f, 0f, 1f) } });
        System<PrefabCollectionSystem>()._PrefabLookupMap.Add(guid, e, name);
        return e;
    }

    /// <summary>The game starts a bite: the siphon buff on the feeder, aimed at the victim.</summary>
    public Entity Bite(Entity feeder, Entity victim, bool revive = false)
    {
        var e = Em.CreateEntity();
        Em.AddComponentData(e, new Script_Siphon_Blood_Buff_DataShared { IsRevive = revive });
        Em.AddComponentData(e, new EntityOwner { Owner = feeder });
        Em.AddComponentData(e, new SpellTarget { Target = new NetworkedEntity { _Entity = victim } });
        return e;
    }

    /// <summary>A message that reaches this side's chat: from the server, or from a user's client.</summary>
    public void Chat(string text, Entity user = default, Entity character = default)
    {
        var e = Em.CreateEntity();
        if (user == Entity.Null)
            Em.AddComponentData(e, new ChatMessageServerEvent { MessageType = (ServerChatMessageType)6, MessageText = new FixedString512Bytes(text) });
        else
        {
            Em.AddComponentData(e, new ChatMessageEvent { MessageType = (ChatMessageType)4, MessageText = new FixedString512Bytes(text) });
            Em.AddComponentData(e, new FromCharacter { User = user, Character = character });
        }
    }

    /// <summary>The chat lines the client's plugin has put up for the server to receive.</summary>
    public string[] Outbox()
    {
        var q = Em.CreateEntityQuery(ComponentType.ReadOnly<SendNetworkEventTag>(), ComponentType.ReadOnly<ChatMessageEvent>());
        var entities = q.ToEntityArray(Allocator.Temp).ToArray();
        var lines = entities.Select(e => Em.GetComponentData<ChatMessageEvent>(e).MessageText.ToString()).ToArray();
        foreach (var e in entities) Em.DestroyEntity(e);
        return lines;
    }

    /// <summary>A user connects to the server, playing the given character.</summary>
    public Entity Connect(Entity character, ulong platformId)
    {
        var user = Em.CreateEntity();
        Em.AddComponentData(user, new User { PlatformId = platformId });
        var boot = System<ServerBootstrapSystem>();
        boot._ApprovedUsersLookup.Add(new ServerClient { UserEntity = user });
        var connection = new NetConnectionId((int)platformId);
        boot._NetEndPointToApprovedUserIndex[connection] = boot._ApprovedUsersLookup.Count - 1;
        boot.OnUserConnected(connection);
        return user;
    }

    /// <summary>One frame of the game, at 60 frames a second; the keys given go down in it.</summary>
    public void Frame(params KeyCode[] press)
    {
        foreach (var key in press) Input.Press(key);
        Time.Advance(1f / 60f);
        foreach (var sys in new SystemBase[]
                 {
                     System<InteractSystem>(), System<GameplayInputSystem>(), System<InteractHUDSystem>(), System<FeedInteractionProgressSystem>(),
                     System<ClientChatSystem>(), System<ChatMessageSystem>(), System<UpdateEntityInput_Server>(), System<DealDamageSystem>(),
                 })
            sys?.Update();
    }

    public void Dispose()
    {
        Plugin.Unload();
        World.Dispose();
        foreach (var key in Enum.GetValues<KeyCode>()) Input.Release(key);
    }
}
