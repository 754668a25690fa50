using System;
using System.Collections.Generic;
using System.Text;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using BepInEx.Unity.IL2CPP;
using ProjectM;
using ProjectM.Gameplay.Scripting;
using ProjectM.Shared;
using ProjectM.UI;
using Stunlock.Network;
using TMPro;
using Unity.Collections;
using Unity.Entities;
using Unity.Mathematics;
using Unity.Transforms;
using UnityEngine;
using UnityEngine.UI;
using Il2CppInterop.Runtime;
using HarmonyLib;

namespace VeinControl;

// =============================================================================================
//
//  VeinControl — the local player's feed key, a client-side feed mask, and the HUD labels that
//  name the keys involved:
//
//  1. FeedInput edits the GameplayInputSystem snapshot each frame (InputEdit).
//  2. FeedMask clears BloodConsumeSource.CanBeConsumed on nearby Feed-only units while on, and
//     puts back exactly what it changed.
//  3. FeedHudLabels relabels the interact prompt with the feed key and the feed bar's abort
//     line with the player's live bindings; KeyVisuals supplies key names and icons.
//
// =============================================================================================

/// <summary>
/// An edit to the synced button masks: bits to add to each of Down, Pressed and Up, and bits to
/// remove from all three.
/// </summary>
internal struct InputEdit
{
    public SyncedButtonInputAction AddDown;
    public SyncedButtonInputAction AddPressed;
    public SyncedButtonInputAction AddUp;
    public SyncedButtonInputAction Remove;

    /// <summary>
    /// When false, Prefix skips the write-back, so the game's input state is left exactly as read.
    /// </summary>
    public bool Any => AddDown != 0 || AddPressed != 0 || AddUp != 0 || Remove != 0;

    /// <summary>
    /// Removal first, then addition, so a bit both removed and added ends up set.
    /// </summary>
    public SyncedInputState Apply(SyncedInputState s)
    {
        // Remove clears the bit in all three masks, but each add goes only into its own mask.
        s.InputsDown    = (s.InputsDown    & ~Remove) | AddDown;
        s.InputsPressed = (s.InputsPressed & ~Remove) | AddPressed;
        s.InputsUp      = (s.InputsUp      & ~Remove) | AddUp;
        return s;
    }
}

// =============================================================================================
//  1. Input edits for the local player
// =============================================================================================

internal static partial class FeedInput
{
    /// <summary>
    /// Frames the feed mask stays on after the last frame it was requested.
    /// </summary>
    private const int MaskTailFrames = 20;

    /// <summary>
    /// The world the state entity was found in; Teardown also restores the mask through this world.
    /// </summary>
    private static World _stateWorld;
    private static Entity _stateEntity;

    private static EntityQuery _siphonQuery;
    private static World _siphonWorld;

    private static bool _feedInject;
    private static SyncedButtonInputAction _feedMarker;

    private static bool _pendingFeedPress;

    private static bool _toggleArmed;

    /// <summary>Whether the local player was feeding last frame.</summary>
    private static bool _wasFeeding;

    private static bool _interruptUpNext;
    private static bool _interactUpNext;

    private static bool _heldBack;

    /// <summary>Last interact target and ability DiagTarget logged, so only changes are logged.</summary>
    private static Entity _lastDiagTarget;
    private static int _lastDiagAbility;

    /// <summary>
    /// True while the local player is draining a target that is neither a revive nor a V Blood.
    /// </summary>
    internal static bool SpareableFeedActive { get; private set; }

    /// <summary>
    /// The current frame's <c>InputActionSystem</c>, kept so the HUD labels can read the
    /// player's live bindings instead of hard-coding them. It is refreshed at the top of every
    /// frame <see cref="Prefix"/> sees.
    /// </summary>
    internal static InputActionSystem InputActions { get; private set; }

    /// <summary>
    /// Plugin unload: put the client feed mask back the way it was, in the world it was
    /// written into.
    /// </summary>
    internal static void Teardown()
    {
        // Exceptions are swallowed because the world may already be torn down at unload. Restore
        // does nothing when the mask is off.
        try { if (_stateWorld != null && _stateWorld.IsCreated) FeedMask.Restore(_stateWorld.EntityManager, "plugin unloaded"); }
        catch { }
    }


    /// <summary>
    /// Cache the GameplayInputSystem.State singleton entity for this world — we need the same
    /// entity for the read and the write.
    /// </summary>
    private static bool FindState(World world, EntityManager em)
    {
        // Re-queries when the world changes or the cached entity has been destroyed.
        if (_stateWorld == world && em.Exists(_stateEntity)) return true;

        _stateWorld  = world;
        // Cleared first so a failed lookup leaves it Null. The next frame then fails the Exists
        // check and queries again.
        _stateEntity = Entity.Null;

        EntityQuery q = em.CreateEntityQuery(ComponentType.ReadWrite<GameplayInputSystem.State>());
        // Only the first State entity is used; the Temp array is disposed even if indexing throws.
        var arr = q.ToEntityArray(Allocator.Temp);
        try { if (arr.Length > 0) _stateEntity = arr[0]; }
        finally { arr.Dispose(); }

        if (Util.IsNull(_stateEntity))
        {
            // Logged once, though the lookup is retried every frame.
            Util.LogExceptionOnce("FindState",
                new Exception("GameplayInputSystem.State not found: VeinControl cannot change any input in this world."));
            return false;
        }
        return true;
    }

