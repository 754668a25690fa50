/*
 * Plays one scripted session chosen by the first argument: "client" or "server" builds a Scene,
 * steps it frame by frame and prints what the game systems read, send or show, while no argument
 * or any other one prints usage and returns 2. The client run holds keys through Input and, after
 * each frame, prints GameplayInputSystem.Sent together with the local character's Interactor
 * target. The server run writes EntityInput on the character and prints what gameplay reads back,
 * then raises damage events. Each run disposes its Scene when its method returns.
 */
using System;
using System.Linq;
using ProjectM;
using ProjectM.Gameplay.Systems;
using ProjectM.UI;
using Unity.Entities;
using UnityEngine;

namespace VeinControl.Example;

/// <summary>
/// Plays one side's game over a small scene with scripted keys, and the other side's part
/// through the chat messages and input, and prints what the plugin changed.
/// </summary>
internal static class Program
{
    private static int Main(string[] args)
    {
        switch (args.FirstOrDefault())
        {
            case "client": Client(); return 0;
            case "server": Server(); return 0;
            default:
                Console.Error.WriteLine("usage: dotnet run --project example -- client|server");
                return 2;
        }
    }

    private static void Client()
    {
        using var scene = new Scene(server: false, "[4. Debug]\nLogDiagnostics = true\n");
        var input = scene.System<GameplayInputSystem>();
        var prompt = scene.System<InteractHUDSystem>()._InteractHUD.InteractKeyText.Text;
        var abort = scene.System<FeedInteractionProgressSystem>()._FeedInteractionProgress.TextAbort.Text;
        var me = scene.Character(0f, local: true);
        var thug = scene.Wounded("CHAR_Bandit_Thug", 1.5f);
        var orb = scene.Item("BloodOrb", 2.5f);

        // The keys go in on the first of count frames only. A frame is printed only when some
        // button bit was sent or one of those keys is still held, so idle frames stay quiet. The
        // scene's outgoing chat lines are read once, after the last frame.
        void Frames(int count, string what, params KeyCode[] press)
        {
            Console.WriteLine($"-- {what}");
            for (int i = 0; i < count; i++)
            {
                scene.Frame(i == 0 ? press : Array.Empty<KeyCode>());
                var s = input.Sent;
                var target = Util.Describe(scene.World, scene.Em, scene.Em.GetComponentData<Interactor>(me).Target);
                if (s.InputsDown != 0 || s.InputsPressed != 0 || s.InputsUp != 0 || press.Any(Input.GetKey))
                    Console.WriteLine($"   target {target}, input sent: down {Names(s.InputsDown)}, pressed {Names(s.InputsPressed)}, up {Names(s.InputsUp)}");
            }
            foreach (var line in scene.Outbox()) Console.WriteLine($"   chat sent to the server: '{line}'");
        }

        Frames(2, "next to a wounded enemy, with a blood orb in reach");
        Console.WriteLine($"   prompt: '{prompt.text}'");
        Frames(3, "F (Interact)", KeyCode.F);
        // Input counts a release in the frame after it, so the next batch's first frame is where
        // the release can show as up.
        Input.Release(KeyCode.F);
        Frames(25, "F released");
        scene.Chat(Protocol.Hello);
        Frames(31, "the server's greeting arrives");
        Frames(1, "F2 (feed key)", KeyCode.F2);
        Input.Release(KeyCode.F2);
        // Bite gives the entity that stands for the running bite; destroying it further down is
        // what ends the bite in this run.
        var bite = scene.Bite(me, thug);
        Frames(2, "the server starts the bite");
        Console.WriteLine($"   feed bar: '{abort.text}'");
        Frames(2, "Q (Interrupt Ability Cast) during the bite", KeyCode.Q);
        Input.Release(KeyCode.Q);
        scene.Em.DestroyEntity(bite);
        Frames(1, "the server spared the target");

        // With these gone, the new unit is the only one near the character, so the interact target
        // can be nothing else.
        scene.Em.DestroyEntity(thug);
        scene.Em.DestroyEntity(orb);
        var horse = scene.Wounded("CHAR_Mount_Horse", 1f, mount: true);
        Frames(1, "F next to a slain horse", KeyCode.F);
        Input.Release(KeyCode.F);
        scene.Em.DestroyEntity(horse);
        scene.Wounded("CHAR_VBlood_Boss", 1f, vblood: true);
        Frames(2, "F next to a downed V Blood", KeyCode.F);
        Console.WriteLine($"   prompt: '{prompt.text}'");
    }

