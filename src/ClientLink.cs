/*
 * Runs the chat handshake between this client and the server part. Tick, called from the input
 * update, checks every 30 frames. Until a greeting has arrived for the current world, it logs a
 * notice once and sends nothing. After that, it builds the settings line and sends it only when
 * the line differs from the last one sent. ReadServerMessages consumes the greeting, records the
 * world and the spare flag, and clears the last-sent line. Greeting state is keyed to
 * World.SequenceNumber, so another world needs a new greeting.
 */
using ProjectM.Network;
using ProjectM.UI;
using Unity.Collections;
using Unity.Entities;

namespace VeinControl;

internal static class ClientLink
{
    /// <summary>Interval of the settings check in frames.</summary>
    private const int CheckIntervalFrames = 30;

    /// <summary>
    /// Sequence number of the world the greeting came from; ServerPresent compares it with the
    /// current world.
    /// </summary>
    private static ulong _greetedWorld;
    /// <summary>Whether the server answered the setup this session.</summary>
    private static bool _greeted;
    /// <summary>
    /// False only when the greeting text contains "spare=0"; a greeting without that token allows
    /// sparing.
    /// </summary>
    private static bool _serverSpare;

    // Last settings sent, so a changed setting is resent at once.
    private static string _lastSent;
    /// <summary>
    /// Starts at 0, so the first Tick checks at once.
    /// </summary>
    private static int _nextCheckFrame;

    // "No server part" notice shown once per world.
    private static ulong _noticeWorld;

    internal static bool ServerPresent(World world) =>
        _greeted && world != null && world.SequenceNumber == _greetedWorld;

    internal static bool ServerAllowsSpare(World world) => ServerPresent(world) && _serverSpare;

    // --- messages from the server -----------------------------------------------------

    internal static void ReadServerMessages(ClientChatSystem sys)
    {
        var em = sys.EntityManager;
        // Temporary array, disposed in finally even when a read throws.
        var entities = sys._ReceiveChatMessagesQuery.ToEntityArray(Allocator.Temp);
        try
        {
            foreach (var entity in entities)
            {
                if (!em.HasComponent<ChatMessageServerEvent>(entity)) continue;
                var evt = em.GetComponentData<ChatMessageServerEvent>(entity);

                if (evt.MessageType != (ServerChatMessageType)6) continue;
                var text = evt.MessageText.ToString();
                // Ordinal prefix match, so the greeting may carry further tokens after the Hello
                // text, such as the spare flag read below.
                if (!text.StartsWith(Protocol.Hello, System.StringComparison.Ordinal)) continue;

                // The confirmation is meant for this mod and stays out of the chat.
                em.DestroyEntity(entity);

                _greeted = true;
                _greetedWorld = sys.World.SequenceNumber;
                _serverSpare = !text.Contains("spare=0");
                // The greeting may come from a server that has not seen the settings yet, so the
                // next check resends them even if they are unchanged.
                _lastSent = null;
                VeinControlPlugin.Log.LogInfo(
                    $"The server runs VeinControl: non-lethal feed cancel is {(_serverSpare ? "available" : "switched off by the server")}.");
            }
        }
        finally { entities.Dispose(); }
    }

    // --- setup request ----------------------------------------------------------------

    internal static void Tick(World world)
    {
        if (world == null) return;
        int frame = UnityEngine.Time.frameCount;
        // Example: a check at frame 100 sets the next one to 130, and frames 101 to 129 return
        // here.
        if (frame < _nextCheckFrame) return;
        _nextCheckFrame = frame + CheckIntervalFrames;

        if (!ServerPresent(world))
        {
            // The notice waits until the local character exists in this world, so it is not logged
            // during loading, and _noticeWorld keeps it to once per world.
            if (_noticeWorld != world.SequenceNumber &&
                ProjectM.ConsoleShared.TryGetLocalCharacterInCurrentWorld(out _, world))
            {
                _noticeWorld = world.SequenceNumber;
                VeinControlPlugin.Log.LogInfo(
                    "Your character is in the world, and no VeinControl server part has greeted so far. " +
                    "If no line \"The server runs VeinControl\" follows, the separate feed key " +
                    "still works, but the non-lethal feed cancel is not available here " +
                    "(solo play and hosting need the ServerLaunchFix mod; on a dedicated server, " +
                    "VeinControl must be installed on the server).");
            }
            return;
        }

        var wire = Protocol.SettingsWire(VeinControlConfig.SeparationActive,
            VeinControlConfig.SpareActive, VeinControlConfig.SpareGraceSeconds.Value);
        // Example: separation on, spare off and grace 1.5 give "set 1 1 0 1.5". An equal line is
        // not resent, while new values from a reloaded config go out at the next check.
        if (wire == _lastSent) return;
        Send(world, wire);
        // Stored only after Send returns, so a failed send is tried again at the next check.
        _lastSent = wire;
        VeinControlConfig.Diag("settings sent to the server: '" + wire + "'");
    }

    private static void Send(World world, string text)
    {
        var em = world.EntityManager;
        var e = em.CreateEntity(
            ComponentType.ReadOnly<SendNetworkEventTag>(),
            ComponentType.ReadOnly<NetworkEventType>(),
            ComponentType.ReadOnly<ChatMessageEvent>());
        try
        {
            em.SetComponentData(e, new ChatMessageEvent
            {
                MessageType = (ChatMessageType)4,
                MessageText = new FixedString512Bytes(Protocol.Marker + text),
            });
            em.SetComponentData(e, new NetworkEventType
            {
                EventId = NetworkEvents.EventId_ChatMessageEvent,
                IsAdminEvent = false,
                IsDebugEvent = false,
            });
        }
        catch
        {
            em.DestroyEntity(e); // never leave a half-made event entity behind
            throw;
        }
    }
}
