using VeinControl.Example;
using Xunit;

namespace VeinControl.Tests;

public class SmokeTests
{
    [Fact]
    public void Loads()
    {
        using var scene = new Scene(server: false);
        scene.Frame();
    }
}