    private static void Server()
    {
        using var scene = new Scene(server: true);
        var em = scene.Em;
        var me = scene.Character(0f);
        var thug = scene.Wounded("CHAR_Bandit_Thug", 1.5f);

        void Send(string what, SyncedButtonInputAction down)
        {
            Console.WriteLine($"-- the client sends {what}: down {Names(down)}");
            // Down and pressed carry the same bits and up stays empty, as for a button pushed in
            // this very frame. The frame that follows lets the state be read back.
            em.SetComponentData(me, new EntityInput { State = new SyncedInputState { InputsDown = down, InputsPressed = down } });
            scene.Frame();
            var s = em.GetComponentData<EntityInput>(me).State;
            Console.WriteLine($"   gameplay reads: down {Names(s.InputsDown)}, pressed {Names(s.InputsPressed)}");
        }

        Console.WriteLine("-- a user connects");
        var user = scene.Connect(me, 76561198000000001);
        foreach (var (_, text) in ServerChatUtils.Sent) Console.WriteLine($"   chat sent to the client: '{text}'");
        // Both lines are queued from the connected user before a single frame handles them; the
        // printout shows which of them reached the chat.
        scene.Chat(Protocol.Marker + "set 1 1 1 1.5", user, me);
        scene.Chat("hello", user, me);
        Console.WriteLine("-- the client sends its settings and a chat line");
        scene.Frame();
        Console.WriteLine($"   chat shows: {string.Join(", ", scene.System<ChatMessageSystem>().Shown.Select(t => $"'{t}'"))}");

        Send("Interact on the wounded enemy", Scene.Interact);
        Send("its feed key bite", Scene.Interact | Protocol.BiteMarker);
        var bite = scene.Bite(me, thug);
        Send("Interrupt during the bite", Scene.Interrupt);
        Console.WriteLine($"   siphon buff {(em.Exists(bite) ? "still there" : "destroyed")}, victim {(em.Exists(thug) ? "alive" : "gone")}");

        var weapon = scene.Unit("AB_Vampire_Sword_Primary", 0f);
        em.AddComponentData(weapon, new EntityOwner { Owner = me });
        var stranger = scene.Unit("AB_Bandit_Crossbow", 5f);
        // Each hit is a new entity holding only the event, and every one aims at the spared thug.
        void Hit(Entity source) => em.AddComponentData(em.CreateEntity(), new DealDamageEvent { Target = thug, SpellSource = source });
        Console.WriteLine("-- the sparing player's swing and another's bolt hit the spared target");
        Hit(weapon);
        Hit(stranger);
        scene.Frame();
        for (int i = 0; i < 120; i++) scene.Frame();
        Console.WriteLine("-- two seconds later, the same swing");
        Hit(weapon);
        scene.Frame();
        foreach (var hit in scene.System<DealDamageSystem>().Dealt)
            Console.WriteLine($"   damage dealt by {Util.Describe(scene.World, em, hit.SpellSource)}");
    }

    /// <summary>
    /// Joins the names of the known bits with "+": Interact | BiteMarker gives
    /// "Interact+BiteMarker" and an empty set gives "-". Bits outside the table are left out, so a
    /// set made only of such bits gives an empty string.
    /// </summary>
    private static string Names(SyncedButtonInputAction set)
    {
        var names = new[] { (Scene.Interact, "Interact"), (Scene.Primary, "Primary"), (Scene.Interrupt, "Interrupt"), (Protocol.BiteMarker, "BiteMarker") }
            .Where(n => (set & n.Item1) != 0).Select(n => n.Item2);
        return set == 0 ? "-" : string.Join("+", names);
    }
}