    internal static void Prefix(GameplayInputSystem sys)
    {
        World world = sys.World;
        EntityManager em = sys.EntityManager;

        // Set before any early return, so the HUD labels get the bindings even in menus and
        // loading screens.
        InputActions = sys._InputActionSystem;

        // Without a local character nothing below runs, including the mask's expiry.
        if (!ConsoleShared.TryGetLocalCharacterInCurrentWorld(out Entity local, world))
            return; // menu, loading screen: no local character

        if (!FindState(world, em)) return;

        // The frame count is the clock for the mask window; Tick runs before the Enabled check, so
        // a window set while enabled still expires after disabling.
        int now = UnityEngine.Time.frameCount;
        // Once a frame: let the mask expire when nothing has kept it alive.
        FeedMask.Tick(em, now);

        // One master switch for every piece of this plugin: with VeinControlConfig.Enabled off,
        // input and the feed mask are V Rising's own.
        if (!VeinControlConfig.Enabled.Value)
        {
            // Restore is a no-op once the mask is off, so calling it every disabled frame costs
            // one flag check. Clearing the press flags keeps a stale press from firing when the
            // plugin is switched back on.
            FeedMask.Restore(em, "VeinControl disabled");
            ResetPressState();
            return;
        }

        FeedInfo info = LocalFeed(world, em, local);
        // Read by FeedHudLabels.UpdateAbortLine to decide whether to relabel the feed bar.
        SpareableFeedActive = info.Feeding && !info.IsRevive && !info.VBlood;

        var state = em.GetComponentData<GameplayInputSystem.State>(_stateEntity);
        SyncedInputState s = state.Input.InputState;

        InputEdit edit = info.Feeding
            ? DecideWhileFeeding(world, info, s)
            : DecideNotFeeding(world, em, local, s, now);

        // Updated before the early return, so it tracks every frame, not just frames that edit
        // input.
        _wasFeeding = info.Feeding;
        if (!edit.Any) return;

        // State and Input are structs, so each level is copied out, edited and written back.
        // Without the SetComponentData the edit would be lost.
        var input = state.Input;
        input.InputState = edit.Apply(s);
        state.Input = input;
        em.SetComponentData(_stateEntity, state);
    }

    private static void ResetPressState()
    {
        _feedInject = false;
        _pendingFeedPress = false;
        _heldBack = false;
    }


    // -----------------------------------------------------------------------------------------
    //  The local player's feeding state
    // -----------------------------------------------------------------------------------------

    private static FeedInfo LocalFeed(World world, EntityManager em, Entity local)
    {
        // The query is cached per world and rebuilt when the world changes.
        if (_siphonWorld != world)
        {
            _siphonQuery = em.CreateEntityQuery(
                ComponentType.ReadOnly<Script_Siphon_Blood_Buff_DataShared>());
            _siphonWorld = world;
        }

        FeedInfo info = default;
        var arr = _siphonQuery.ToEntityArray(Allocator.Temp);
        try
        {
            // No break: if the local player owns several siphon buffs, the last one in query order
            // fills the info.
            for (int i = 0; i < arr.Length; i++)
            {
                Entity siphon = arr[i];
                // Siphons owned by other players are skipped.
                if (!Util.Same(Util.OwnerOf(em, siphon), local)) continue;

                info.Feeding = true;
                info.IsRevive = em.GetComponentData<Script_Siphon_Blood_Buff_DataShared>(siphon).IsRevive;
                info.Victim = Util.SpellTargetOf(em, siphon);
                info.VBlood = Util.IsVBlood(em, info.Victim);
            }
        }
        finally { arr.Dispose(); }

        return info;
    }



    /// <summary>
    /// Log the interact target and the ability it offers. Only ever when the answer changes,
    /// and only with diagnostics on.
    /// </summary>
    private static void DiagTarget(World world, EntityManager em, Interactor it, bool feedable, bool separated)
    {
        if (!VeinControlConfig.LogDiagnostics.Value) return;

        // Dedupe on target and ability together, so a new ability on the same target is still
        // logged.
        if (Util.Same(it.Target, _lastDiagTarget) && it.InteractAbilityGuid.GuidHash == _lastDiagAbility)
            return;

        // Remembered before the null check, so leaving a target and coming back to it logs again.
        _lastDiagTarget  = it.Target;
        _lastDiagAbility = it.InteractAbilityGuid.GuidHash;

        if (Util.IsNull(it.Target)) return;

        bool isFeed = Util.IsFeedAbility(world, em, it.InteractAbilityGuid);
        VeinControlConfig.Diag($"interact target {Util.Describe(world, em, it.Target)} via {Util.PrefabName(world, it.InteractAbilityGuid)}: " +
            $"feedTag={isFeed} mount={Util.IsMount(em, it.Target)} vblood={Util.IsVBlood(em, it.Target)} -> " +
            $"{(separated ? "needs the feed key" : feedable ? "Feed allowed with Interact" : "normal interaction")}");
    }

