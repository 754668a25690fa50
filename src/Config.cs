/*
 * Declares the client's configuration and keeps it current while the game runs. Bind creates every
 * entry in four sections and must run before any other member is read, since the entries stay null
 * until then. The derived switches SeparationActive and SpareActive combine the master switch with
 * the feature switches. PollLiveReload is called every input update: it watches the file's write
 * time and reloads once that time has held still for one poll. Hotkey pairs a key entry with a
 * modifier entry and turns the key into a Unity KeyCode for input checks.
 */
using System;
using BepInEx.Configuration;
using UnityEngine;

namespace VeinControl;

internal static class VeinControlConfig
{
    /// <summary>
    /// The section names are part of each entry's lookup key, so renaming one makes existing values
    /// in users' files go unread and the defaults apply.
    /// </summary>
    private const string SectionGeneral = "1. General";
    private const string SectionFeedKey = "2. Separate Feed Key";
    private const string SectionCancel = "3. Non-Lethal Feed Cancel";
    private const string SectionDebug = "4. Debug";

    /// <summary>
    /// Kept for the write-time checks and Reload; PollLiveReload does nothing while it is null.
    /// </summary>
    internal static ConfigFile File;

    internal static ConfigEntry<bool> Enabled;
    internal static ConfigEntry<bool> LiveReload;

    internal static ConfigEntry<bool> SeparateFeedKey;
    /// <summary>
    /// Each Hotkey owns two entries, the key and the key name with "Modifier" appended.
    /// </summary>
    internal static Hotkey FeedKey;
    internal static Hotkey FeedKeyAlt;
    internal static ConfigEntry<bool> RequireFeedKeyForVBlood;
    internal static ConfigEntry<bool> AllowInteractFallThrough;
    internal static ConfigEntry<bool> StrictInteractWithoutServerMod;

    internal static ConfigEntry<bool> EnableNonLethalCancel;
    internal static ConfigEntry<bool> UseInterruptAbilityCastKey;
    internal static Hotkey CancelFeedKey;
    internal static ConfigEntry<bool> AllowFeedKeyToggleCancel;
    internal static ConfigEntry<bool> AllowPrimaryAttackCancel;
    internal static ConfigEntry<float> SpareGraceSeconds;

    internal static ConfigEntry<bool> LogDiagnostics;

    /// <summary>
    /// The master switch Enabled gates both features; ClientLink sends these two values to the
    /// server.
    /// </summary>
    internal static bool SeparationActive => Enabled.Value && SeparateFeedKey.Value;
    internal static bool SpareActive => Enabled.Value && EnableNonLethalCancel.Value;

