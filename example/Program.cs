namespace VeinControl.Example;
internal static class Program { private static void Main() { } }
