// Runs the published out/sybetix.exe under Wine, in a prefix of its own and
// on an Xvfb screen of its own, and reads its JSON and exit code.

using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text.Json;
using System.Threading;
using Xunit;

namespace RalreNix.Tests
{
    public sealed class Wine : IDisposable
    {
        public const int ScreenW = 1280, ScreenH = 1024;
        public readonly string Exe, Prefix, Display;
        readonly Process xvfb;

        public Wine()
        {
            string root = AppContext.BaseDirectory;
            while (!File.Exists(Path.Combine(root, "src", "sybetix.csproj"))) root = Path.GetDirectoryName(root);
            Exe = Path.Combine(root, "out", "sybetix.exe");
            Prefix = Path.Combine(Path.GetTempPath(), "sybetix-tests-" + Guid.NewGuid().ToString("N"));
            var psi = new ProcessStartInfo("Xvfb", "-displayfd 1 -nolisten tcp -screen 0 " + ScreenW + "x" + ScreenH + "x24")
                { RedirectStandardOutput = true };
            xvfb = Process.Start(psi);
            Display = ":" + xvfb.StandardOutput.ReadLine();
            Directory.CreateDirectory(Prefix);
        }

        ProcessStartInfo Info(string file, IEnumerable<string> args)
        {
            var psi = new ProcessStartInfo(file);
            foreach (string a in args) psi.ArgumentList.Add(a);
            psi.Environment["WINEPREFIX"] = Prefix;
            psi.Environment["WINEDEBUG"] = "-all";
            psi.Environment["DISPLAY"] = Display;
            return psi;
        }

        // The output goes to files, not pipes: the processes that a wine
        // command starts for the prefix inherit it, and hold a pipe open.
        public (int code, string output, string error) Wait(params string[] args)
        {
            var script = new[] { "-c", "wine \"$@\" >\"$0/out.txt\" 2>\"$0/err.txt\"", Prefix };
            using (Process p = Process.Start(Info("sh", script.Concat(args))))
            {
                p.WaitForExit();
                return (p.ExitCode, File.ReadAllText(Prefix + "/out.txt").Trim(), File.ReadAllText(Prefix + "/err.txt"));
            }
        }

        public (int code, string output, string error) Run(params string[] args)
        {
            return Wait(new[] { Exe }.Concat(args).ToArray());
        }

        public JsonElement Json(params string[] args)
        {
            var r = Run(args);
            Assert.True(r.code == 0, r.error);
            return JsonDocument.Parse(r.output).RootElement;
        }

        public Process Start(params string[] args)
        {
            return Process.Start(Info("wine", args));
        }

        // Ends every wine process of the prefix, and waits for its server.
        public void End()
        {
            Server("-k");
            Server("-w");
        }

        public void Server(string flag)
        {
            var psi = new ProcessStartInfo("wineserver", flag);
            psi.Environment["WINEPREFIX"] = Prefix;
            using (Process p = Process.Start(psi)) p.WaitForExit();
        }

        public void Dispose()
        {
            End();
            xvfb.Kill();
            xvfb.WaitForExit();
            Directory.Delete(Prefix, true);
        }
    }

    public sealed class SybetixTests : IClassFixture<Wine>
    {
        readonly Wine wine;

        public SybetixTests(Wine wine) { this.wine = wine; }

        // Waits until find lists every name, or fails after 60 tries.
        Dictionary<string, JsonElement> WaitFor(string text, params string[] names)
        {
            for (int i = 0; i < 60; i++)
            {
                var found = wine.Json("find", text).EnumerateArray()
                    .GroupBy(p => p.GetProperty("name").GetString()).ToDictionary(g => g.Key, g => g.First());
                if (names.All(found.ContainsKey)) return found;
                Thread.Sleep(500);
            }
            throw new TimeoutException(string.Join(",", names) + " not found by " + text);
        }

        // Starts cmd running ping, and gives the pids of cmd and ping.
        (int cmd, int ping) StartPing()
        {
            wine.Start("cmd", "/c", "ping -n 60 127.0.0.1 >nul").Dispose();
            var found = WaitFor("-n 60 127.0.0.1", "cmd.exe", "ping.exe");
            return (found["cmd.exe"].GetProperty("pid").GetInt32(), found["ping.exe"].GetProperty("pid").GetInt32());
        }

        [Fact]
        public void Usage()
        {
            Assert.Equal(2, wine.Run().code);
            Assert.Equal(2, wine.Run("nothing").code);
            var r = wine.Run("--version");
            Assert.Equal((0, "1"), (r.code, r.output));
        }

        [Fact]
        public void Identity()
        {
            try
            {
                var (cmd, ping) = StartPing();
                JsonElement[] ids = wine.Json("identity", cmd.ToString(), ping.ToString(), "999999").EnumerateArray().ToArray();
                Assert.Equal(2, ids.Length);
                Assert.EndsWith("cmd.exe", ids[0].GetProperty("path").GetString(), StringComparison.OrdinalIgnoreCase);
                Assert.True(long.Parse(ids[0].GetProperty("created").GetString()) > 0);
                Assert.Equal(cmd, ids[1].GetProperty("ppid").GetInt32());
                Assert.EndsWith("ping.exe", ids[1].GetProperty("path").GetString(), StringComparison.OrdinalIgnoreCase);
                Assert.Equal(2, wine.Run("identity").code);
            }
            finally { wine.End(); }
        }