    internal static void Bind(ConfigFile cfg)
    {
        File = cfg;

        Enabled = cfg.Bind(SectionGeneral, "Enabled", true,
            "Master switch for VeinControl. Off: vanilla Feed and Interact behavior.");
        LiveReload = cfg.Bind(SectionGeneral, "LiveReload", true,
            "Re-reads this config file automatically about half a second after it is saved, " +
            "so changes apply without restarting the game.");

        SeparateFeedKey = cfg.Bind(SectionFeedKey, "SeparateFeedKey", true,
            "The Interact key (vanilla: F) no longer bites (feeds on) wounded enemies. " +
            "Biting needs FeedKey or FeedKeyAlt. Works on every server, also on servers without VeinControl.");
        FeedKey = Hotkey.Bind(cfg, SectionFeedKey, "FeedKey", HotkeyKey.F2,
            "Key that bites (feeds on) a wounded target. The floating prompt shows this key instead of Interact.");
        FeedKeyAlt = Hotkey.Bind(cfg, SectionFeedKey, "FeedKeyAlt", HotkeyKey.None,
            "Alternative bite key, like the second keybind column in the game's settings. " +
            "Example: Mouse4 to bite with a side mouse button while F2 stays the keyboard key.");
        RequireFeedKeyForVBlood = cfg.Bind(SectionFeedKey, "RequireFeedKeyForVBlood", false,
            "Off: downed V Blood bosses can be fed on with Interact as well as with the feed keys. " +
            "On: V Blood bosses also need FeedKey or FeedKeyAlt.");
        AllowInteractFallThrough = cfg.Bind(SectionFeedKey, "AllowInteractFallThrough", true,
            "On: Interact next to a wounded enemy uses the next object in reach instead " +
            "(blood orb, loot, door, chest, mount). Off: Interact does nothing while a wounded enemy is targeted.");
        StrictInteractWithoutServerMod = cfg.Bind(SectionFeedKey, "StrictInteractWithoutServerMod", false,
            "Only for servers WITHOUT VeinControl (no effect in solo games or on servers with VeinControl). " +
            "There, no server safety net catches a bite that slips through (rare, for example with lag), " +
            "and a bite cannot be spared: stopping it with LMB kills the target, as in vanilla. " +
            "This switch is a trade-off, not a must. " +
            "Off (default): Interact keeps picking up items (blood orbs, loot) next to wounded enemies, with a small remaining risk. " +
            "On: Interact does nothing at all while a wounded enemy is targeted, so it can never bite there; " +
            "picking up items next to wounded enemies with Interact is then NOT possible on those servers.");

        EnableNonLethalCancel = cfg.Bind(SectionCancel, "EnableNonLethalCancel", true,
            "Stopping a bite early spares the target, so high-blood targets stay alive for subduing. " +
            "Needs VeinControl on the server (included automatically in solo games). Never applies to V Blood bosses or revives.");
        UseInterruptAbilityCastKey = cfg.Bind(SectionCancel, "UseInterruptAbilityCastKey", true,
            "Your in-game 'Interrupt Ability Cast' key (Controls -> General) spares the target during a bite. " +
            "That key has no other function during a bite, so sharing it is intended. Off: only the keys below spare the target.");
        CancelFeedKey = Hotkey.Bind(cfg, SectionCancel, "CancelFeedKey", HotkeyKey.None,
            "Extra key that spares the target during a bite. Useful if 'Interrupt Ability Cast' is not bound in the game's settings.");
        AllowFeedKeyToggleCancel = cfg.Bind(SectionCancel, "AllowFeedKeyToggleCancel", true,
            "Pressing FeedKey or FeedKeyAlt during a bite spares the target (also when the bite was started with the other key).");
        AllowPrimaryAttackCancel = cfg.Bind(SectionCancel, "AllowPrimaryAttackCancel", false,
            "Off: [LMB] Abort during a bite still kills the target without taking its blood, as in vanilla (a quick finisher). " +
            "On: [LMB] Abort also spares the target (needs VeinControl on the server). " +
            "Note: your character still swings right after the bite stops. SpareGraceSeconds (below) makes sure that swing does no damage.");
        // The default comes from Protocol so client and server agree. The acceptable range keeps
        // stored values between 0 and 5 seconds.
        SpareGraceSeconds = cfg.Bind(SectionCancel, "SpareGraceSeconds", Protocol.DefaultGraceSeconds,
            new ConfigDescription(
                "After every spare (with any spare key), your own hits on the spared target (and those of your minions) do no damage " +
                "for this many seconds. It catches the swing that follows a spare with LMB (AllowPrimaryAttackCancel) and hasty hits right " +
                "after any spare; your attacks count again after that moment. Damage from other players and from enemies still counts. " +
                "Example: 1.5 = one and a half seconds. 0 = off. Needs VeinControl on the server; the server may set a lower limit (MaxSpareGraceSeconds).",
                new AcceptableValueRange<float>(0f, 5f)));

        LogDiagnostics = cfg.Bind(SectionDebug, "LogDiagnostics", false,
            "Writes feed key decisions, pass-by results, interact targets (incl. mount revive and prison cells) and spare requests to the BepInEx log.");

        // Both stamps start at the file's time when it is bound, so the first poll does not reload
        // a file that was just read.
        _loadedWriteTime = WriteTime();
        _pendingWriteTime = _loadedWriteTime;
    }