    /// <summary>The local player's current drain, if any.</summary>
    private struct FeedInfo
    {
        public bool Feeding;
        public bool IsRevive;
        public bool VBlood;
        public Entity Victim;
    }
}

/// <summary>
/// The client-side feed mask: while on, Feed-only units near the local player have
/// <see cref="BloodConsumeSource.CanBeConsumed"/> cleared. It stays on until the frame it was
/// last kept alive for has passed, and <see cref="Restore"/> puts back exactly what was changed.
/// </summary>
internal static class FeedMask
{
    /// <summary>
    /// How far a unit may be from the player and still be masked.
    /// </summary>
    private const float Range = 10f;

    private static EntityQuery _query;
    private static World _queryWorld;

    /// <summary>What we changed on the client, so the restore is exact.</summary>
    private static readonly List<Entity> Masked = new List<Entity>();

    /// <summary>
    /// The last frame the mask is kept on; <see cref="Tick"/> restores once it has passed.
    /// </summary>
    private static int _until = -1;

    /// <summary>On while any client mask is applied.</summary>
    internal static bool On { get; private set; }

    /// <summary>
    /// Turn the mask on (or extend it) until <paramref name="until"/>, and clear
    /// <see cref="BloodConsumeSource.CanBeConsumed"/> on every Feed-only unit in range that
    /// still has it set. V Blood units are only included when <paramref name="includeVBlood"/>.
    /// </summary>
    internal static void Activate(World world, EntityManager em, Entity local, int until, bool includeVBlood)
    {
        // Math.Max means a shorter request never cuts an existing window short.
        _until = Math.Max(_until, until);
        // Captured before On is set, so the log can say "on" versus "extended".
        bool first = !On;
        On = true;

        int before = Masked.Count;
        if (_queryWorld != world)
        {
            _query = em.CreateEntityQuery(
                ComponentType.ReadOnly<BloodConsumeSource>(),
                ComponentType.ReadOnly<InteractAbilityBuffer>());
            _queryWorld = world;
        }

        bool hasPos = Util.TryPos(em, local, out float3 lp);
        var named = VeinControlConfig.LogDiagnostics.Value ? new StringBuilder() : null;
        var arr = _query.ToEntityArray(Allocator.Temp);
        try
        {
            for (int i = 0; i < arr.Length; i++)
            {
                Entity e = arr[i];
                if (Util.IsMount(em, e)) continue;
                if (!includeVBlood && Util.IsVBlood(em, e)) continue;
                // Squared distance against 10 × 10 = 100. If either position is unknown, the range
                // check is skipped and the unit can still be masked.
                if (hasPos && Util.TryPos(em, e, out float3 p) && Util.DistSq(lp, p) > Range * Range) continue;
                // Only units whose interact abilities are all Feed are masked.
                if (!Util.OnlyFeedAbilities(world, em, e)) continue;

                BloodConsumeSource bcs = em.GetComponentData<BloodConsumeSource>(e);
                // Units already not consumable are skipped. That covers both the game's own and
                // those already in Masked, so Masked holds no duplicates and Restore only
                // re-enables what this class turned off.
                if (!bcs.CanBeConsumed) continue;
                bcs.CanBeConsumed = false;
                em.SetComponentData(e, bcs);
                Masked.Add(e);
                // The log text is capped near 400 characters; masking and counting go on past the
                // cap.
                if (named != null && named.Length < 400) named.Append(' ').Append(Util.Describe(world, em, e));
            }
        }
        finally { arr.Dispose(); }

        // Logs only when the mask turns on or new units joined.
        if (named != null && (first || Masked.Count > before))
            VeinControlConfig.Diag($"client mask {(first ? "on" : "extended")}: {Masked.Count - before} unit(s):{named}");
    }

    /// <summary>
    /// Extend the window of a mask that is already on; never shortens it.
    /// </summary>
    internal static void KeepAlive(int until)
    {
        // A mask that is off is not turned on here; only Activate does that.
        if (On) _until = Math.Max(_until, until);
    }

    /// <summary>
    /// Called at the top of every frame <see cref="FeedInput.Prefix"/> sees: restores once the
    /// mask's window has passed.
    /// </summary>
    internal static void Tick(EntityManager em, int frame)
    {
        // The window includes _until itself: with _until = 100, the mask is still on at frame 100
        // and restored at 101.
        if (On && frame > _until) Restore(em, "Interact released");
    }

