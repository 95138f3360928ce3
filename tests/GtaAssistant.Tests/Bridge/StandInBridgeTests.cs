/*
 * The program as a user starts it on these machines: built with the WebView2 stand-in, run under Mono on a
 * virtual display (Xvfb) against the licence stand-in, with a fresh home folder. The test plays the page:
 * it writes messages to the program's standard input and reads its replies from standard output.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Text.Json;
using Xunit;

namespace GtaAssistant.Tests.Bridge;

public sealed class StandInBridgeTests
{
    private static readonly TimeSpan Wait = TimeSpan.FromSeconds(90);

    [Fact]
    public void Gated_program_reports_account_refuses_key_answers_gate_and_keeps_settings()
    {
        using var run = new StandInRun();

        Assert.Equal("nokey", run.Next("gate").GetProperty("reason").GetString());

        run.Send("{\"type\":\"getAccount\"}");
        var account = run.Next("account");
        Assert.False(account.GetProperty("ok").GetBoolean());
        Assert.Equal("nokey", account.GetProperty("reason").GetString());

        run.Send("{\"type\":\"enterKey\",\"key\":\"abcd-efgh-1234\"}");
        Assert.Equal("Ta ključ ne obstaja.", run.Next("licenseError").GetProperty("message").GetString());

        // Gated: a feature message is answered with the gate and not run; the page's string form is read too.
        run.Send(JsonSerializer.Serialize("{\"type\":\"modList\"}"));
        Assert.Equal("nokey", run.Next("gate").GetProperty("reason").GetString());

        run.Send("{\"type\":\"saveSettings\",\"settings\":{\"packageName\":\"preizkus.rpf\"}}");
        Assert.Equal("preizkus.rpf", run.Next("settings").GetProperty("packageName").GetString());
        run.Send("{\"type\":\"getSettings\"}");
        Assert.Equal("preizkus.rpf", run.Next("settings").GetProperty("packageName").GetString());
    }

    private sealed class StandInRun : IDisposable
    {
        private readonly string _home = Path.Combine(Path.GetTempPath(), "gta-bridge-" + Guid.NewGuid().ToString("N"));
        private readonly List<Process> _processes = new();
        private readonly BlockingCollection<JsonElement> _replies = new();
        private readonly Process _app = null!;

        public StandInRun()
        {
            try { _app = Launch(); }
            catch { Dispose(); throw; }
        }

        private Process Launch()
        {
            string root = RepoRoot();
            string appDir = Path.Combine(_home, "app");
            var build = Start(Tool("DOTNET_HOST_PATH", "dotnet"),
                $"build \"{Path.Combine(root, "src", "GtaAssistant", "GtaAssistant.csproj")}\" -nologo -v q -nodeReuse:false -p:UseSharedCompilation=false -p:WebView2StandIn=true -o \"{appDir}\"");
            string buildLog = build.StandardOutput.ReadToEnd();
            build.WaitForExit();
            Assert.True(build.ExitCode == 0, "Stand-in build failed:\n" + buildLog);

            var server = Start("python3", $"\"{Path.Combine(root, "stubs", "LicenseServer", "license_server.py")}\" 0");
            string api = server.StandardOutput.ReadLine() ?? throw new InvalidOperationException("The licence stand-in did not start.");

            string display = StartDisplay();
            var app = Start("mono", $"\"{Path.Combine(appDir, "GtaAssistant.exe")}\"", new()
            {
                ["DISPLAY"] = display,
                ["GTA_ASSISTANT_API"] = api,
                ["MONO_IOMAP"] = "all",
                ["HOME"] = _home,
                ["XDG_CONFIG_HOME"] = Path.Combine(_home, ".config"),
                ["XDG_DATA_HOME"] = Path.Combine(_home, ".local", "share"),
            });
            new Thread(() =>
            {
                string? line;
                while ((line = app.StandardOutput.ReadLine()) is not null)
                    if (line.StartsWith("{\"type\":", StringComparison.Ordinal)) _replies.Add(JsonDocument.Parse(line).RootElement);
            }) { IsBackground = true }.Start();
            return app;
        }

        public void Send(string line)
        {
            _app.StandardInput.WriteLine(line);
            _app.StandardInput.Flush();
        }

        // The data of the next reply of this type; replies of other types are passed over.
        public JsonElement Next(string type)
        {
            var until = DateTime.UtcNow + Wait;
            while (_replies.TryTake(out var reply, until - DateTime.UtcNow > TimeSpan.Zero ? until - DateTime.UtcNow : TimeSpan.Zero))
                if (reply.GetProperty("type").GetString() == type) return reply.GetProperty("data");
            throw new TimeoutException($"No \"{type}\" reply within {Wait.TotalSeconds} s.");
        }

        // Xvfb on the first free display number; WinForms under Mono needs a display.
        private string StartDisplay()
        {
            int n = 90;
            while (File.Exists($"/tmp/.X{n}-lock")) n++;
            Start("Xvfb", $":{n} -nolisten tcp -screen 0 1280x1024x24");
            var until = DateTime.UtcNow + TimeSpan.FromSeconds(20);
            while (!File.Exists($"/tmp/.X11-unix/X{n}") && DateTime.UtcNow < until) Thread.Sleep(100);
            return ":" + n;
        }

        private Process Start(string file, string args, Dictionary<string, string>? env = null)
        {
            var info = new ProcessStartInfo(file, args)
            {
                UseShellExecute = false,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
            };
            foreach (var (key, value) in env ?? new()) info.EnvironmentVariables[key] = value;
            var process = Process.Start(info)!;
            _processes.Add(process);
            return process;
        }

        private static string Tool(string variable, string fallback) =>
            Environment.GetEnvironmentVariable(variable) is { Length: > 0 } path ? path : fallback;

        private static string RepoRoot()
        {
            var dir = new DirectoryInfo(AppContext.BaseDirectory);
            while (dir is not null && !File.Exists(Path.Combine(dir.FullName, "GtaAssistant.sln"))) dir = dir.Parent;
            return dir?.FullName ?? throw new DirectoryNotFoundException("GtaAssistant.sln not found above the test folder.");
        }

        public void Dispose()
        {
            // Asked to end first (Xvfb then clears its lock file), killed when that does not do it.
            for (int i = _processes.Count - 1; i >= 0; i--)
            {
                try
                {
                    if (!_processes[i].HasExited) Process.Start("kill", _processes[i].Id.ToString())!.WaitForExit();
                    if (!_processes[i].WaitForExit(5000)) _processes[i].Kill();
                }
                catch { }
                _processes[i].Dispose();
            }
            try { Directory.Delete(_home, true); } catch { }
        }
    }
}
