/*
 * Drives the client half through a Scene built without the server part. Each test calls Start,
 * optionally with config-file text, which places the local character at 0 and a wounded thug at
 * 1.5. It then steps frames while pressing or releasing keys, and reads the SyncedInputState that
 * GameplayInputSystem reports as sent. Frame is the single step, DownOver ORs InputsDown across
 * several frames, and Greet feeds a chat line and lets one frame pass so later presses see it.
 * _scene, _me and _thug are set only by Start, so it must run before any other helper; Dispose
 * tolerates a test that never started a scene.
 */
using System;
using System.IO;
using ProjectM;
using ProjectM.UI;
using Unity.Entities;
using UnityEngine;
using VeinControl.Example;
using Xunit;

namespace VeinControl.Tests;

/// <summary>The client half as the game runs it: Load, then frames, reading the input sent.</summary>
public sealed class ClientTests : IDisposable
{
    /// <summary>
    /// Short local names for the two buttons Scene defines, used in nearly every assertion.
    /// </summary>
    private const SyncedButtonInputAction Interact = Scene.Interact, Interrupt = Scene.Interrupt;
    private Scene _scene;
    private Entity _me, _thug;

    private void Start(string config = null)
    {
        // A null config leaves the defaults; otherwise the text is loaded as the config file.
        _scene = new Scene(server: false, config);
        _me = _scene.Character(0f, local: true);
        _thug = _scene.Wounded("CHAR_Bandit_Thug", 1.5f);
    }

    public void Dispose() => _scene?.Dispose();

    /// <summary>
    /// Presses the given keys, runs one frame and returns what was sent that frame; with no keys it
    /// only advances, and earlier presses stay held until Input.Release.
    /// </summary>
    private SyncedInputState Frame(params KeyCode[] press)
    {
        _scene.Frame(press);
        return _scene.System<GameplayInputSystem>().Sent;
    }

    /// <summary>Every button sent down over the frames.</summary>
    private SyncedButtonInputAction DownOver(int frames, params KeyCode[] press)
    {
        // Only the first frame carries the presses, so a button sent a frame late is still caught
        // by the OR.
        var down = Frame(press).InputsDown;
        for (int i = 1; i < frames; i++) down |= Frame().InputsDown;
        return down;
    }

    private void Greet(string text = Protocol.Hello)
    {
        // The text arrives as server chat; Protocol.Hello grants the marker and sparing, while a
        // variant such as one ending in spare=0 withholds sparing.
        _scene.Chat(text);
        Frame();
    }

    /// <summary>
    /// The local character's Interactor target shows which object Interact would land on this
    /// frame.
    /// </summary>
    private Entity Target => _scene.Em.GetComponentData<Interactor>(_me).Target;

    [Fact]
    public void FeedKeyBitesWithTheMarkerOnlyAfterTheGreeting()
    {
        Start();
        var s = Frame(KeyCode.F2);
        // Before any greeting F2 sends a plain Interact, so the client still works against a
        // server without the mod.
        Assert.Equal((Interact, Interact), (s.InputsDown, s.InputsPressed));
        Input.Release(KeyCode.F2);
        Assert.Equal(Interact, Frame().InputsUp);

        Greet();
        s = Frame(KeyCode.F2);
        // After the greeting the same press carries Protocol.BiteMarker in Down, Pressed and Up
        // alike.
        Assert.Equal((Interact | Protocol.BiteMarker, Interact | Protocol.BiteMarker), (s.InputsDown, s.InputsPressed));
        Input.Release(KeyCode.F2);
        Assert.Equal(Interact | Protocol.BiteMarker, Frame().InputsUp);
    }

