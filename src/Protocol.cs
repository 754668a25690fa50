using System.Globalization;

namespace VeinControl;

/// <summary>Constants shared by the client part and the server part.</summary>
internal static class Protocol
{
    /// <summary>Data format version in the chat messages.</summary>
    internal const int Version = 1;

    /// <summary>Prefix of every chat message the client part sends to the server.</summary>
    internal const string Marker = "[[VeinControl]] ";

    // Exact text of the confirmation of a valid setup.
    internal const string Hello = "[VeinControl] Feed control is active on this server.";

    /// <summary>Default grace window in seconds.</summary>
    internal const float DefaultGraceSeconds = 1.5f;

    /// <summary>Settings line the client sends to the server.</summary>
    internal static string SettingsWire(bool separate, bool spare, float grace) =>
        $"set {Version} {(separate ? 1 : 0)} {(spare ? 1 : 0)} {grace.ToString("0.###", CultureInfo.InvariantCulture)}";

    internal const ProjectM.SyncedButtonInputAction BiteMarker = (ProjectM.SyncedButtonInputAction)0b100_0000_0000_0000;
}
