using Xunit;

namespace FennoVo.Tests;

/// <summary>The program's own check modes, run as the start runs them.</summary>
public class ModeTests
{
    [Fact]
    public void SelfTestWritesEveryLinePassIncludingTls()
    {
        SelfTest.Run();
        var lines = File.ReadAllLines(Path.Combine(AppContext.BaseDirectory, "self-test.txt"));
        Assert.All(lines, line => Assert.StartsWith("PASS ", line));
        Assert.Contains(lines, line => line.StartsWith("PASS TLS loopback"));
    }

    [Fact]
    public void LayoutTestPassesAndWritesBothPictures()
    {
        Ui.Run(_ => LayoutTest.Run());
        var folder = Path.Combine(AppContext.BaseDirectory, "test-results");
        Assert.StartsWith("PASS", File.ReadAllText(Path.Combine(folder, "layout.txt")));
        Assert.True(File.Exists(Path.Combine(folder, "layout.png")) && File.Exists(Path.Combine(folder, "layout-estreito.png")));
    }

    [Fact]
    public void RelayTestPassesEveryCheckAgainstTheStandIn()
    {
        var url = Environment.GetEnvironmentVariable("FENNOVO_RELAY_URL") ?? throw new InvalidOperationException("FENNOVO_RELAY_URL: inicie stubs/relay (run.sh test faz isso).");
        InternetTest.Run(url, Environment.GetEnvironmentVariable("FENNOVO_RELAY_FINGERPRINT") ?? "SYSTEM").GetAwaiter().GetResult();
        var lines = File.ReadAllLines(Path.Combine(AppContext.BaseDirectory, "relay-test.txt"));
        Assert.Equal(10, lines.Length);
        Assert.All(lines, line => Assert.StartsWith("PASS ", line));
    }
}