    // --- hot reload: the file is re-read a moment after it stops changing ----

    private const float PollSeconds = 0.5f;

    /// <summary>
    /// Time of the next poll in unscaled seconds; it starts at 0, so the first call polls.
    /// </summary>
    private static float _nextPoll;
    private static System.DateTime _loadedWriteTime;
    private static System.DateTime _pendingWriteTime;
    private static bool _reloadErrorLogged;

    /// <summary>
    /// Returns DateTime.MinValue when the file is missing or cannot be read; PollLiveReload treats
    /// that value as "skip this poll".
    /// </summary>
    private static System.DateTime WriteTime()
    {
        try
        {
            var path = File.ConfigFilePath;
            return System.IO.File.Exists(path) ? System.IO.File.GetLastWriteTimeUtc(path) : System.DateTime.MinValue;
        }
        catch (System.Exception)
        {
            return System.DateTime.MinValue;
        }
    }

    /// <summary>
    /// Debounce trace: the file is saved at t, and the poll at t+0.4 sees a new stamp, stores it as
    /// pending and returns. The poll at t+0.9 sees the same stamp and reloads. Any further save in
    /// between replaces the pending stamp and restarts the wait.
    /// </summary>
    internal static void PollLiveReload()
    {
        // Turning LiveReload off through a reload stops all later polling until the game restarts.
        if (File == null || !LiveReload.Value) return;
        var now = UnityEngine.Time.unscaledTime;
        // Unscaled time keeps the half-second interval unaffected by the game's time scale.
        if (now < _nextPoll) return;
        _nextPoll = now + PollSeconds;

        var stamp = WriteTime();
        // A stamp equal to the loaded one means nothing has changed since the last successful
        // reload.
        if (stamp == System.DateTime.MinValue || stamp == _loadedWriteTime) return;

        // Wait for a stable stamp: several writes in a row (a manager saving in parts)
        // must not trigger several half-written reads.
        if (stamp != _pendingWriteTime)
        {
            _pendingWriteTime = stamp;
            return;
        }

        // Reload() sets every entry; saving on each set would change the file again.
        var saveOnSet = File.SaveOnConfigSet;
        File.SaveOnConfigSet = false;
        try
        {
            File.Reload();
            // The stamp is read again after the reload and becomes the new baseline for both the
            // loaded and the pending time.
            _loadedWriteTime = WriteTime();
            _pendingWriteTime = _loadedWriteTime;
            _reloadErrorLogged = false;
            VeinControlPlugin.Log.LogInfo("Config file changed, reloaded (LiveReload).");
        }
        catch (System.Exception e)
        {
            // After a failure the loaded stamp stays old while the pending one matches, so each
            // later poll retries. The warning is logged only once until a success resets the flag.
            if (!_reloadErrorLogged)
            {
                _reloadErrorLogged = true;
                VeinControlPlugin.Log.LogWarning($"Config reload failed, trying again: {e.Message}");
            }
        }
        finally
        {
            File.SaveOnConfigSet = saveOnSet;
        }
    }

    /// <summary>
    /// Safe to call before Bind, since a null LogDiagnostics writes nothing.
    /// </summary>
    internal static void Diag(string text)
    {
        if (LogDiagnostics != null && LogDiagnostics.Value)
            VeinControlPlugin.Log.LogInfo("[Diag] " + text);
    }
}

/// <summary>A key plus modifier read from two config entries (key and key+"Modifier").</summary>
internal class Hotkey
{
    public ConfigEntry<HotkeyKey> Key;
    public ConfigEntry<HotkeyModifier> Modifier;

