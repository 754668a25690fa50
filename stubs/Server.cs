// Stand-in for the game's dedicated server API (ProjectM, ProjectM.Network,
// ProjectM.Gameplay.Systems): connecting users, chat from clients, the clients' input and damage
// events. Each patched system declares its own OnUpdate, not inlined.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using ProjectM.Network;
using Stunlock.Network;
using Unity.Collections;
using Unity.Entities;

namespace Stunlock.Network
{
    public record struct NetConnectionId(int Value);
}

namespace ProjectM.Network
{
    public struct User { public ulong PlatformId; }
    public struct FromCharacter { public Entity User; public Entity Character; }

    /// <summary>Writes each client's input into its character's EntityInput (the host does it here).</summary>
    public class UpdateEntityInput_Server : SystemBase
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        protected override void OnUpdate() { }
    }
}

namespace ProjectM
{
    /// <summary>A character's input as its client sent it this frame.</summary>
    public struct EntityInput { public SyncedInputState State; }
    public struct DealDamageEvent { public Entity Target; public Entity SpellSource; }

    public class ServerClient { public Entity UserEntity; }

    /// <summary>Approves users; OnUserConnected runs when an approved user's client has connected.</summary>
    public class ServerBootstrapSystem : SystemBase
    {
        public readonly Dictionary<NetConnectionId, int> _NetEndPointToApprovedUserIndex = new();
        public readonly List<ServerClient> _ApprovedUsersLookup = new();

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnUserConnected(NetConnectionId netConnectionId) { }
    }

    public static class ServerChatUtils
    {
        /// <summary>What went to the clients, in order.</summary>
        public static readonly List<(User User, string Text)> Sent = new();

        public static void SendSystemMessageToClient(EntityManager em, User user, ref FixedString512Bytes message) =>
            Sent.Add((user, message.ToString()));
    }

    public static class DestroyUtility
    {
        public static void Destroy(EntityManager em, Entity entity) => em.DestroyEntity(entity);
    }

    /// <summary>Posts the chat messages of the frame and removes their entities.</summary>
    public class ChatMessageSystem : SystemBase
    {
        public EntityQuery __query_661171423_0;
        public readonly List<string> Shown = new();

        protected override void OnCreate() => __query_661171423_0 =
            EntityManager.CreateEntityQuery(ComponentType.ReadOnly<FromCharacter>(), ComponentType.ReadOnly<ChatMessageEvent>());

        [MethodImpl(MethodImplOptions.NoInlining)]
        protected override void OnUpdate()
        {
            foreach (var e in __query_661171423_0.ToEntityArray(Allocator.Temp))
            {
                Shown.Add(EntityManager.GetComponentData<ChatMessageEvent>(e).MessageText.ToString());
                EntityManager.DestroyEntity(e);
            }
        }
    }
}

namespace ProjectM.Gameplay.Systems
{
    /// <summary>Deals the frame's damage events: Dealt keeps each one, and its entity is removed.</summary>
    public class DealDamageSystem : SystemBase
    {
        public EntityQuery _Query;
        public readonly List<DealDamageEvent> Dealt = new();

        protected override void OnCreate() => _Query = EntityManager.CreateEntityQuery(ComponentType.ReadOnly<DealDamageEvent>());

        [MethodImpl(MethodImplOptions.NoInlining)]
        protected override void OnUpdate()
        {
            foreach (var e in _Query.ToEntityArray(Allocator.Temp))
            {
                Dealt.Add(EntityManager.GetComponentData<DealDamageEvent>(e));
                EntityManager.DestroyEntity(e);
            }
        }
    }
}