    /// <summary>Put everything back the way the game had it.</summary>
    internal static void Restore(EntityManager em, string why)
    {
        // Idempotent: a second call, or a call while off, does nothing.
        if (!On) return;
        On = false;
        _until = -1;

        // Exactly what we changed and nothing more.
        foreach (Entity e in Masked)
        {
            // Units destroyed or stripped of the component since masking are skipped.
            if (!em.Exists(e) || !em.HasComponent<BloodConsumeSource>(e)) continue;
            BloodConsumeSource bcs = em.GetComponentData<BloodConsumeSource>(e);
            // Set to true unconditionally, because only units found consumable were ever added.
            bcs.CanBeConsumed = true;
            em.SetComponentData(e, bcs);
        }
        Masked.Clear();
        VeinControlConfig.Diag($"client mask off ({why})");
    }
}

// =============================================================================================
//  2. The interact prompt and the feed bar's abort line
// =============================================================================================

/// <summary>
/// Relabels the interact prompt with the feed key while the target needs it, and the feed bar's
/// abort line with the player's live bindings while a spareable feed is open. Every field it
/// changes is restored to the game's own value afterwards.
/// </summary>
internal static class FeedHudLabels
{
    /// <summary>The gap between the modifier text and the key visual.</summary>
    private const float ModifierGap = 4f;

    /// <summary>The smallest font size a shrunk label is given.</summary>
    private const float MinFontSize = 12f;

    /// <summary>
    /// The native pointer identifies the prompt's text object across frames.
    /// </summary>
    private static nint _boundText;

    /// <summary>Vanilla value + our value, and what to write back on restore.</summary>
    private static Prop<string>                    _str;
    private static Prop<TextAlignmentOptions>      _align;
    private static Prop<Vector4>                   _margin;
    private static Prop<float>                     _size;
    private static Prop<bool>                      _textOn;
    private static Prop<bool>                      _textGo;
    private static Prop<bool>                      _imageOn;
    private static Prop<bool>                      _imageGo;
    private static Prop<Sprite>                    _sprite;

    /// <summary>
    /// True while any Prop may hold our value. Update uses it to restore once when the relabel
    /// ends.
    /// </summary>
    private static bool   _applied;
    private static string _lastShape;

    /// <summary>The (modifier, label, size) the calibration was last measured for.</summary>
    private static string _calKey;

    /// <summary>Right margin that centres the key text on the key image.</summary>
    private static float _rightMargin;

    /// <summary>The space between the modifier text and the key text.</summary>
    private static float _keyGap;

    private const string KeyColor = "#82C9D9";

    /// <summary>Last abort line written, so only changes are logged.</summary>
    private static string _lastAbortLine;

    /// <summary>The game's input change version the bindings were last read at.</summary>
    private static int    _bindingVersion = int.MinValue;

    /// <summary>The game's name for its "Interrupt Ability Cast" key.</summary>
    private static string _interruptKey;

    /// <summary>The game's name for its Primary key.</summary>
    private static string _primaryKey;

    /// <summary>
    /// One HUD field: the game's value, the value written over it, and whether that write is still
    /// claimed.
    /// </summary>
    private sealed class Prop<T>
    {
        private readonly Func<T> _get;
        private readonly Action<T> _set;
        private readonly Func<T, T, bool> _same;

        private T    _vanilla;
        private T    _applied;
        private bool _active;

        public Prop(Func<T> get, Action<T> set, Func<T, T, bool> same)
        {
            _get = get;
            _set = set;
            _same = same;
        }

        public void Apply(T want)
        {
            T cur = _get();
            // Already holding exactly this value: nothing to do.
            if (_active && _same(cur, want)) return;

            // The game's value is captured on first claim, or when the game has overwritten our
            // value since. The game's newer value then becomes the one restored.
            if (!_active || !_same(cur, _applied)) _vanilla = cur;

            _set(want);
            _applied = want;
            _active  = true;
        }

        /// <summary>
        /// Put the vanilla value back, exactly once. A field the game has since moved on from is
        /// left alone — the native system's own write is then the correct state.
        /// </summary>
        public void Restore()
        {
            if (!_active) return;
            _active = false;
            // Written back only if the field still holds our value.
            if (_same(_get(), _applied)) _set(_vanilla);
        }
    }

    private static bool Eq<T>(T a, T b) => EqualityComparer<T>.Default.Equals(a, b);

    /// <summary>
    /// Sprites are compared by native pointer, null counting as zero, so two wrappers of one sprite
    /// compare equal.
    /// </summary>
    private static bool SameSprite(Sprite a, Sprite b) =>
        (a == null ? IntPtr.Zero : a.Pointer) == (b == null ? IntPtr.Zero : b.Pointer);

    private static void Bind(TextMeshProUGUI text, Image image)
    {
        // Rebind only when the prompt's text object changes.
        if (_boundText == text.Pointer) return;

        _boundText = text.Pointer;
        // A new text object means new Props, and _calKey is cleared so calibration runs against
        // the new object.
        _applied = false;
        _calKey  = null;

        _str    = new Prop<string>                (() => text.text,        (v) => text.text = v,         Eq);
        _align  = new Prop<TextAlignmentOptions>  (() => text.alignment,   (v) => text.alignment = v,    Eq);
        _margin = new Prop<Vector4>               (() => text.margin,      (v) => text.margin = v,       Eq);
        _size   = new Prop<float>                 (() => text.fontSize,    (v) => text.fontSize = v,     Eq);

        _textOn = new Prop<bool>(() => text.enabled,                (v) => text.enabled = v,              Eq);
        _textGo = new Prop<bool>(() => text.gameObject.activeSelf,  (v) => text.gameObject.SetActive(v), Eq);
        _sprite = new Prop<Sprite>(() => image.sprite, (v) => image.sprite = v, SameSprite);
        _imageOn = new Prop<bool>(() => image.enabled,                     (v) => image.enabled = v,                 Eq);
        _imageGo = new Prop<bool>(() => image.gameObject.activeSelf,       (v) => image.gameObject.SetActive(v),     Eq);
    }

