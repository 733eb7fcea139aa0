/*
 * Parses the command line, runs one of six commands and prints each result as one line of JSON on
 * stdout. Connect starts the openvpn.exe that sits beside the executable, writes its process id to
 * a PID file in the temp folder, and polls for a TAP or Wintun adapter until it has an IPv4
 * address. Disconnect and status read that same PID file, and fall back to processes named openvpn
 * when it is missing or stale. Connect also points openvpn at a shared log file in the temp
 * folder, which logs prints. Check, install and connect stop unless the session is elevated, and
 * errors go through WriteError as JSON with success false.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.Security.Principal;
using System.Text.Json;
using System.Threading;

/// <summary>
/// Keeps no state between calls. The PID file and the log file in the temp folder are the only
/// things that carry over from one run to the next.
/// </summary>
class Program
{
    /// <summary>
    /// ShowHelp wins over any command, so "connect -h" prints help and starts nothing.
    /// </summary>
    static void Main(string[] args)
    {
        var options = ParseArguments(args);

        if (options.ShowHelp || options.Command == null)
        {
            ShowHelp();
            return;
        }

        switch (options.Command.ToLower())
        {
            case "connect":
                ConnectCommand(options);
                break;
            case "disconnect":
                DisconnectCommand();
                break;
            case "status":
                StatusCommand();
                break;
            case "check":
                CheckCommand();
                break;
            case "install":
                InstallDriversCommand();
                break;
            case "logs":
                LogsCommand();
                break;
            default:
                WriteError($"Unknown command: {options.Command}");
                ShowHelp();
                break;
        }
    }

    /// <summary>
    /// Makes one pass from left to right. A later command word replaces an earlier one, so "check
    /// connect" runs connect. Tokens it does not recognise are skipped without error.
    /// </summary>
    static CommandOptions ParseArguments(string[] args)
    {
        var options = new CommandOptions();

        for (int i = 0; i < args.Length; i++)
        {
            switch (args[i].ToLower())
            {
                case "connect":
                case "install":
                case "disconnect":
                case "status":
                case "check":
                case "logs":
                    options.Command = args[i].ToLower();
                    break;
                case "--config":
                case "-c":
                    // The ++i takes the next token as the value whatever it is, so "-u -p" sets
                    // Username to "-p". A value flag given as the last argument is dropped, and
                    // the field stays null.
                    if (i + 1 < args.Length) options.ConfigPath = args[++i];
                    break;
                case "--username":
                case "-u":
                    if (i + 1 < args.Length) options.Username = args[++i];
                    break;
                case "--password":
                case "-p":
                    if (i + 1 < args.Length) options.Password = args[++i];
                    break;
                case "--json":
                    options.JsonOutput = true;
                    break;
                case "--help":
                case "-h":
                    options.ShowHelp = true;
                    break;
            }
        }

        return options;
    }

    /// <summary>
    /// Prints plain text, not JSON, so a caller parsing stdout gets no JSON object from this path.
    /// </summary>
    static void ShowHelp()
    {
        Console.WriteLine(@"
╔══════════════════════════════════════════╗
║      Sample VPN - CLI Edition            ║
║      by ExampleDeveloper                 ║
║      BelroNex v1.0                        ║
╚══════════════════════════════════════════╝

USAGE:
  BelroNex <command> [options]

COMMANDS:
  check                Check if drivers are installed
  install              Install VPN drivers (first time)
  connect              Connect to VPN
  disconnect           Disconnect from VPN
  status               Get current connection status
  logs                 View connection logs

OPTIONS:
  --config, -c <path>  Path to .ovpn config file
  --username, -u       VPN username
  --password, -p       VPN password
  --json               Output in JSON format
  --help, -h           Show this help

EXAMPLES:
  # Check system
  BelroNex check --json

  # Install drivers
  BelroNex install

  # Connect to VPN
  BelroNex connect -c config.ovpn -u user -p pass

  # Get status
  BelroNex status --json

  # View logs
  BelroNex logs

  # Disconnect
  BelroNex disconnect

FOR FLUTTER:
  Use --json flag for machine-readable output
");
    }

    // ==================== COMMANDS ====================

    static void CheckCommand()
    {
        // Non-elevated sessions exit with code 1 before any checks run, so isAdmin is true
        // whenever this result is printed.
        if (!IsAdministrator())
        {
            WriteError("Not running as administrator");
            Environment.Exit(1);
            return;
        }

        // Paths are built from the executable's own directory, not the working directory. Install
        // and connect use the same openvpn and drivers layout.
        string baseDir = AppDomain.CurrentDomain.BaseDirectory;
        string openvpnPath = Path.Combine(baseDir, "openvpn", "openvpn.exe");
        string driverPath = Path.Combine(baseDir, "drivers", "tap-windows.exe");

        // driversInstalled and tapAdapter each enumerate the adapters separately. A missing
        // adapter shows as false and "Not found".
        var result = new
        {
            success = true,
            isAdmin = true,
            openvpnExists = File.Exists(openvpnPath),
            driverExists = File.Exists(driverPath),
            driversInstalled = IsTAPAdapterInstalled(),
            tapAdapter = GetTAPAdapter()?.Name ?? "Not found",
            timestamp = DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss")
        };

        WriteJson(result);
    }

    static void InstallDriversCommand()
    {
        // The checks run in order: elevation, then the installer file, then an existing adapter,
        // then the install itself. The first check that fails ends the command.
        if (!IsAdministrator())
        {
            WriteError("Must run as administrator to install drivers");
            Environment.Exit(1);
            return;
        }

        string baseDir = AppDomain.CurrentDomain.BaseDirectory;
        string installerPath = Path.Combine(baseDir, "drivers", "tap-windows.exe");

        if (!File.Exists(installerPath))
        {
            WriteError("Driver installer not found");
            Environment.Exit(1);
            return;
        }

        // Any matching adapter counts as installed, whatever its state. In that case the installer
        // never runs and the result carries alreadyInstalled.
        if (IsTAPAdapterInstalled())
        {
            WriteJson(new
            {
                success = true,
                message = "Drivers already installed",
                alreadyInstalled = true
            });
            return;
        }

        // This plain text line comes before the JSON result on stdout, so a reader should parse
        // the last line.
        WriteOutput("Installing drivers...");

        if (InstallTAPDriver(installerPath))
        {
            WriteJson(new
            {
                success = true,
                message = "Drivers installed successfully"
            });
        }
        else
        {
            WriteError("Failed to install drivers");
            Environment.Exit(1);
        }
    }

    /// <summary>
    /// Checks elevation, the config file and the adapter, then reports an existing connection
    /// instead of starting a second openvpn. Otherwise it launches openvpn and waits up to about 30
    /// seconds for the adapter to get an address.
    /// </summary>
    static void ConnectCommand(CommandOptions options)
    {
        if (!IsAdministrator())
        {
            WriteError("Must run as administrator");
            Environment.Exit(1);
            return;
        }

        if (string.IsNullOrEmpty(options.ConfigPath) || !File.Exists(options.ConfigPath))
        {
            WriteError("Config file not found or not specified");
            Environment.Exit(1);
            return;
        }

        if (!IsTAPAdapterInstalled())
        {
            WriteError("VPN drivers not installed. Run 'install' command first");
            Environment.Exit(1);
            return;
        }

        // Check if already connected
        var tapAdapter = GetTAPAdapter();
        if (tapAdapter != null && tapAdapter.OperationalStatus == OperationalStatus.Up)
        {
            string currentIp = GetAdapterIP(tapAdapter);
            if (!string.IsNullOrEmpty(currentIp) && currentIp != "0.0.0.0")
            {
                // processId is the first process named openvpn that the system lists, or null if
                // there is none. It is not tied to the adapter.
                var openvpnProcess = Process.GetProcessesByName("openvpn");
                WriteJson(new
                {
                    success = true,
                    message = "Already connected to VPN",
                    processId = openvpnProcess.Length > 0 ? (int?)openvpnProcess[0].Id : null,
                    adapter = tapAdapter.Name,
                    vpnIp = currentIp,
                    timestamp = DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss")
                });
                return;
            }
        }

        string baseDir = AppDomain.CurrentDomain.BaseDirectory;
        string openvpnPath = Path.Combine(baseDir, "openvpn", "openvpn.exe");

        if (!File.Exists(openvpnPath))
        {
            WriteError("OpenVPN binary not found");
            Environment.Exit(1);
            return;
        }

        // Create auth file
        string authFile = null;
        // The file is written only when both values are given. With just one of them, openvpn gets
        // no --auth-user-pass. It holds the username, a newline, then the password, and the GUID
        // gives each run its own file name.
        if (!string.IsNullOrEmpty(options.Username) && !string.IsNullOrEmpty(options.Password))
        {
            authFile = Path.Combine(Path.GetTempPath(), $"samplevpn_auth_{Guid.NewGuid()}.txt");
            File.WriteAllText(authFile, $"{options.Username}\n{options.Password}");
        }

        try
        {
            // These fixed temp names are shared with the logs, status and disconnect commands, so
            // a new connect overwrites the log of the previous one.
            string logFile = Path.Combine(Path.GetTempPath(), "samplevpn.log");
            // The quotes keep config paths that contain spaces as a single argument.
            string args = $"--config \"{options.ConfigPath}\"";

            if (!string.IsNullOrEmpty(authFile))
            {
                args += $" --auth-user-pass \"{authFile}\"";
            }

            args += $" --script-security 2";

            // Logging
            args += $" --log \"{logFile}\"";
            args += $" --verb 3";

            // Management interface
            args += $" --management 127.0.0.1 7505";

            // Nothing is redirected and no window is shown, so openvpn's output reaches only the
            // log file. CreateNoWindow takes effect only because UseShellExecute is false.
            var process = Process.Start(new ProcessStartInfo
            {
                FileName = openvpnPath,
                Arguments = args,
                WorkingDirectory = Path.Combine(baseDir, "openvpn"),
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardOutput = false,
                RedirectStandardError = false,
                WindowStyle = ProcessWindowStyle.Hidden
            });

            // Setting ExitCode and returning, instead of calling Exit, lets the finally block
            // below still remove the auth file.
            if (process == null)
            {
                WriteError("Failed to start OpenVPN process");
                Environment.ExitCode = 1;
                return;
            }

            // The PID is recorded before the connection is confirmed. The exit and timeout paths
            // below delete it again.
            string pidFile = Path.Combine(Path.GetTempPath(), "samplevpn.pid");
            File.WriteAllText(pidFile, process.Id.ToString());

            // Wait for connection
            int maxWaitSeconds = 30;
            // Polls once a second, up to 30 times. For example, if the address appears at second
            // 5, the code waits 2 more seconds, checks again and reports success at about second
            // 7. If that second check fails, polling goes on.
            for (int i = 0; i < maxWaitSeconds; i++)
            {
                Thread.Sleep(1000);

                // Check if process is still running
                if (process.HasExited)
                {
                    // The process ended on its own, so its exit code is reported and the log path
                    // is shown for details.
                    File.Delete(pidFile);
                    WriteError($"OpenVPN process exited with code {process.ExitCode}. Check log: {logFile}");
                    Environment.ExitCode = 1;
                    return;
                }

                // With several matching adapters, only the first one listed is watched.
                var adapter = GetTAPAdapter();
                if (adapter != null && adapter.OperationalStatus == OperationalStatus.Up)
                {
                    string vpnIp = GetAdapterIP(adapter);
                    if (!string.IsNullOrEmpty(vpnIp) && vpnIp != "0.0.0.0")
                    {
                        // Wait a bit more to ensure stable connection
                        Thread.Sleep(2000);

                        // Double-check process and adapter
                        if (!process.HasExited)
                        {
                            // If the adapter has gone, GetAdapterIP returns null and the check
                            // below fails, so adapter.Name is read only when the adapter exists.
                            adapter = GetTAPAdapter();
                            vpnIp = GetAdapterIP(adapter);

                            if (!string.IsNullOrEmpty(vpnIp) && vpnIp != "0.0.0.0")
                            {
                                WriteJson(new
                                {
                                    success = true,
                                    message = "Connected to VPN successfully",
                                    processId = process.Id,
                                    adapter = adapter.Name,
                                    vpnIp = vpnIp,
                                    logFile = logFile,
                                    timestamp = DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss")
                                });

                                // Errors from the delete are swallowed. The finally block tries
                                // again only if the file still exists.
                                if (!string.IsNullOrEmpty(authFile) && File.Exists(authFile))
                                {
                                    try { File.Delete(authFile); } catch { }
                                }

                                return;
                            }
                        }
                    }
                }
            }

            // Timeout - check one more time
            if (!process.HasExited)
            {
                // This check runs once after the last wait, because a connection can come up
                // during the final sleep without passing the stability check in time.
                var adapter = GetTAPAdapter();
                if (adapter != null && adapter.OperationalStatus == OperationalStatus.Up)
                {
                    string vpnIp = GetAdapterIP(adapter);
                    if (!string.IsNullOrEmpty(vpnIp) && vpnIp != "0.0.0.0")
                    {
                        // Connection exists but took longer than expected
                        WriteJson(new
                        {
                            success = true,
                            message = "Connected (verified after timeout)",
                            processId = process.Id,
                            adapter = adapter.Name,
                            vpnIp = vpnIp,
                            logFile = logFile,
                            timestamp = DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss")
                        });

                        if (!string.IsNullOrEmpty(authFile) && File.Exists(authFile))
                        {
                            try { File.Delete(authFile); } catch { }
                        }

                        return;
                    }
                }
            }

            // Kill if still running
            if (!process.HasExited)
            {
                // Only a process that is still running is killed. In both cases the PID file is
                // removed and the exit code is set to 1.
                process.Kill();
            }
            File.Delete(pidFile);
            WriteError($"Connection timeout after {maxWaitSeconds} seconds. Check log: {logFile}");
            Environment.ExitCode = 1;
        }
        catch (Exception ex)
        {
            // Catches failures after the auth file was written, such as a bad start path. The PID
            // file may remain if one was already written.
            WriteError($"Connection error: {ex.Message}");
            Environment.ExitCode = 1;
        }
        finally
        {
            // Runs on every way out of the try, including exceptions, so the credentials file does
            // not outlive the command.
            if (!string.IsNullOrEmpty(authFile) && File.Exists(authFile))
            {
                try { File.Delete(authFile); } catch { }
            }
        }
    }

    /// <summary>
    /// Unlike connect, this does not check elevation. Ending an elevated openvpn from a plain shell
    /// lands in the Win32Exception branch.
    /// </summary>
    static void DisconnectCommand()
    {
        try
        {
            string pidFile = Path.Combine(Path.GetTempPath(), "samplevpn.pid");
            bool killed = false;
            System.ComponentModel.Win32Exception killError = null;

            // Try PID file first
            if (File.Exists(pidFile))
            {
                try
                {
                    // Content that is not a number throws FormatException, which the bare catch
                    // swallows. The file is kept, and the name-based fallback runs next.
                    int pid = int.Parse(File.ReadAllText(pidFile).Trim());
                    // GetProcessById throws ArgumentException when no process has that id, which
                    // the handler below treats as a stale file.
                    var process = Process.GetProcessById(pid);
                    process.Kill();
                    process.WaitForExit(5000); // Wait up to 5 seconds
                    // killed is set even if the 5-second wait runs out, so the PID file is deleted
                    // either way.
                    killed = true;
                    File.Delete(pidFile);
                }
                catch (ArgumentException)
                {
                    // Process not found
                    File.Delete(pidFile);
                }
                catch (System.ComponentModel.Win32Exception ex)
                {
                    // Not allowed to end it, such as an elevated OpenVPN from a non-elevated shell
                    killError = ex;
                }
                catch
                {
                }
            }

            // Fallback: kill by name
            if (!killed)
            {
                // Ends every process named openvpn, not only ones this tool started. One success
                // is enough to report a disconnect.
                var processes = Process.GetProcessesByName("openvpn");
                if (processes.Length > 0)
                {
                    foreach (var process in processes)
                    {
                        try
                        {
                            process.Kill();
                            process.WaitForExit(3000);
                            killed = true;
                        }
                        catch (System.ComponentModel.Win32Exception ex) { killError = ex; }
                        catch { }
                    }

                    if (killed)
                    {
                        WriteJson(new
                        {
                            success = true,
                            message = "Disconnected from VPN",
                            timestamp = DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss")
                        });
                        return;
                    }
                }
            }

            // Reached when the PID kill worked, or when the fallback found nothing or killed
            // nothing. killError is reported only if nothing was killed at all.
            if (killed)
            {
                WriteJson(new
                {
                    success = true,
                    message = "Disconnected from VPN",
                    timestamp = DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss")
                });
            }
            else if (killError != null)
            {
                WriteError($"Disconnect error: {killError.Message}");
                Environment.Exit(1);
            }
            else
            {
                // Also reached when kills failed with exceptions other than Win32Exception,
                // because those are swallowed without being recorded.
                WriteJson(new
                {
                    success = true,
                    message = "VPN was not running",
                    timestamp = DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss")
                });
            }
        }
        catch (Exception ex)
        {
            WriteError($"Disconnect error: {ex.Message}");
            Environment.Exit(1);
        }
    }

    static void StatusCommand()
    {
        string pidFile = Path.Combine(Path.GetTempPath(), "samplevpn.pid");
        bool isRunning = false;
        int? processId = null;

        if (File.Exists(pidFile))
        {
            try
            {
                // Content that cannot be parsed, or an id with no process, ends in the catch. That
                // deletes the file, leaves isRunning false and lets the name search run.
                processId = int.Parse(File.ReadAllText(pidFile).Trim());
                var process = Process.GetProcessById(processId.Value);
                isRunning = !process.HasExited;
            }
            catch
            {
                // Clean up stale PID file
                try { File.Delete(pidFile); } catch { }
                isRunning = false;
            }
        }

        // Also check if openvpn is running without PID file
        if (!isRunning)
        {
            // Adopts the first openvpn process found and writes its id back to the PID file, so a
            // later disconnect goes after that process first.
            var processes = Process.GetProcessesByName("openvpn");
            if (processes.Length > 0)
            {
                isRunning = true;
                processId = processes[0].Id;
                // Recreate PID file
                try { File.WriteAllText(pidFile, processId.ToString()); } catch { }
            }
        }

        var adapter = GetTAPAdapter();
        bool adapterUp = adapter != null && adapter.OperationalStatus == OperationalStatus.Up;
        // GetAdapterIP returns null for a null adapter, so this works even when no adapter
        // matched.
        string vpnIp = GetAdapterIP(adapter);
        bool hasValidIp = !string.IsNullOrEmpty(vpnIp) && vpnIp != "0.0.0.0";

        // More accurate connection check
        bool connected = isRunning && adapterUp && hasValidIp;

        WriteJson(new
        {
            success = true,
            connected = connected,
            isRunning = isRunning,
            processId = processId,
            adapter = adapter?.Name ?? "Not found",
            adapterStatus = adapter?.OperationalStatus.ToString() ?? "Unknown",
            vpnIp = vpnIp,
            driverInstalled = IsTAPAdapterInstalled(),
            timestamp = DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss")
        });
    }

    /// <summary>
    /// Prints plain text with box lines rather than JSON. Only the last 100 lines of the shared log
    /// are shown.
    /// </summary>
    static void LogsCommand()
    {
        string logFile = Path.Combine(Path.GetTempPath(), "samplevpn.log");

        Console.WriteLine("╔════════════════════════════════════════════════════════════╗");
        Console.WriteLine("║              Sample VPN - Connection Logs                  ║");
        Console.WriteLine("╚════════════════════════════════════════════════════════════╝\n");
        Console.WriteLine($"Log file: {logFile}\n");

        if (File.Exists(logFile))
        {
            var lines = File.ReadAllLines(logFile);
            var recentLines = lines.Skip(Math.Max(0, lines.Length - 100)).ToArray();
            Console.WriteLine(string.Join("\n", recentLines));
        }
        else
        {
            Console.WriteLine("No log file found");
        }

        Console.WriteLine("\n" + new string('═', 60));
    }

    // ==================== HELPERS ====================

    static bool IsAdministrator()
    {
        // Any failure, such as running where Windows identities are unavailable, yields false,
        // which the commands treat as not elevated.
        try
        {
            var identity = WindowsIdentity.GetCurrent();
            var principal = new WindowsPrincipal(identity);
            return principal.IsInRole(WindowsBuiltInRole.Administrator);
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Takes the first adapter, in enumeration order, whose description or name contains one of
    /// these substrings. string.Contains is case-sensitive here.
    /// </summary>
    static NetworkInterface GetTAPAdapter()
    {
        try
        {
            return NetworkInterface.GetAllNetworkInterfaces()
                .FirstOrDefault(i =>
                    i.Description.Contains("TAP-Windows") ||
                    i.Description.Contains("Wintun") ||
                    i.Name.Contains("Sample VPN") ||
                    i.Name.Contains("TAP-Windows"));
        }
        catch
        {
            // A failure while listing adapters looks the same as having no adapter, so callers
            // report the drivers as not installed.
            return null;
        }
    }

    /// <summary>
    /// Only checks that an adapter exists. Its operational state and address are ignored.
    /// </summary>
    static bool IsTAPAdapterInstalled() => GetTAPAdapter() != null;

    /// <summary>
    /// Returns the first IPv4 unicast address as text. It returns null for a null adapter, an
    /// adapter with IPv6 addresses only, or any failure.
    /// </summary>
    static string GetAdapterIP(NetworkInterface adapter)
    {
        if (adapter == null) return null;

        try
        {
            var ipProps = adapter.GetIPProperties();
            var ipv4 = ipProps.UnicastAddresses.FirstOrDefault(a =>
                a.Address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork);
            return ipv4?.Address.ToString();
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// The runas verb asks Windows to elevate the installer, and /S is passed to it as an argument.
    /// Success is judged by the adapter appearing, not by the installer's exit code.
    /// </summary>
    static bool InstallTAPDriver(string installerPath)
    {
        try
        {
            var process = new Process
            {
                StartInfo = new ProcessStartInfo
                {
                    FileName = installerPath,
                    Arguments = "/S",
                    UseShellExecute = true,
                    Verb = "runas",
                    CreateNoWindow = true
                }
            };
            // An exception here, including a declined elevation prompt, goes to the catch and
            // returns false.
            process.Start();
            process.WaitForExit();
            // The 3-second pause gives a newly installed adapter time to show up in enumeration
            // before the check.
            Thread.Sleep(3000);
            return IsTAPAdapterInstalled();
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Writes without indentation, so each result is exactly one line. Anonymous-type property
    /// names keep their declared casing.
    /// </summary>
    static void WriteJson(object data)
    {
        Console.WriteLine(JsonSerializer.Serialize(data, new JsonSerializerOptions { WriteIndented = false }));
    }

    static void WriteOutput(string message)
    {
        Console.WriteLine(message);
    }

    /// <summary>
    /// Errors go to stdout like every other result, not to stderr. The exit code is left to the
    /// caller.
    /// </summary>
    static void WriteError(string message)
    {
        WriteJson(new
        {
            success = false,
            error = message,
            timestamp = DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss")
        });
    }
}

/// <summary>
/// Holds the values from ParseArguments. A null string means the option was not given or had no
/// value after it.
/// </summary>
class CommandOptions
{
    public string Command { get; set; }
    public string ConfigPath { get; set; }
    public string Username { get; set; }
    public string Password { get; set; }
    public bool ShowHelp { get; set; }
    public bool JsonOutput { get; set; } = true;
}