    /// <summary>
    /// Creates two entries: name holds the key and name+"Modifier" holds the modifier, both in the
    /// given section.
    /// </summary>
    internal static Hotkey Bind(ConfigFile cfg, string section, string name,
        HotkeyKey defaultKey, string description)
    {
        return new Hotkey
        {
            Key = cfg.Bind(section, name, defaultKey,
                description + " None = not bound. Choose a key the game does not use outside menus: a key with its own in-game binding" +
                " (e.g. Q, a weapon skill by default) triggers both actions." +
                " Letter keys follow the key positions of a US keyboard (on a German keyboard, Y is the key labelled Z);" +
                " Mouse3 is the game's Mouse Button 5, Mouse4 its Mouse Button 4." +
                " The floating prompt shows the game's name of the key."),
            Modifier = cfg.Bind(section, name + "Modifier", HotkeyModifier.None,
                "Modifier for " + name + ": None (no modifier held), Shift, Control or Alt. " +
                "Note: Shift, Ctrl and Alt already have actions in the game's default keybindings, so " +
                "pressing the modifier also triggers its in-game action (check your own bindings).")
        };
    }

    // Config texts are parsed on every Update(); cache the translation.
    private HotkeyKey _cachedKey = HotkeyKey.None;
    /// <summary>
    /// The key is parsed by its HotkeyKey name into a Unity KeyCode; a name with no matching
    /// KeyCode becomes None, which counts as unbound.
    /// </summary>
    private KeyCode _cachedKeyCode = KeyCode.None;
    public KeyCode KeyCode
    {
        get
        {
            var k = Key.Value;
            // Parsing happens again only when the stored key changes, for example after a live
            // reload.
            if (k != _cachedKey)
            {
                _cachedKey = k;
                _cachedKeyCode = System.Enum.TryParse(k.ToString(), out KeyCode code) ? code : KeyCode.None;
            }
            return _cachedKeyCode;
        }
    }

    /// <summary>
    /// True only on the frame the key goes down and the held modifiers match exactly. Examples:
    /// with Modifier None, holding Shift gives false; with Modifier Control, Ctrl+Shift gives
    /// false. AltGr counts as Alt.
    /// </summary>
    public bool IsDown()
    {
        var key = KeyCode;
        if (key == KeyCode.None || !Input.GetKeyDown(key)) return false;
        var shift = Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift);
        var ctrl = Input.GetKey(KeyCode.LeftControl) || Input.GetKey(KeyCode.RightControl);
        var alt = Input.GetKey(KeyCode.LeftAlt) || Input.GetKey(KeyCode.RightAlt) || Input.GetKey(KeyCode.AltGr);
        switch (Modifier.Value)
        {
            case HotkeyModifier.Shift: return shift && !ctrl && !alt;
            case HotkeyModifier.Control: return ctrl && !shift && !alt;
            case HotkeyModifier.Alt: return alt && !shift && !ctrl;
            default: return !shift && !ctrl && !alt;
        }
    }

    /// <summary>True while the key is physically held.</summary>
    public bool IsHeld()
    {
        // Ignores the modifier, unlike IsDown.
        var key = KeyCode;
        return key != KeyCode.None && Input.GetKey(key);
    }

    /// <summary>
    /// Depends on the parsed KeyCode, so a key name that does not parse also counts as unbound.
    /// </summary>
    public bool IsBound => KeyCode != KeyCode.None;

    /// <summary>
    /// Prints the configured key name rather than the parsed KeyCode, with the modifier as a
    /// prefix.
    /// </summary>
    public override string ToString()
    {
        if (!IsBound) return "not bound";
        switch (Modifier.Value)
        {
            case HotkeyModifier.Shift: return "Shift+" + Key.Value;
            case HotkeyModifier.Control: return "Ctrl+" + Key.Value;
            case HotkeyModifier.Alt: return "Alt+" + Key.Value;
            default: return Key.Value.ToString();
        }
    }
}