    internal static void Update(InteractHUDSystem sys)
    {
        InteractHUDParent hud = sys._InteractHUD;
        // When any HUD piece is missing, the frame is skipped without restoring anything.
        if (hud == null || hud.InteractKeyText == null) return;

        TextMeshProUGUI text = hud.InteractKeyText.Text;
        Image image = hud.InteractKeyImage;
        if (text == null || image == null) return;

        Bind(text, image);

        Hotkey key = LabelKey();
        // Relabel needs a bound feed key, separation on, and a target that needs the feed key.
        bool relabel = key != null && VeinControlConfig.SeparationActive &&
                       Util.IsSeparatedFeedTarget(sys.World, sys.EntityManager,
                           sys._LastInteractTarget, sys._LastInteractAbilityGuid,
                           VeinControlConfig.RequireFeedKeyForVBlood.Value);

        if (relabel)
            Show(hud, text, image, key);
        else if (_applied)
            RestoreAll();
    }

    /// <summary>
    /// Paint the separated-feed prompt: the feed key, as the game's own icon when the input
    /// layout has one (<see cref="KeyVisuals.For"/>), else as text, with any modifier in front.
    /// </summary>
    private static void Show(InteractHUDParent hud, TextMeshProUGUI text, Image image, Hotkey key)
    {
        KeyVisuals.Visual look = KeyVisuals.For(key.Key.Value);
        string mod = KeyVisuals.ModifierText(key.Modifier.Value);
        // Empty when there is no modifier, so the icon path shows no text.
        string modIcon = mod == null ? "" : $"<color=#{NameColorHex(hud)}>{mod} +</color>";
        // box is the prompt text box width, icon the key image width.
        float box = text.rectTransform.rect.width;
        float icon = image.rectTransform.rect.width;
        string shape;

        if (look.Icon != null)
        {
            // Key icon in the image; the modifier text sits right-aligned just left of it.
            _str.Apply(modIcon);
            _align.Apply(TextAlignmentOptions.Right);
            // The left margin of -400 lets the right-aligned modifier run left of the box. For the
            // right margin, with a box of 60 and an icon of 40: 60 - 10 + 4 = 54, which ends the
            // text 4 units left of the icon.
            _margin.Apply(new Vector4(-400f, 0f, box - (box - icon) / 2f + ModifierGap, 0f));
            // The icon needs no shrink, so any earlier shrink is undone.
            _size.Restore();

            _sprite.Apply(look.Icon);
            _imageGo.Apply(true);
            _imageOn.Apply(true);
            _textGo.Apply(true);
            // The text is shown only to carry a modifier.
            _textOn.Apply(mod != null);
        }
        else
        {
            string label = look.Text;
            // Restored before reading fontSize, so the measurement uses the game's size rather
            // than an earlier shrink.
            _size.Restore();
            // Text wider than the box is shrunk to fit it, down to MinFontSize.
            float vanilla = text.fontSize;
            Vector4 vanillaMargin = text.margin;
            // Only positive margins are subtracted from the preferred width.
            float width = text.GetPreferredValues(label).x - Math.Max(0f, vanillaMargin.x) - Math.Max(0f, vanillaMargin.z);
            // Scales by box/width. With vanilla 24, box 60 and width 90, the size is 24 × 60 / 90
            // = 16. It never goes below 12.
            float size = width > box && width > 0f ? Math.Max(MinFontSize, vanilla * box / width) : vanilla;
            if (mod == null)
            {
                _str.Apply(label);
                _align.Restore();
                _margin.Restore();
            }
            else
            {
                // The key includes the size, so a change of font size re-measures.
                string strKey = $"{modIcon}|{label}|{Util.F(size)}";
                if (strKey != _calKey)
                {
                    _align.Apply(TextAlignmentOptions.Right);
                    // The shrink is applied before Calibrate, so the glyph bounds are measured at
                    // the final size.
                    if (size < vanilla - 0.01f) _size.Apply(size);
                    Calibrate(text, image, label, icon);
                    _calKey = strKey;
                }
                _str.Apply($"{modIcon}<space={Util.F(_keyGap)}>{label}");
                _align.Apply(TextAlignmentOptions.Right);
                _margin.Apply(new Vector4(-400f, 0f, _rightMargin, 0f));
            }
            // Repeated outside the modifier branch so the shrink also applies without a modifier.
            if (size < vanilla - 0.01f) _size.Apply(size);

            // The key is drawn as text over the empty circle, so the image sprite is hidden.
            _imageOn.Apply(false);
            _textGo.Apply(true);
            _textOn.Apply(true);
        }

        _applied = true;

        shape = $"{key} -> text '{text.text}', icon '{(look.Icon == null ? "-" : look.Icon.name)}', from game {look.FromGame}, size {Util.F(text.fontSize)}, " +
                $"alignment {text.alignment}, margin {text.margin}";
        if (shape != _lastShape)
        {
            _lastShape = shape;
            VeinControlConfig.Diag("prompt label: " + shape);
        }
    }

