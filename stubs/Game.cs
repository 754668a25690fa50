// Stand-in for the game's client API (ProjectM, ProjectM.UI, ProjectM.Network, ProjectM.Shared,
// ProjectM.Gameplay.Scripting, Stunlock.Core, Stunlock.Network): the components, systems and HUD
// that the plugin reads and patches. Each patched system declares its own OnUpdate, not inlined,
// so that Harmony patches that method alone.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Il2CppSystem;
using ProjectM.Network;
using Stunlock.Core;
using Stunlock.Network;
using TMPro;
using Unity.Collections;
using Unity.Entities;
using Unity.Transforms;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;

namespace Stunlock.Core
{
    public record struct PrefabGUID(int GuidHash);
}

namespace Stunlock.Network
{
    public enum ControllerType { Keyboard, Gamepad }
}

namespace ProjectM.Shared
{
    public struct Mountable { }
    public struct VBloodConsumeSource { }
}

namespace ProjectM.Gameplay.Scripting
{
    /// <summary>The buff on a character draining a victim (its SpellTarget).</summary>
    public struct Script_Siphon_Blood_Buff_DataShared { public bool IsRevive; }
}

namespace ProjectM.Network
{
    public enum ChatMessageType { }
    public enum ServerChatMessageType { }
    public struct ChatMessageEvent { public ChatMessageType MessageType; public FixedString512Bytes MessageText; }
    public struct ChatMessageServerEvent { public ServerChatMessageType MessageType; public FixedString512Bytes MessageText; }
    public struct SendNetworkEventTag { }
    public struct NetworkEventType { public int EventId; public bool IsAdminEvent; public bool IsDebugEvent; }
    public struct NetworkedEntity { public Entity _Entity; }

    public static class NetworkEvents
    {
        public const int EventId_ChatMessageEvent = 1;
    }
}

namespace ProjectM
{
    [System.Flags]
    public enum SyncedButtonInputAction { None = 0 }

    public enum ButtonInputAction { Primary, Interrupt }

    public struct SyncedInputState
    {
        public SyncedButtonInputAction InputsDown, InputsPressed, InputsUp;
    }

    public struct BloodConsumeSource { public bool CanBeConsumed; }
    public struct FeedAbilityTag { }
    public struct InteractAbilityBuffer { public PrefabGUID Ability; }
    public struct Interactor { public Entity Target; public PrefabGUID InteractAbilityGuid; }
    public struct SpellTarget { public NetworkedEntity Target; }
    public struct EntityOwner { public Entity Owner; }
    /// <summary>Marks the character this client plays.</summary>
    public struct LocalCharacter { }

    /// <summary>
    /// Picks each interactor's target: the nearest unit in reach with an interact ability, a
    /// blood source only while it can be consumed.
    /// </summary>
    public class InteractSystem : SystemBase
    {
        private const float Reach = 3f;

        protected override void OnUpdate()
        {
            var em = EntityManager;
            var units = em.CreateEntityQuery(ComponentType.ReadOnly<InteractAbilityBuffer>(), ComponentType.ReadOnly<LocalToWorld>()).ToEntityArray(Allocator.Temp);
            foreach (var actor in em.CreateEntityQuery(ComponentType.ReadOnly<Interactor>(), ComponentType.ReadOnly<LocalToWorld>()).ToEntityArray(Allocator.Temp))
            {
                var it = new Interactor();
                var best = Reach * Reach;
                foreach (var u in units)
                {
                    var buffer = em.GetBuffer<InteractAbilityBuffer>(u);
                    if (buffer.Length == 0 || em.HasComponent<BloodConsumeSource>(u) && !em.GetComponentData<BloodConsumeSource>(u).CanBeConsumed) continue;
                    var d = DistSq(em.GetComponentData<LocalToWorld>(actor), em.GetComponentData<LocalToWorld>(u));
                    if (d <= best) (best, it.Target, it.InteractAbilityGuid) = (d, u, buffer[0].Ability);
                }
                em.SetComponentData(actor, it);
            }
        }

        private static float DistSq(LocalToWorld a, LocalToWorld b)
        {
            float x = a.Value.c3.x - b.Value.c3.x, y = a.Value.c3.y - b.Value.c3.y, z = a.Value.c3.z - b.Value.c3.z;
            return x * x + y * y + z * z;
        }
    }

    public static class ConsoleShared
    {
        public static bool TryGetLocalCharacterInCurrentWorld(out Entity character, World world)
        {
            var found = world.EntityManager.CreateEntityQuery(ComponentType.ReadOnly<LocalCharacter>()).ToEntityArray(Allocator.Temp);
            character = found.Length > 0 ? found[0] : Entity.Null;
            return found.Length > 0;
        }
    }

    /// <summary>Prefab GUIDs to their prefab entities and names.</summary>
    public class PrefabLookupMap
    {
        private readonly Dictionary<PrefabGUID, (Entity Prefab, string Name)> _map = new();
        public void Add(PrefabGUID guid, Entity prefab, string name) => _map[guid] = (prefab, name);

        public bool TryGetValue(PrefabGUID guid, out Entity prefab)
        {
            var found = _map.TryGetValue(guid, out var p);
            prefab = p.Prefab;
            return found;
        }

