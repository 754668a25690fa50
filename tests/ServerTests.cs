/*
 * Runs the server half in a Scene built with server: true. Player connects a character and sends
 * its settings line through chat as a client would, then runs a frame so they apply. Press writes
 * one client's buttons into EntityInput, runs a frame and returns the union of what remains, so
 * None means the server stripped them. Hit queues a DealDamageEvent from a new spell source owned
 * by the given entity. Each test builds its own scene; only ServerChatUtils.Sent is static and is
 * cleared before use.
 */
using System.Linq;
using ProjectM;
using ProjectM.Gameplay.Systems;
using ProjectM.Network;
using Unity.Entities;
using VeinControl.Example;
using Xunit;

namespace VeinControl.Tests;

public class ServerTests
{
    /// <summary>
    /// Server config text that switches sparing off for every user.
    /// </summary>
    private const string SwitchOff = "[Server]\nEnableNonLethalCancel = false\n";

    /// <summary>A user connects with a character at x and sends its settings line.</summary>
    private static (Entity User, Entity Character) Player(Scene scene, float x, ulong id, bool separate = true, bool spare = true, float grace = 1.5f)
    {
        var character = scene.Character(x);
        var user = scene.Connect(character, id);
        scene.Chat(Protocol.Marker + Protocol.SettingsWire(separate, spare, grace), user, character);
        scene.Frame();
        return (user, character);
    }

    /// <summary>The character's client sends the buttons in Down, Pressed and Up; returns what gameplay sees.</summary>
    private static SyncedButtonInputAction Press(Scene scene, Entity character, SyncedButtonInputAction buttons)
    {
        // The same buttons go in all three states so that any state the server filters shows in
        // the returned union.
        scene.Em.SetComponentData(character, new EntityInput { State = new SyncedInputState { InputsDown = buttons, InputsPressed = buttons, InputsUp = buttons } });
        scene.Frame();
        var s = scene.Em.GetComponentData<EntityInput>(character).State;
        return s.InputsDown | s.InputsPressed | s.InputsUp;
    }

    /// <summary>A hit on the target from a spell source owned by owner; returns the source.</summary>
    private static Entity Hit(Scene scene, Entity target, Entity owner)
    {
        var source = scene.Em.CreateEntity();
        scene.Em.AddComponentData(source, new EntityOwner { Owner = owner });
        // The event sits on its own entity and names the source, whose owner links the hit to a
        // player or a minion.
        scene.Em.AddComponentData(scene.Em.CreateEntity(), new DealDamageEvent { Target = target, SpellSource = source });
        return source;
    }

    [Fact]
    public void GreetsOnConnect_WithSpare0WhenSwitchedOff()
    {
        // Sent is static and outlives each scene, so earlier tests' greetings are cleared first.
        ServerChatUtils.Sent.Clear();
        using (var scene = new Scene(server: true)) scene.Connect(scene.Character(0f), 7);
        // With sparing switched off, the greeting ends in spare=0.
        using (var scene = new Scene(server: true, SwitchOff)) scene.Connect(scene.Character(0f), 8);
        Assert.Equal(new[] { (7ul, Protocol.Hello), (8ul, Protocol.Hello + " spare=0") },
            ServerChatUtils.Sent.Select(s => (s.User.PlatformId, s.Text)));
    }

    [Fact]
    public void TakesSettingsOutOfChat_DropsWrongVersion()
    {
        using var scene = new Scene(server: true);
        var character = scene.Character(0f);
        var user = scene.Connect(character, 7);
        // Two lines with the wrong version; the test expects only one "dropped" log line for both.
        scene.Chat(Protocol.Marker + "set 2 1 1 1.5", user, character);
        scene.Chat(Protocol.Marker + "set 2 1 1 1.5", user, character);
        scene.Chat("hello", user, character);
        // No settings taken: the user's input is left as it is.
        Assert.Equal(Protocol.BiteMarker, Press(scene, character, Protocol.BiteMarker));

        scene.Chat(Protocol.Marker + Protocol.SettingsWire(true, true, 1.5f), user, character);
        // With valid settings taken, the bite marker is stripped, so a press carrying only the
        // marker yields None.
        Assert.Equal(Util.None, Press(scene, character, Protocol.BiteMarker));
        // Marked settings lines never reach chat; only plain text is shown.
        Assert.Equal(new[] { "hello" }, scene.System<ChatMessageSystem>().Shown);
        Assert.Single(VeinControlPlugin.Log.Lines, l => l.Contains("dropped"));
    }