    /// <summary>
    /// Measure where the key text lands against the centre of the key image, so the text can be
    /// laid over it by the right margin and a space tag after the modifier.
    /// </summary>
    private static void Calibrate(TextMeshProUGUI text, Image image, string name, float circle)
    {
        try
        {
            // The key name is laid out alone with zero margin, so its bounds can be measured. The
            // Show call after this one overwrites both.
            _str.Apply(name);
            _margin.Apply(Vector4.zero);
            // Without the forced mesh update, textBounds would still describe the previous string.
            text.ForceMeshUpdate(true, true);

            Bounds glyphs = text.textBounds;
            RectTransform box = image.rectTransform;
            Vector3 iconCenter = box.TransformPoint(box.rect.center);
            // The icon centre is converted into the text's local space so both x values share a
            // frame.
            float circleCenter = text.rectTransform.InverseTransformPoint(iconCenter).x;

            float width = glyphs.max.x - glyphs.min.x;
            float boundsCenter = glyphs.max.x - width / 2f;
            float offset = boundsCenter - circleCenter;

            // With right alignment, a right margin equal to the offset moves the glyph centre onto
            // the icon centre.
            _rightMargin = offset;
            // Pushes the modifier clear of the circle. With an icon of 40 and a key 20 wide: 20 +
            // 4 - 10 = 14.
            _keyGap = Math.Max(0f, circle / 2f + ModifierGap - width / 2f);

            Rect r = text.rectTransform.rect;
            VeinControlConfig.Diag($"prompt calibration '{name}': text box x {Util.F(r.xMin)}..{Util.F(r.xMax)}, key glyphs x {Util.F(glyphs.min.x)}..{Util.F(glyphs.max.x)}, " +
                       $"circle centre {Util.F(circleCenter)}, circle {Util.F(circle)} -> right margin {Util.F(_rightMargin)}, gap {Util.F(_keyGap)}");
        }
        catch (Exception e)
        {
            Util.LogExceptionOnce("FeedHudLabels.Calibrate", e);
            // Fallback when measurement throws: no shift and a 4-unit gap.
            _rightMargin = 0f;
            _keyGap = ModifierGap;
        }
    }

    private static void RestoreAll()
    {
        // Reverse of the order they were claimed in.
        _textOn.Restore();
        _textGo.Restore();
        _imageOn.Restore();
        _imageGo.Restore();
        _sprite.Restore();
        _size.Restore();
        _margin.Restore();
        _align.Restore();
        _str.Restore();

        _applied = false;
    }

    /// <summary>The colour of the prompt's name text, for the modifier prefix; white otherwise.</summary>
    private static string NameColorHex(InteractHUDParent hud)
    {
        try
        {
            TextMeshProUGUI t = hud.InteractNameText?.Text;
            // RGB only; alpha is dropped from the colour tag.
            if (t != null) return ColorUtility.ToHtmlStringRGB(t.color);
        }
        catch (Exception e) { Util.LogExceptionOnce("NameColorHex", e); }
        return "FFFFFF";
    }

    // =========================================================================================
    //  Progress bar abort line
    // =========================================================================================

    /// <summary>
    /// Replace the feed bar's abort line with «Press Q to spare, Left Mouse to kill» while a
    /// spareable feed is open — and only then, so other feeds keep the game's own words. The key
    /// names are the player's live bindings.
    /// </summary>
    internal static void UpdateAbortLine(FeedInteractionProgressSystem sys)
    {
        if (!(VeinControlConfig.SpareActive && FeedInput.SpareableFeedActive)) return;
        // When the server does not allow sparing, the feed bar keeps the game's own text.
        if (!ClientLink.ServerAllowsSpare(sys.World)) return; // keep the game's line

        FeedInteractionProgress p = sys._FeedInteractionProgress;
        if (p == null || p.TextAbort == null || p.TextAbort.Text == null) return;

        RefreshBindings();
        string spareKey = SpareKeyLabel();
        if (spareKey == null) return; // no key to name — leave the game's text

        // With AllowPrimaryAttackCancel the Primary key spares as well.
        string killKey = string.IsNullOrEmpty(_primaryKey) ? "Left Mouse" : _primaryKey;
        string line = VeinControlConfig.AllowPrimaryAttackCancel.Value
            ? $"Press <color={KeyColor}>{spareKey}</color> or <color={KeyColor}>{killKey}</color> to spare"
            : $"Press <color={KeyColor}>{spareKey}</color> to spare, <color={KeyColor}>{killKey}</color> to kill";

        TextMeshProUGUI tmp = p.TextAbort.Text;
        // Skips rewriting an identical string each frame.
        if (tmp.text == line) return;
        tmp.text = line;
        if (line != _lastAbortLine)
        {
            _lastAbortLine = line;
            VeinControlConfig.Diag($"feed bar abort line: '{line}'");
        }
    }

