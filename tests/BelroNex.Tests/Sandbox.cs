using System.Diagnostics;
using System.Text.Json;

namespace BelroNex.Tests;

// The program as it is run here: a copy of the build output with the stand-ins of
// stubs/ beside it, run under mono as root in a network namespace and with a TMPDIR
// of its own, where the TAP-Windows device and the VPN server live when asked for.
sealed class Sandbox : IDisposable
{
    public const string User = "vpnuser", Password = "vpnpass"; // stubs/vpn-server/users
    static readonly string Root = FindRoot();

    readonly string dir = Path.Combine(Path.GetTempPath(), "belronex-" + Guid.NewGuid().ToString("N")[..12]);
    readonly string name;
    string Exe => Path.Combine(dir, "app", "BelroNex.exe");
    public string Tmp => Path.Combine(dir, "tmp");
    public string Config => Path.Combine(dir, "server", "client.ovpn");

    public Sandbox(bool installer = true, bool adapter = false, bool server = false)
    {
        name = Path.GetFileName(dir);
        Directory.CreateDirectory(Tmp);
        Exec("cp", "-r", Path.Combine(Root, "src", "bin", "Release", "net48"), Path.Combine(dir, "app"));
        Exec("cp", "-r", Path.Combine(Root, "stubs", "openvpn"), Path.Combine(dir, "app"));
        if (installer) Exec("cp", "-r", Path.Combine(Root, "stubs", "drivers"), Path.Combine(dir, "app"));
        Assert.True(File.Exists(Exe), "build the program first: dotnet build src/BelroNex.csproj -c Release");
        Exec("ip", "netns", "add", name);
        Exec("ip", "netns", "exec", name, "ip", "link", "set", "lo", "up");
        if (adapter) Exec("ip", "netns", "exec", name, Path.Combine(dir, "app", "drivers", "tap-windows.exe"));
        if (server) Exec("ip", "netns", "exec", name, Path.Combine(Root, "stubs", "vpn-server", "start"), Path.Combine(dir, "server"));
    }

    public (int Code, string Output) Run(params string[] args) => Exec(["ip", "netns", "exec", name, "mono", Exe, .. args]);

    public (int Code, string Output) RunAsNobody(params string[] args) =>
        Exec(["setpriv", "--reuid=65534", "--regid=65534", "--clear-groups", "mono", Exe, .. args]);

    // The program's JSON line: the last line it prints.
    public JsonElement Json(params string[] args) =>
        JsonDocument.Parse(Run(args).Output.Trim().Split('\n')[^1]).RootElement;

    public JsonElement Connect(string password = Password) => Json("connect", "-c", Config, "-u", User, "-p", password);

    (int, string) Exec(params string[] command)
    {
        var start = new ProcessStartInfo(command[0], command[1..]) { RedirectStandardOutput = true };
        start.Environment["TMPDIR"] = Tmp;
        using var process = Process.Start(start)!;
        string output = process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        return (process.ExitCode, output);
    }

    // Ends what ran in the namespace and waits until no process named openvpn is
    // left, so that the next test's lookups by that name find none of this one's.
    public void Dispose()
    {
        foreach (var pid in Exec("ip", "netns", "pids", name).Item2.Split('\n', StringSplitOptions.RemoveEmptyEntries))
            try { Process.GetProcessById(int.Parse(pid)).Kill(); } catch (ArgumentException) { }
        for (int i = 0; i < 100 && Process.GetProcessesByName("openvpn").Length > 0; i++) Thread.Sleep(100);
        Exec("ip", "netns", "del", name);
        Directory.Delete(dir, true);
    }

    static string FindRoot()
    {
        var folder = new DirectoryInfo(AppContext.BaseDirectory);
        while (!Directory.Exists(Path.Combine(folder.FullName, "stubs"))) folder = folder.Parent!;
        return folder.FullName;
    }
}