        [Fact]
        public void Tree()
        {
            try
            {
                var (cmd, ping) = StartPing();
                JsonElement[] tree = wine.Json("tree", cmd.ToString()).EnumerateArray().ToArray();
                Assert.Equal(cmd, tree[0].GetProperty("pid").GetInt32());
                JsonElement child = tree.Single(p => p.GetProperty("pid").GetInt32() == ping);
                Assert.Equal(cmd, child.GetProperty("ppid").GetInt32());
                Assert.Contains("-n 60 127.0.0.1", child.GetProperty("cmd").GetString());
            }
            finally { wine.End(); }
        }

        [Fact]
        public void Find()
        {
            try
            {
                var (cmd, ping) = StartPing();
                var pids = wine.Json("find", "PING -N 60").EnumerateArray().Select(p => p.GetProperty("pid").GetInt32());
                Assert.Contains(cmd, pids);
                Assert.Contains(ping, pids);
                Assert.Equal(2, wine.Run("find", "-n ").code);
            }
            finally { wine.End(); }
        }

        [Fact]
        public void Kill()
        {
            try
            {
                var (cmd, ping) = StartPing();
                JsonElement id = wine.Json("identity", cmd.ToString())[0];
                string created = id.GetProperty("created").GetString(), path = id.GetProperty("path").GetString();

                var r = wine.Run("kill", cmd.ToString(), "--created", (long.Parse(created) + 1000).ToString(), "--path", path);
                Assert.Equal(3, r.code);
                Assert.Contains("created at a different time", r.output);
                Assert.Equal(1, wine.Json("identity", cmd.ToString()).GetArrayLength());
                r = wine.Run("kill", cmd.ToString(), "--created", created, "--path", @"C:\windows\system32\ping.exe");
                Assert.Equal(3, r.code);

                string[] kill = { "kill", cmd.ToString(), "--tree", "--created", created, "--path", path };
                r = wine.Run(kill);
                Assert.Equal(0, r.code);
                var killed = JsonDocument.Parse(r.output).RootElement.GetProperty("killed").EnumerateArray().Select(p => p.GetInt32());
                Assert.Equal(new[] { ping, cmd }, killed.ToArray());
                Assert.Equal(4, wine.Run(kill).code);
            }
            finally { wine.End(); }
        }

        [Fact]
        public void CloseWindows()
        {
            try
            {
                wine.Start("notepad").Dispose();
                string pid = WaitFor("notepad", "notepad.exe")["notepad.exe"].GetProperty("pid").GetInt32().ToString();
                int posted = 0;
                for (int i = 0; i < 60 && posted == 0; i++, Thread.Sleep(500))
                    posted = wine.Json("close-windows", pid).GetProperty("posted").GetInt32();
                Assert.Equal(1, posted);
                int left = 1;
                for (int i = 0; i < 60 && left > 0; i++, Thread.Sleep(500))
                    left = wine.Json("identity", pid).GetArrayLength();
                Assert.Equal(0, left);
            }
            finally { wine.End(); }
        }

        [Fact]
        public void Affinity()
        {
            try
            {
                string ping = StartPing().ping.ToString();
                Assert.True(wine.Json("affinity", "set", ping, "0x1").GetProperty("applied").GetBoolean());
                Assert.Equal("0x1", wine.Json("affinity", "get", ping).GetProperty("mask").GetString());
                Assert.Equal(2, wine.Run("affinity", "set", ping, "0").code);
            }
            finally { wine.End(); }
        }

        [Fact]
        public void Listeners()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            try
            {
                int port = ((IPEndPoint)listener.LocalEndpoint).Port;
                Assert.Contains(wine.Json("listeners").EnumerateArray(),
                    l => l.GetProperty("host").GetString() == "127.0.0.1" && l.GetProperty("port").GetInt32() == port);
            }
            finally { listener.Stop(); }
        }

        [Fact]
        public void Fonts()
        {
            wine.Wait("reg", "add", @"HKCU\Software\Microsoft\Windows NT\CurrentVersion\Fonts",
                "/v", "Sybetix Test (TrueType)", "/d", @"C:\sybetix.ttf", "/f");
            Assert.Contains(wine.Json("fonts").EnumerateArray(),
                f => f.GetProperty("name").GetString() == "Sybetix Test (TrueType)" && f.GetProperty("scope").GetString() == "user");
        }

        [Fact]
        public void Display()
        {
            JsonElement d = wine.Json("display");
            Assert.Equal((Wine.ScreenW, Wine.ScreenH), (d.GetProperty("physW").GetInt32(), d.GetProperty("physH").GetInt32()));
        }

        [Fact]
        public void Gpus()
        {
            // Wine keeps the display class key in its server's memory alone:
            // a persistent server keeps what the test adds until gpus reads it.
            wine.Server("-p");
            try
            {
                string cls = @"HKLM\SYSTEM\CurrentControlSet\Control\Class\{4d36e968-e325-11ce-bfc1-08002be10318}\";
                foreach (string sub in new[] { "0042", "004x" })
                    foreach (var (name, value) in new[] { ("DriverDesc", "Adapter " + sub), ("DriverVersion", "1.2.3"), ("ProviderName", "Maker") })
                        wine.Wait("reg", "add", cls + sub, "/v", name, "/d", value, "/f");
                JsonElement[] gpus = wine.Json("gpus").EnumerateArray().ToArray();
                JsonElement gpu = Assert.Single(gpus, g => g.GetProperty("name").GetString() == "Adapter 0042");
                Assert.Equal(("1.2.3", "Maker"), (gpu.GetProperty("driver").GetString(), gpu.GetProperty("vendor").GetString()));
                Assert.DoesNotContain(gpus, g => g.GetProperty("name").GetString() == "Adapter 004x");
            }
            finally { wine.End(); }
        }
    }
}