    /// <summary>
    /// The key that spares right now: the game's Interrupt Ability Cast binding when configured
    /// and bound, then the "Cancel Feed" key, then the feed key itself when it may cancel. Null
    /// when none of them applies.
    /// </summary>
    private static string SpareKeyLabel()
    {
        // Order matters: the interrupt binding wins over Cancel Feed, and the feed key comes last.
        if (VeinControlConfig.UseInterruptAbilityCastKey.Value && !string.IsNullOrEmpty(_interruptKey))
            return _interruptKey;
        if (VeinControlConfig.CancelFeedKey.IsBound)
            return KeyVisuals.DisplayName(VeinControlConfig.CancelFeedKey);
        if (VeinControlConfig.AllowFeedKeyToggleCancel.Value && LabelKey() != null)
            return KeyVisuals.DisplayName(LabelKey());
        return null;
    }

    /// <summary>
    /// Re-resolve the two bindings the abort line names whenever the game's input change
    /// version moves, so an unchanged version costs one int comparison.
    /// </summary>
    private static void RefreshBindings()
    {
        InputActionSystem ias = FeedInput.InputActions;
        // Logged once. Until the bindings can be read, _interruptKey stays null and SpareKeyLabel
        // falls through to the next key.
        if (ias == null)
        {
            Util.LogExceptionOnce("RefreshBindings",
                new Exception("The game's keybinding system is not available yet; the abort line shows the feed key instead of the interrupt key."));
            return;
        }

        int v = ias.InputChangeVersion;
        // _bindingVersion starts at int.MinValue, so the first call always reads the bindings.
        if (v == _bindingVersion) return;
        _bindingVersion = v;

        _interruptKey = Binding(ias, ButtonInputAction.Interrupt);
        _primaryKey = Binding(ias, ButtonInputAction.Primary);
        VeinControlConfig.Diag($"detected keybindings: 'Interrupt Ability Cast' = '{_interruptKey}', Primary = '{_primaryKey}'");
    }

    /// <summary>The game's display text for an action's binding: keyboard first, then the other.</summary>
    private static string Binding(InputActionSystem ias, ButtonInputAction action)
    {
        // Keyboard first; the other pass is tried only if the keyboard gives no text.
        foreach (bool keyboard in new[] { true, false })
        {
            try
            {
                // A throw is logged once per action and the loop goes on to the other device.
                string text = ias.GetBindingDisplayInfo(action, keyboard, false,
                    new Il2CppSystem.Nullable_Unboxed<ControllerType>()).InputText;
                if (!string.IsNullOrEmpty(text)) return text;
            }
            catch (Exception e) { Util.LogExceptionOnce("Binding " + action, e); }
        }
        return null;
    }
    
    /// <summary>The feed key the prompt labels: primary binding, else the alternate.</summary>
    private static Hotkey LabelKey()
    {
        if (VeinControlConfig.FeedKey.IsBound)         return VeinControlConfig.FeedKey;
        if (VeinControlConfig.FeedKeyAlt.IsBound) return VeinControlConfig.FeedKeyAlt;
        return null;
    }
    
    /// <summary>Plugin unload: back to the game's own prompt.</summary>
    internal static void Teardown()
    {
        // Exceptions are swallowed at unload, and _applied is cleared either way.
        try { if (_applied) RestoreAll(); }
        catch { }
        _applied = false;
    }
}

// =============================================================================================
//  Key visuals — keyboard and mouse
// =============================================================================================

/// <summary>
/// The on-screen name and icon for a bound key, from the game's own
/// <see cref="InputActionSystem.GetBindingDisplayInfo"/> where it answers, and plain text
/// otherwise. Cached per key once the answer is final.
/// </summary>
internal static class KeyVisuals
{
    internal struct Visual
    {
        /// <summary>The key's name ("F1", "Mouse Button 5", "A").</summary>
        public string Text;
        /// <summary>The control icon from the game's input layout, or null when it has none.</summary>
        public Sprite Icon;
        /// <summary>The text and icon come from <c>GetBindingDisplayInfo</c>.</summary>
        public bool FromGame;
    }

    private static readonly Dictionary<HotkeyKey, Visual> Cache = new Dictionary<HotkeyKey, Visual>();

    internal static Visual For(HotkeyKey key)
    {
        // Only final answers are cached; interim text is looked up again next call.
        if (Cache.TryGetValue(key, out Visual v)) return v;
        v = Lookup(key, out bool final);
        // A lookup that could not run (the keybinding system not there yet) is retried instead
        // of cached as text.
        if (final) Cache[key] = v;
        return v;
    }