    [Fact]
    public void InteractIsHeldBackOnAWoundedEnemyUntilReleased()
    {
        // Fall-through off means the held-back F press never passes on to the orb at 2.5.
        Start("[2. Separate Feed Key]\nAllowInteractFallThrough = false\n");
        _scene.Item("BloodOrb", 2.5f);
        var down = DownOver(2, KeyCode.F);
        // Without fall-through the press stays held back even once the target has moved on.
        _scene.Em.DestroyEntity(_thug);
        var s = Frame();
        Input.Release(KeyCode.F);
        var up = Frame().InputsUp;
        // All four are default: nothing of Interact went out while F was held, nor on its release.
        Assert.Equal(default, (down, s.InputsDown, s.InputsPressed, up));
        // Once let go, Interact on the object is the game's own again.
        Assert.Equal(Interact, Frame(KeyCode.F).InputsDown);
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public void FallThroughDeliversThePressToTheNextObjectButNotInStrictModeWithoutServerPart(bool strict)
    {
        // Strict mode is run without a greeting, so the client behaves as if the server lacks the
        // mod.
        Start(strict ? "[2. Separate Feed Key]\nStrictInteractWithoutServerMod = true\n" : null);
        var orb = _scene.Item("BloodOrb", 2.5f);
        // On the first frame the thug at 1.5 is the target, so Interact is withheld.
        Assert.Equal(SyncedButtonInputAction.None, Frame(KeyCode.F).InputsDown);
        var s = Frame();
        // On the second frame the press falls through to the orb, unless strict mode keeps it
        // withheld.
        Assert.Equal(strict ? default : (Interact, Interact), (s.InputsDown, s.InputsPressed));
        // The mask lasts while Interact is held, and is lifted MaskTailFrames after the release.
        for (int i = 0; i < 25; i++) Frame();
        // While F is held the thug stays masked, so the target has moved to the orb; strict mode
        // leaves the thug as target.
        Assert.Equal(strict ? _thug : orb, Target);
        Input.Release(KeyCode.F);
        for (int i = 0; i < 22; i++) Frame();
        Assert.Equal(_thug, Target);
        // Lifting the mask also restores the thug's consumable flag.
        Assert.True(_scene.Em.GetComponentData<BloodConsumeSource>(_thug).CanBeConsumed);
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public void MountsAndVBloodKeepInteract(bool mount)
    {
        Start();
        _scene.Em.DestroyEntity(_thug);
        // A mount or a V Blood target is never masked, so F goes straight out as Interact.
        _scene.Wounded("Target", 1f, vblood: !mount, mount: mount);
        Assert.Equal(Interact, Frame(KeyCode.F).InputsDown);
    }

    [Fact]
    public void FeedKeyLiftsTheMaskFirstAndBitesOnTheNextFrame()
    {
        Start();
        _scene.Item("BloodOrb", 2.5f);
        // F masks the thug and the orb becomes the target.
        Frame(KeyCode.F);
        Frame();
        Input.Release(KeyCode.F);
        Frame();
        // Pressing F2 sends nothing on its own frame because the mask is lifted first; the bite
        // goes out on the next frame, aimed at the thug again.
        Assert.Equal(SyncedButtonInputAction.None, Frame(KeyCode.F2).InputsDown);
        Assert.Equal(Interact, Frame().InputsDown);
        Assert.Equal(_thug, Target);
    }

    /// <summary>A bite started with F2 and F2 let go; greeted as the given text says.</summary>
    private void Feeding(string config = "", string greeting = Protocol.Hello)
    {
        // F3 and primary attack are enabled here so every key in the spare theory is live; extra
        // config is appended after.
        Start("[3. Non-Lethal Feed Cancel]\nCancelFeedKey = F3\nAllowPrimaryAttackCancel = true\n" + config);
        // A null greeting tests a client that never heard from the server.
        if (greeting != null) Greet(greeting);
        Frame(KeyCode.F2);
        // F2 is released only after the bite starts, so that F2 itself can later act as a spare
        // key.
        _scene.Bite(_me, _thug);
        Input.Release(KeyCode.F2);
        Frame();
    }

    [Theory]
    [InlineData(KeyCode.Q)]
    [InlineData(KeyCode.F3)]
    [InlineData(KeyCode.F2)]
    [InlineData(KeyCode.Mouse0)]
    public void EachSpareKeySendsOneInterrupt(KeyCode key)
    {
        Feeding();
        Assert.Equal(Interrupt, Frame(key).InputsDown & Interrupt);
        // Exactly one Interrupt per press: none follows on the next frame while the key is still
        // held.
        Assert.Equal(SyncedButtonInputAction.None, Frame().InputsDown & Interrupt);
    }

    [Fact]
    public void FeedKeySparesOnlyOnceThePressThatStartedTheBiteIsLetGo()
    {
        Start("[2. Separate Feed Key]\nFeedKeyAlt = F4\n");
        Greet();
        Frame(KeyCode.F2);
        _scene.Bite(_me, _thug);
        // While the F2 press that started the bite is held, the alternate feed key spares nothing.
        Assert.Equal(SyncedButtonInputAction.None, DownOver(2, KeyCode.F4) & Interrupt);
        Input.Release(KeyCode.F2);
        Input.Release(KeyCode.F4);
        Frame();
        // Once both keys are up, the alt key sends Interrupt within two frames.
        Assert.Equal(Interrupt, DownOver(2, KeyCode.F4) & Interrupt);
    }

    /// <summary>
    /// Cases: no greeting, a greeting with spare=0, and sparing disabled in the client's own
    /// config.
    /// </summary>
    [Theory]
    [InlineData("", null)]
    [InlineData("", Protocol.Hello + " spare=0")]
    [InlineData("[1. General]\nEnabled = true\n[3. Non-Lethal Feed Cancel]\nEnableNonLethalCancel = false\n", Protocol.Hello)]
    public void NoSpareWithoutTheServersConsent(string config, string greeting)
    {
        Feeding(config, greeting);
        Assert.Equal(SyncedButtonInputAction.None, DownOver(2, KeyCode.F3) & Interrupt);
    }

    [Fact]
    public void InterruptKeySparesNothingWhenNotUsed()
    {
        // With this off, Q is no longer among the spare keys.
        Feeding("UseInterruptAbilityCastKey = false\n");
        Assert.Equal(SyncedButtonInputAction.None, DownOver(2, KeyCode.Q) & Interrupt);
    }

    [Fact]
    public void PromptAndFeedBarNameTheKeys()
    {
        Start();
        // Both text objects are taken once; the HUD rewrites these same objects each frame.
        var prompt = _scene.System<InteractHUDSystem>()._InteractHUD.InteractKeyText.Text;
        var abort = _scene.System<FeedInteractionProgressSystem>()._FeedInteractionProgress.TextAbort.Text;
        Frame();
        // Near a wounded enemy the prompt names the feed key; before the greeting the abort line
        // keeps the game's text.
        Assert.Equal("F2", prompt.text);
        _scene.Bite(_me, _thug);
        Frame();
        Assert.Equal("[LMB] Abort", abort.text);

        Greet();
        Frame();
        Assert.Equal("Press <color=#82C9D9>Q</color> to spare, <color=#82C9D9>Left Mouse</color> to kill", abort.text);
        _scene.Em.DestroyEntity(_thug);
        Frame();
        // With the thug gone there is nothing to feed on, so the prompt falls back to F.
        Assert.Equal("F", prompt.text);
    }

    [Fact]
    public void FeedKeyWithAModifierBitesOnlyWithIt()
    {
        Start("[2. Separate Feed Key]\nFeedKeyModifier = Shift\n");
        Assert.Equal(SyncedButtonInputAction.None, Frame(KeyCode.F2).InputsDown);
        Input.Release(KeyCode.F2);
        // Only the modifier together with F2 sends Interact.
        Assert.Equal(Interact, Frame(KeyCode.LeftShift, KeyCode.F2).InputsDown);
    }

    [Fact]
    public void PromptShowsTheGamesIconForTheFeedKeyWithTheModifierBeside()
    {
        Start("[2. Separate Feed Key]\nFeedKey = G\nFeedKeyModifier = Control\n");
        var icon = new Sprite { name = "Key_G" };
        // The G control gets its own sprite; the prompt must reuse that sprite and keep only the
        // modifier as text.
        _scene.System<GameplayInputSystem>()._InputActionSystem.SetControl("<Keyboard>/g", "G", icon);
        var hud = _scene.System<InteractHUDSystem>()._InteractHUD;
        Frame();
        Frame();
        Assert.Same(icon, hud.InteractKeyImage.sprite);
        Assert.Equal("<color=#FFFFFF>Ctrl +</color>", hud.InteractKeyText.Text.text);
    }

    [Fact]
    public void SettingsGoToTheServerAfterItsGreetingAndAgainWhenChanged()
    {
        Start();
        for (int i = 0; i < 31; i++) Frame();
        // Before any greeting nothing goes to the server, however many frames pass.
        Assert.Empty(_scene.Outbox());

        _scene.Chat("Welcome");
        Greet();
        // Only the greeting is taken out of chat; the other line is still shown.
        Assert.Equal(new[] { "Welcome" }, _scene.System<ClientChatSystem>().Shown);
        for (int i = 0; i < 31; i++) Frame();
        // The last field follows SpareGraceSeconds, as the change to 0.25 below shows.
        Assert.Equal(new[] { Protocol.Marker + "set 1 1 1 1.5" }, _scene.Outbox());

        VeinControlConfig.SpareGraceSeconds.Value = 0.25f;
        for (int i = 0; i < 31; i++) Frame();
        Assert.Equal(new[] { Protocol.Marker + "set 1 1 1 0.25" }, _scene.Outbox());
    }

    [Fact]
    public void SavedConfigIsReloadedAndEnabledOffGivesTheGamesInput()
    {
        Start();
        Frame(KeyCode.F);
        Input.Release(KeyCode.F);
        // Disables the plugin by editing the saved file on disk, so only live reload can pick it
        // up.
        File.WriteAllText(_scene.ConfigFile, File.ReadAllText(_scene.ConfigFile).Replace("Enabled = True", "Enabled = False"));
        for (int i = 0; i < 80; i++) Frame();

        Assert.Contains("Config file changed, reloaded (LiveReload).", string.Join("\n", VeinControlPlugin.Log.Lines));
        Assert.True(_scene.Em.GetComponentData<BloodConsumeSource>(_thug).CanBeConsumed);
        // Disabled, the plugin leaves the thug consumable and F sends Interact as the game would.
        Assert.Equal(Interact, Frame(KeyCode.F).InputsDown);
    }

    [Fact]
    public void UnloadPutsBackTheMaskAndThePrompt()
    {
        Start();
        _scene.Item("BloodOrb", 2.5f);
        Frame(KeyCode.F);
        // The F press masks the thug while the orb is in reach.
        Assert.False(_scene.Em.GetComponentData<BloodConsumeSource>(_thug).CanBeConsumed);
        var prompt = _scene.System<InteractHUDSystem>()._InteractHUD.InteractKeyText.Text;
        Assert.Equal("F2", prompt.text);

        // Unload restores both the flag and the prompt at once, without another frame.
        _scene.Plugin.Unload();
        Assert.True(_scene.Em.GetComponentData<BloodConsumeSource>(_thug).CanBeConsumed);
        Assert.Equal("F", prompt.text);
    }
}
