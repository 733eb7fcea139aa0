// Lookups by the process name openvpn see the whole machine, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace BelroNex.Tests;

/// <summary>
/// Each test builds its own Sandbox, whose Dispose ends what ran in it, so no test depends on what
/// another left behind.
/// </summary>
public class CommandTests
{
    /// <summary>
    /// GetProperty throws if the key is missing, and JsonElement.ToString renders JSON booleans as
    /// "True" and "False", which is why the assertions compare booleans as those strings.
    /// </summary>
    static string Text(System.Text.Json.JsonElement json, string name) => json.GetProperty(name).ToString();

    [Fact]
    public void HelpListsEveryCommand()
    {
        using var box = new Sandbox();
        // With no arguments the program prints its usage and exits with 0.
        var (code, output) = box.Run();
        Assert.Equal(0, code);
        Assert.Contains("BelroNex <command> [options]", output);
        // The pattern needs a newline, two spaces, the command name, one or more spaces and then a
        // word character, so each command must appear as a help row followed by a description.
        foreach (var command in new[] { "check", "install", "connect", "disconnect", "status", "logs" })
            Assert.Matches($@"\n  {command} +\w", output);
    }

    [Fact]
    public void CheckShowsTheAdapterOnceInstalled()
    {
        using var box = new Sandbox();
        var before = box.Json("check");
        // A default Sandbox copies the driver installer but creates no adapter, so the files exist
        // while the drivers and adapter are still missing.
        Assert.Equal(("True", "True", "False", "Not found"),
            (Text(before, "openvpnExists"), Text(before, "driverExists"), Text(before, "driversInstalled"), Text(before, "tapAdapter")));
        box.Run("install");
        var after = box.Json("check");
        Assert.Equal(("True", "TAP-Windows"), (Text(after, "driversInstalled"), Text(after, "tapAdapter")));
    }

    [Fact]
    public void InstallMakesTheAdapterOnce()
    {
        using var box = new Sandbox();
        Assert.Equal("Drivers installed successfully", Text(box.Json("install"), "message"));
        // The second install finds the adapter that the first one made and reports it instead of
        // making another.
        Assert.Equal("True", Text(box.Json("install"), "alreadyInstalled"));
    }

    [Fact]
    public void ConnectGetsAnAddressFromTheServer()
    {
        using var box = new Sandbox(adapter: true, server: true);
        var result = box.Connect();
        Assert.Equal(("True", "TAP-Windows"), (Text(result, "success"), Text(result, "adapter")));
        Assert.StartsWith("10.8.0.", Text(result, "vpnIp"));
        // The pid file lives in the sandbox's own TMPDIR, and its text must equal the reported
        // process id.
        Assert.Equal(File.ReadAllText(Path.Combine(box.Tmp, "samplevpn.pid")), Text(result, "processId"));
    }

    [Fact]
    public void StatusShowsTheConnection()
    {
        using var box = new Sandbox(adapter: true, server: true);
        var connected = box.Connect();
        var status = box.Json("status");
        Assert.Equal(("True", "True", "Up"), (Text(status, "connected"), Text(status, "isRunning"), Text(status, "adapterStatus")));
        Assert.Equal(Text(connected, "vpnIp"), Text(status, "vpnIp"));
    }

    [Fact]
    public void DisconnectEndsTheConnection()
    {
        using var box = new Sandbox(adapter: true, server: true);
        box.Connect();
        // RunAsNobody runs as uid 65534 and outside the network namespace.
        var (code, output) = box.RunAsNobody("disconnect"); // may not end root's OpenVPN
        Assert.Equal(1, code);
        Assert.Contains("\"error\":\"Disconnect error", output);
        // The same command run as root in the namespace then succeeds.
        Assert.Equal("Disconnected from VPN", Text(box.Json("disconnect"), "message"));
        var status = box.Json("status");
        Assert.Equal(("False", "Down"), (Text(status, "connected"), Text(status, "adapterStatus")));
    }

    [Fact]
    public void LogsShowOpenVpnsLog()
    {
        using var box = new Sandbox(adapter: true, server: true);
        // Before any connect there is no OpenVPN log to show.
        Assert.Contains("No log file found", box.Run("logs").Output);
        box.Connect();
        Assert.Contains("Initialization Sequence Completed", box.Run("logs").Output);
    }

    [Fact]
    public void OnlyRootMayCheckInstallOrConnect()
    {
        using var box = new Sandbox();
        foreach (var (command, error) in new[] { ("check", "Not running as administrator"),
            ("install", "Must run as administrator to install drivers"), ("connect", "Must run as administrator") })
        {
            var (code, output) = box.RunAsNobody(command);
            Assert.Equal(1, code);
            Assert.Contains($"\"error\":\"{error}\"", output);
        }
    }

    [Fact]
    public void ConnectNeedsAnExistingConfig()
    {
        using var box = new Sandbox(adapter: true);
        // The Sandbox has no server here, so the server directory and client.ovpn under it do not
        // exist, and passing that path fails the same way as passing none.
        foreach (var args in new[] { new[] { "connect" }, new[] { "connect", "-c", box.Config } })
        {
            var (code, output) = box.Run(args);
            Assert.Equal(1, code);
            Assert.Contains("Config file not found or not specified", output);
        }
    }

    [Fact]
    public void ConnectNeedsTheDrivers()
    {
        using var box = new Sandbox(server: true);
        // Here the server runs but no adapter was made, so connect stops at the driver check.
        Assert.Equal("VPN drivers not installed. Run 'install' command first", Text(box.Connect(), "error"));
    }

    [Fact]
    public void InstallNeedsTheInstaller()
    {
        // With installer false the drivers folder is never copied into the app directory.
        using var box = new Sandbox(installer: false);
        var (code, output) = box.Run("install");
        Assert.Equal(1, code);
        Assert.Contains("Driver installer not found", output);
    }

    [Fact]
    public void ConnectWithAWrongPasswordFails()
    {
        using var box = new Sandbox(adapter: true, server: true);
        var result = box.Connect("wrong");
        Assert.Equal("False", Text(result, "success"));
        Assert.StartsWith("OpenVPN process exited", Text(result, "error"));
        // A failed connect must leave no pid file behind.
        Assert.False(File.Exists(Path.Combine(box.Tmp, "samplevpn.pid")));
    }

    [Fact]
    public void ConnectWhileConnectedKeepsTheConnection()
    {
        using var box = new Sandbox(adapter: true, server: true);
        var first = box.Connect();
        var second = box.Connect();
        Assert.Equal("Already connected to VPN", Text(second, "message"));
        // Equal processId and vpnIp show that the second connect reused the running process rather
        // than starting another.
        Assert.Equal((Text(first, "processId"), Text(first, "vpnIp")), (Text(second, "processId"), Text(second, "vpnIp")));
    }

    [Fact]
    public void DisconnectWhenNothingRuns()
    {
        // A default Sandbox starts no server and never connects, so nothing is running when
        // disconnect is called.
        using var box = new Sandbox();
        Assert.Equal("VPN was not running", Text(box.Json("disconnect"), "message"));
    }
}