    [Fact]
    public void BlocksUnmarkedInteractOnWoundedEnemy_PassesMarkedOne()
    {
        using var scene = new Scene(server: true);
        var (user, character) = Player(scene, 0f, 7);
        var enemy = scene.Wounded("CHAR_Bandit", 1f);
        // An unmarked Interact on a wounded enemy is removed entirely.
        Assert.Equal(Util.None, Press(scene, character, Scene.Interact));
        // The marked press passes with the marker stripped, leaving plain Interact.
        Assert.Equal(Scene.Interact, Press(scene, character, Scene.Interact | Protocol.BiteMarker));

        // V Blood stays with Interact, and so does everything for a user without the separate key.
        scene.Em.DestroyEntity(enemy);
        var vblood = scene.Wounded("CHAR_VBlood", 1f, vblood: true);
        Assert.Equal(Scene.Interact, Press(scene, character, Scene.Interact));
        scene.Em.DestroyEntity(vblood);
        scene.Wounded("CHAR_Bandit", 1f);
        scene.Chat(Protocol.Marker + Protocol.SettingsWire(false, true, 1.5f), user, character);
        Assert.Equal(Scene.Interact, Press(scene, character, Scene.Interact));
    }

    [Fact]
    public void InterruptDuringBiteSpares()
    {
        using var scene = new Scene(server: true);
        var (_, character) = Player(scene, 0f, 7);
        var victim = scene.Wounded("CHAR_Bandit", 1f);
        // The bite is an entity; sparing means destroying it while the victim lives.
        var bite = scene.Bite(character, victim);
        Press(scene, character, Scene.Interrupt);
        Assert.False(scene.Em.Exists(bite));
        Assert.True(scene.Em.Exists(victim));
    }

    [Fact]
    public void NoSpareForVBloodReviveOthersBiteSpareOffOrSwitchOff()
    {
        using (var scene = new Scene(server: true))
        {
            var (_, character) = Player(scene, 0f, 7);
            var (_, other) = Player(scene, 10f, 8, spare: false);
            // V Blood, a revive bite, and a user who turned sparing off: none of these may be
            // spared.
            var bites = new[]
            {
                scene.Bite(character, scene.Wounded("CHAR_VBlood", 1f, vblood: true)),
                scene.Bite(character, scene.Wounded("CHAR_Bandit", 2f), revive: true),
                scene.Bite(other, scene.Wounded("CHAR_Bandit", 11f)),
            };
            Press(scene, character, Scene.Interrupt);
            Press(scene, other, Scene.Interrupt);
            Assert.All(bites, b => Assert.True(scene.Em.Exists(b)));
        }
        using (var scene = new Scene(server: true, SwitchOff))
        {
            var (_, character) = Player(scene, 0f, 7);
            var bite = scene.Bite(character, scene.Wounded("CHAR_Bandit", 1f));
            Press(scene, character, Scene.Interrupt);
            Assert.True(scene.Em.Exists(bite));
        }
    }

    [Fact]
    public void HoldsBackOwnAndMinionHitsInsideTheServersWindowOnly()
    {
        using var scene = new Scene(server: true);
        // The user asks for 5 s; the server's default limit is 1.5 s.
        var (_, character) = Player(scene, 0f, 7, grace: 5f);
        var other = scene.Character(5f);
        var minion = scene.Unit("CHAR_Wolf", 2f);
        scene.Em.AddComponentData(minion, new EntityOwner { Owner = character });
        var victim = scene.Wounded("CHAR_Bandit", 1f);
        scene.Bite(character, victim);
        // The Interrupt spares the bite and opens the window in which the victim is protected.
        Press(scene, character, Scene.Interrupt);

        Hit(scene, victim, character);
        Hit(scene, victim, minion);
        // Hits from the character and from the wolf it owns are held back; the other character's
        // hit is not.
        var fromOther = Hit(scene, victim, other);
        scene.Frame();
        for (int i = 0; i < 100; i++) scene.Frame();
        var late = Hit(scene, victim, character);
        scene.Frame();
        // Only the outside hit and the late one went through, so the window closed at the server's
        // 1.5 s limit rather than the 5 s the user asked for.
        Assert.Equal(new[] { fromOther, late }, scene.System<DealDamageSystem>().Dealt.Select(d => d.SpellSource));
    }
}