        public bool TryGetFixedName(PrefabGUID guid, out string name)
        {
            var found = _map.TryGetValue(guid, out var p);
            name = p.Name;
            return found;
        }
    }

    public class PrefabCollectionSystem : SystemBase
    {
        public readonly PrefabLookupMap _PrefabLookupMap = new();
    }

    public struct BindingDisplayInfo { public string InputText; }

    /// <summary>The player's key bindings: action names and control icons from two tables.</summary>
    public class InputActionSystem : SystemBase
    {
        private readonly Dictionary<ButtonInputAction, string> _actionKeys = new();
        private readonly Dictionary<string, (string Text, Sprite Icon)> _controls = new();

        public int InputChangeVersion { get; private set; }

        /// <summary>Rebinds an action (the game's keybinding menu).</summary>
        public void Bind(ButtonInputAction action, string keyText)
        {
            _actionKeys[action] = keyText;
            InputChangeVersion++;
        }

        /// <summary>Gives a control path the name and icon that the input layout shows for it.</summary>
        public void SetControl(string path, string text, Sprite icon) => _controls[path] = (text, icon);

        public BindingDisplayInfo GetBindingDisplayInfo(ButtonInputAction action, bool keyboard, bool allowEmpty,
            Nullable_Unboxed<ControllerType> controller) =>
            new() { InputText = keyboard && _actionKeys.TryGetValue(action, out var text) ? text : "" };

        public void GetBindingDisplayInfo(InputAction action, int bindingIndex, out string text, out Sprite icon,
            out bool isComposite, bool allowEmpty, Nullable_Unboxed<ControllerType> controller)
        {
            _controls.TryGetValue(action.binding, out var control);
            (text, icon, isComposite) = (control.Text ?? "", control.Icon, false);
        }
    }

    /// <summary>
    /// Reads the bound keys into the State singleton, then sends it: Sent is what reaches the
    /// server this frame.
    /// </summary>
    public class GameplayInputSystem : SystemBase
    {
        public struct GameplayInput { public SyncedInputState InputState; }
        public struct State { public GameplayInput Input; }

        public InputActionSystem _InputActionSystem;
        /// <summary>Keys and the buttons they press.</summary>
        public readonly Dictionary<KeyCode, SyncedButtonInputAction> Keys = new();
        public SyncedInputState Sent;
        private Entity _state;

        protected override void OnCreate()
        {
            _InputActionSystem = World.GetOrCreateSystemManaged<InputActionSystem>();
            _state = EntityManager.CreateEntity(ComponentType.ReadWrite<State>());
        }

        public override void Update()
        {
            var s = new SyncedInputState();
            foreach (var (key, button) in Keys)
            {
                if (Input.GetKeyDown(key)) s.InputsDown |= button;
                if (Input.GetKey(key)) s.InputsPressed |= button;
                if (Input.GetKeyUp(key)) s.InputsUp |= button;
            }
            EntityManager.SetComponentData(_state, new State { Input = new GameplayInput { InputState = s } });
            base.Update();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        protected override void OnUpdate() => Sent = EntityManager.GetComponentData<State>(_state).Input.InputState;
    }
}

namespace ProjectM.UI
{
    public class LocalizedText { public TextMeshProUGUI Text = new(); }

    public class InteractHUDParent
    {
        public LocalizedText InteractKeyText = new(), InteractNameText = new();
        public Image InteractKeyImage = new();
    }

    /// <summary>The floating interact prompt: the local character's interact target and the key circle.</summary>
    public class InteractHUDSystem : SystemBase
    {
        public InteractHUDParent _InteractHUD = new();
        public Entity _LastInteractTarget;
        public PrefabGUID _LastInteractAbilityGuid;

        [MethodImpl(MethodImplOptions.NoInlining)]
        protected override void OnUpdate()
        {
            Interactor it = default;
            if (ConsoleShared.TryGetLocalCharacterInCurrentWorld(out var local, World) && EntityManager.HasComponent<Interactor>(local))
                it = EntityManager.GetComponentData<Interactor>(local);
            _LastInteractTarget = it.Target;
            _LastInteractAbilityGuid = it.InteractAbilityGuid;
        }
    }

    public class FeedInteractionProgress { public LocalizedText TextAbort = new(); }

    public class FeedInteractionProgressSystem : SystemBase
    {
        public FeedInteractionProgress _FeedInteractionProgress = new();

        [MethodImpl(MethodImplOptions.NoInlining)]
        protected override void OnUpdate() { }
    }

    /// <summary>Shows the messages from the server in the chat and removes their entities.</summary>
    public class ClientChatSystem : SystemBase
    {
        public EntityQuery _ReceiveChatMessagesQuery;
        public readonly List<string> Shown = new();

        protected override void OnCreate() =>
            _ReceiveChatMessagesQuery = EntityManager.CreateEntityQuery(ComponentType.ReadOnly<ChatMessageServerEvent>());

        [MethodImpl(MethodImplOptions.NoInlining)]
        protected override void OnUpdate()
        {
            foreach (var e in _ReceiveChatMessagesQuery.ToEntityArray(Allocator.Temp))
            {
                Shown.Add(EntityManager.GetComponentData<ChatMessageServerEvent>(e).MessageText.ToString());
                EntityManager.DestroyEntity(e);
            }
        }
    }
}
