namespace VeinControl;

internal static class ServerPart
{
    internal static void Load() { }
}