    /// <summary>"Ctrl+Q"-style text for a hotkey.</summary>
    internal static string DisplayName(Hotkey hotkey)
    {
        string mod = ModifierText(hotkey.Modifier.Value);
        string key = For(hotkey.Key.Value).Text;
        return mod == null ? key : mod + "+" + key;
    }

    internal static string ModifierText(HotkeyModifier modifier)
    {
        switch (modifier)
        {
            case HotkeyModifier.Shift:   return "Shift";
            case HotkeyModifier.Control: return "Ctrl";
            case HotkeyModifier.Alt:     return "Alt";
            default:                     return null;
        }
    }

    /// <summary>
    /// <paramref name="final"/> is false only when the keybinding system is unavailable for now
    /// and the text is an interim answer — retry next frame rather than pinning it.
    /// </summary>
    private static Visual Lookup(HotkeyKey key, out bool final)
    {
        final = true;
        // Prepared first so every early exit, including a throw, returns plain text.
        var text = new Visual { Text = FallbackText(key), Icon = null, FromGame = false };

        // A key with no control path cannot be asked about: plain text.
        string path = ControlPath(key);
        if (path == null) return text;

        ProjectM.InputActionSystem ias = FeedInput.InputActions;
        if (ias == null)
        {
            // The game's keybinding system — try again on the next frame.
            final = false;
            return text;
        }

        // A throwaway button action bound to the key's control path, for the game to name.
        UnityEngine.InputSystem.InputAction probe = null;
        try
        {
            // The probe is named by the game like any bound action.
            probe = new UnityEngine.InputSystem.InputAction("VeinControlKeyProbe",
                UnityEngine.InputSystem.InputActionType.Button, path, null, null, null);
            ias.GetBindingDisplayInfo(probe, 0, out string label, out Sprite icon,
                out _, false, new Il2CppSystem.Nullable_Unboxed<ControllerType>());

            // With neither label nor icon, the plain text is returned and still cached as final.
            if (string.IsNullOrWhiteSpace(label) && icon == null) return text;

            return new Visual
            {
                Text = string.IsNullOrWhiteSpace(label) ? text.Text : label.Trim(),
                Icon = icon,
                FromGame = true,
            };
        }
        catch (Exception e)
        {
            Util.LogExceptionOnce("KeyVisuals.Lookup", e);
            return text;
        }
        finally { try { probe?.Dispose(); } catch { } }
    }

    /// <summary>The key's name when the game answers with nothing.</summary>
    private static string FallbackText(HotkeyKey key)
    {
        string name = key.ToString();

        // These two are fixed labels; the general rule below does not apply to them.
        if (key == HotkeyKey.Mouse3) return "Mouse Button 5";
        if (key == HotkeyKey.Mouse4) return "Mouse Button 4";

        // Other mouse buttons are labelled one higher than Unity numbers them.
        if (name.StartsWith("Mouse", StringComparison.Ordinal) && int.TryParse(name.Substring(5), out int mouseButton))
            return "Mouse Button " + (mouseButton + 1);

        // "Alpha5" -> "5"; everything else reads as Unity names it.
        if (name.StartsWith("Alpha", StringComparison.Ordinal)) return name.Substring(5);

        return name;
    }

    /// <summary>
    /// The Unity Input System control path for <paramref name="key"/>, such as
    /// <c>"&lt;Keyboard&gt;/leftAlt"</c>. Null for a key with no control path.
    /// </summary>
    private static string ControlPath(HotkeyKey key)
    {
        string name = key.ToString();

        // HotkeyKey.None has no control to ask about.
        if (key == HotkeyKey.None) return null;

        // The mouse's thumb keys.
        if (key == HotkeyKey.Mouse3) return "<Mouse>/backButton";
        if (key == HotkeyKey.Mouse4) return "<Mouse>/forwardButton";

        // Other mouse buttons have no path here, so they only ever get fallback text.
        if (name.StartsWith("Mouse", StringComparison.Ordinal)) return null;
        // Single-character names lowercase: "Q" gives "<Keyboard>/q".
        if (name.Length == 1)                          return "<Keyboard>/" + name.ToLowerInvariant();
        if (name.StartsWith("Alpha", StringComparison.Ordinal)) return "<Keyboard>/" + name.Substring(5); // "Alpha5" -> "5"
        // Function keys: "F1" -> "<Keyboard>/f1".
        if (name.Length <= 3 && name[0] == 'F' && char.IsDigit(name[1])) return "<Keyboard>/" + name.ToLowerInvariant();
        if (name.StartsWith("Keypad", StringComparison.Ordinal)) return "<Keyboard>/numpad" + name.Substring(6); // 0..9, Enter, Plus, Minus, Multiply, Divide, Period, Equals
        // These two are the layout's own spellings rather than the camel-cased key names.
        switch (key)
        {
            case HotkeyKey.Return:     return "<Keyboard>/enter";
            case HotkeyKey.BackQuote:  return "<Keyboard>/backquote";
        }
        // Only the first letter is lowered, matching the layout's camel case: "LeftAlt" gives
        // "<Keyboard>/leftAlt".
        return "<Keyboard>/" + char.ToLowerInvariant(name[0]) + name.Substring(1);
    }
}
