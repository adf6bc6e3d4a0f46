// sybetix — processes: identity, tree, affinity, kill, windows, listeners,
// fonts and desktop/GPU inventory.
//
// One Toolhelp snapshot returns pid, parent pid and name of all processes at
// once.
//
// A label is not identity: Windows reuses pids. Identity is pid + creation
// time + full image path.
//
// Programs see one JSON document, UTF-8 without BOM, on stdout. Exit status:
// 0 success, 1 failure, 2 usage, 3 identity mismatch, 4 no such process.

using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Net;
using System.Runtime.InteropServices;
using System.Text;

namespace RalreNix
{
    internal static class Program
    {
        static readonly UTF8Encoding Utf8 = new UTF8Encoding(false);

        // ---- JSON and output -----------------------------------------------

        static string Q(string s)
        {
            if (s == null) return "null";
            var sb = new StringBuilder(s.Length + 2);
            sb.Append('"');
            foreach (char ch in s)
            {
                if (ch == '"') sb.Append("\\\"");
                else if (ch == '\\') sb.Append("\\\\");
                else if (ch == '\n') sb.Append("\\n");
                else if (ch == '\r') sb.Append("\\r");
                else if (ch == '\t') sb.Append("\\t");
                else if (ch < 0x20 || ch == 0x2028 || ch == 0x2029)
                    sb.Append("\\u" + ((int)ch).ToString("x4"));
                else sb.Append(ch);
            }
            sb.Append('"');
            return sb.ToString();
        }

        static string N(long v) { return v.ToString(CultureInfo.InvariantCulture); }

        static int Out(string json)
        {
            byte[] b = Utf8.GetBytes(json + "\n");
            using (Stream o = Console.OpenStandardOutput())
            {
                o.Write(b, 0, b.Length);
                o.Flush();
            }
            return 0;
        }

        static int Err(string message, int code)
        {
            byte[] b = Utf8.GetBytes("{\"error\":" + Q(message) + "}\n");
            using (Stream e = Console.OpenStandardError())
            {
                e.Write(b, 0, b.Length);
                e.Flush();
            }
            return code;
        }

        // ---- Snapshot ------------------------------------------------------

        static List<Proc> Snapshot()
        {
            var list = new List<Proc>();
            IntPtr snap = Api.CreateToolhelp32Snapshot(2 /*TH32CS_SNAPPROCESS*/, 0);
            if (snap == IntPtr.Zero || snap == Api.INVALID_HANDLE_VALUE) return list;
            try
            {
                var entry = new Api.PROCESSENTRY32W();
                entry.dwSize = (uint)Marshal.SizeOf(typeof(Api.PROCESSENTRY32W));
                if (Api.Process32FirstW(snap, ref entry))
                {
                    do
                    {
                        list.Add(new Proc {
                            Pid = (int)entry.th32ProcessID,
                            Ppid = (int)entry.th32ParentProcessID,
                            Name = entry.szExeFile
                        });
                        entry.dwSize = (uint)Marshal.SizeOf(typeof(Api.PROCESSENTRY32W));
                    } while (Api.Process32NextW(snap, ref entry));
                }
            }
            finally { Api.CloseHandle(snap); }
            return list;
        }

        static string CreatedOf(IntPtr h)
        {
            long c, e, k, u, t;
            if (h == IntPtr.Zero || !Api.GetProcessTimes(h, out c, out e, out k, out u)) return null;
            t = c;
            t = t - t % 10; // 100 ns units, truncated to whole microseconds
            return N(t);
        }

        static string ImageOf(IntPtr h)
        {
            if (h == IntPtr.Zero) return null;
            var sb = new StringBuilder(1024);
            uint n = (uint)sb.Capacity;
            if (!Api.QueryFullProcessImageNameW(h, 0, sb, ref n)) return null;
            return sb.ToString();
        }

        // Windows paths compare without regard to case
        static string NormPath(string p)
        {
            if (p == null) return null;
            return p.Replace('/', '\\').Trim().ToLowerInvariant();
        }

        static bool ParsePid(string s, out int pid)
        {
            pid = 0;
            long v;
            if (!long.TryParse(s, NumberStyles.None, CultureInfo.InvariantCulture, out v)) return false;
            if (v <= 0 || v >= int.MaxValue) return false;
            pid = (int)v;
            return true;
        }

        // The command line of another process: PEB, then the
        // RTL_USER_PROCESS_PARAMETERS structure, then the string.
        static string CommandLineOf(int pid)
        {
            IntPtr h = Api.OpenProcess(
                0x0400 /*PROCESS_QUERY_INFORMATION*/ | 0x0010 /*PROCESS_VM_READ*/, false, pid);
            if (h == IntPtr.Zero) return null;
            try
            {
                Api.PROCESS_BASIC_INFORMATION pbi = new Api.PROCESS_BASIC_INFORMATION();
                int ret, retLen;
                ret = Api.NtQueryInformationProcess(h, 0, ref pbi,
                    Marshal.SizeOf(typeof(Api.PROCESS_BASIC_INFORMATION)), out retLen);
                if (ret != 0 || pbi.PebBaseAddress == IntPtr.Zero) return null;

                byte[] buf = new byte[8];
                UIntPtr got;
                if (!Api.ReadProcessMemory(h,
                    new IntPtr(pbi.PebBaseAddress.ToInt64() + 0x20), buf, new UIntPtr(8), out got))
                    return null;
                if (got.ToUInt64() != 8) return null;
                long paramsOff = BitConverter.ToInt64(buf, 0);
                if (paramsOff == 0) return null;

                byte[] us = new byte[16];
                if (!Api.ReadProcessMemory(h,
                    new IntPtr(paramsOff + 0x70), us, new UIntPtr(16), out got)) return null;
                if (got.ToUInt64() != 16) return null;
                int length = BitConverter.ToUInt16(us, 0);
                long bufOff = BitConverter.ToInt64(us, 8);
                if (length <= 0 || bufOff == 0 || length > 0xFFFE) return null;

                byte[] raw = new byte[length];
                if (!Api.ReadProcessMemory(h, new IntPtr(bufOff), raw, new UIntPtr((uint)length), out got))
                    return null;
                if ((long)got.ToUInt64() != length) return null;
                return Encoding.Unicode.GetString(raw);
            }
            catch (Exception) { return null; } // must not throw
            finally { Api.CloseHandle(h); }
        }

        // ---- Commands --------------------------------------------------------

        // identity <pid>... : one JSON object per pid. A pid that does not exist
        // yields no element. "created" is the start time in 100 ns units;
        // "path" is the full image path.
        static int CmdIdentity(string[] a)
        {
            if (a.Length < 2) return Err("identity needs at least one pid", 2);
            var byPid = new Dictionary<int, Proc>();
            foreach (Proc p in Snapshot()) byPid[p.Pid] = p;

            var sb = new StringBuilder("[");
            bool first = true;
            for (int i = 1; i < a.Length; i++)
            {
                int pid;
                if (!ParsePid(a[i], out pid)) continue;
                IntPtr h = Api.OpenProcess(Api.PROCESS_QUERY_LIMITED_INFORMATION | 0x00100000, false, pid);
                Proc p;
                bool known = byPid.TryGetValue(pid, out p);
                if (h == IntPtr.Zero)
                {
                    // Still listed but not openable: report what the snapshot knows,
                    // identity left null, so the caller does not kill it but knows
                    // it IS there.
                    if (known)
                    {
                        if (!first) sb.Append(',');
                        first = false;
                        sb.Append("{\"pid\":").Append(N(pid))
                          .Append(",\"ppid\":").Append(N(p.Ppid))
                          .Append(",\"name\":").Append(Q(p.Name))
                          .Append(",\"created\":null,\"path\":null}");
                    }
                    continue;
                }
                try
                {
                    // Only a process that is still running (WAIT_TIMEOUT) is reported.
                    if (Api.WaitForSingleObject(h, 0) != 0x00000102) continue;
                    if (!first) sb.Append(',');
                    first = false;
                    sb.Append("{\"pid\":").Append(N(pid))
                      .Append(",\"ppid\":").Append(known ? N(p.Ppid) : "0")
                      .Append(",\"name\":").Append(Q(known ? p.Name : null))
                      .Append(",\"created\":").Append(Q(CreatedOf(h)))
                      .Append(",\"path\":").Append(Q(ImageOf(h)))
                      .Append('}');
                }
                finally { Api.CloseHandle(h); }
            }
            sb.Append(']');
            return Out(sb.ToString());
        }

        static List<Proc> TreeOf(int root, List<Proc> all)
        {
            var res = new List<Proc>();
            Proc rootp = null;
            foreach (Proc p in all) if (p.Pid == root) { rootp = p; break; }
            if (rootp == null) return res;
            var seen = new HashSet<int>();
            var q = new Queue<Proc>();
            q.Enqueue(rootp);
            seen.Add(root);
            while (q.Count > 0)
            {
                Proc p = q.Dequeue();
                res.Add(p);
                foreach (Proc c in all)
                {
                    if (c.Ppid == p.Pid && c.Pid != p.Pid && !seen.Contains(c.Pid))
                    {
                        seen.Add(c.Pid);
                        q.Enqueue(c);
                    }
                }
            }
            return res;
        }

        // tree <pid> : root plus all descendants, each with its command line.
        static int CmdTree(string[] a)
        {
            int rootPid;
            if (a.Length != 2 || !ParsePid(a[1], out rootPid)) return Err("tree needs one pid", 2);
            List<Proc> all = Snapshot();
            List<Proc> tree = TreeOf(rootPid, all);
            var sb = new StringBuilder("[");
            for (int i = 0; i < tree.Count; i++)
            {
                if (i > 0) sb.Append(',');
                sb.Append("{\"pid\":").Append(N(tree[i].Pid))
                  .Append(",\"ppid\":").Append(N(tree[i].Ppid))
                  .Append(",\"name\":").Append(Q(tree[i].Name))
                  .Append(",\"cmd\":").Append(Q(CommandLineOf(tree[i].Pid)))
                  .Append('}');
            }
            sb.Append(']');
            return Out(sb.ToString());
        }

        // Only pid + creation time + full path is compared, not the command
        // line. The creation times are from the same API, so the truncation is
        // symmetric.
        static string IdentityMismatch(IntPtr h, string wantCreated, string wantPath)
        {
            if (!string.IsNullOrEmpty(wantCreated))
            {
                string created = CreatedOf(h);
                long a, b;
                if (!long.TryParse(wantCreated, NumberStyles.None, CultureInfo.InvariantCulture, out a))
                    return "the registered creation time is not a number";
                if (created == null || !long.TryParse(created, NumberStyles.None, CultureInfo.InvariantCulture, out b))
                    return "the creation time of the process could not be read";
                if (Math.Abs(b - a) > 20) // 2 µs of tolerance
                    return "it was created at a different time (the number was recycled)";
            }
            if (!string.IsNullOrEmpty(wantPath))
            {
                string img = ImageOf(h);
                if (img == null) return "the image path of the process could not be read";
                if (NormPath(img) != NormPath(wantPath))
                    return "it runs another program (" + Path.GetFileName(img) + ")";
            }
            return null;
        }

        static string Option(string[] a, string name)
        {
            for (int i = 0; i < a.Length - 1; i++) if (a[i] == name) return a[i + 1];
            return null;
        }

        static bool Flag(string[] a, string name)
        {
            foreach (string x in a) if (x == name) return true;
            return false;
        }

        static string PidsJson(List<int> pids)
        {
            var sb = new StringBuilder("[");
            for (int i = 0; i < pids.Count; i++)
            {
                if (i > 0) sb.Append(',');
                sb.Append(N(pids[i]));
            }
            return sb.Append(']').ToString();
        }

        // find <text>: every process whose command line contains the text,
        // ignoring case. The text is at least 4 characters, so this is never
        // "find everything".
        static int CmdFind(string[] a)
        {
            if (a.Length != 2 || a[1].Length < 4) return Err("find needs one text of at least 4 characters", 2);
            string text = a[1];
            int self = Process.GetCurrentProcess().Id;
            var sb = new StringBuilder("[");
            bool first = true;
            foreach (Proc p in Snapshot())
            {
                if (p.Pid == self || p.Pid <= 4) continue;
                string cmd = CommandLineOf(p.Pid);
                if (cmd == null) continue;
                if (cmd.IndexOf(text, StringComparison.OrdinalIgnoreCase) < 0) continue;
                if (!first) sb.Append(',');
                first = false;
                sb.Append("{\"pid\":").Append(N(p.Pid)).Append(",\"ppid\":").Append(N(p.Ppid))
                  .Append(",\"name\":").Append(Q(p.Name)).Append('}');
            }
            sb.Append(']');
            return Out(sb.ToString());
        }

        // kill <pid> [--tree] [--created N] [--path P].
        // With --created and --path the kill is CONDITIONAL: verify and end the
        // opened handle in one step — no window in which the pid could be
        // recycled between check and kill. Without them it is unconditional.
        // Exit 4: no process under that pid. Exit 3: identity mismatch, nothing killed.
        static int CmdKill(string[] a)
        {
            int pid;
            if (a.Length < 2 || !ParsePid(a[1], out pid)) return Err("kill needs a pid", 2);
            bool tree = Flag(a, "--tree");
            string wantCreated = Option(a, "--created");
            string wantPath = Option(a, "--path");

            List<Proc> all = Snapshot();
            IntPtr h = Api.OpenProcess(Api.PROCESS_TERMINATE | Api.PROCESS_QUERY_LIMITED_INFORMATION | Api.SYNCHRONIZE, false, pid);
            if (h == IntPtr.Zero)
            {
                bool listed = false;
                foreach (Proc p in all) if (p.Pid == pid) listed = true;
                Out("{\"killed\":[],\"failed\":" + (listed ? "[" + N(pid) + "]" : "[]") + ",\"mismatch\":null}");
                return listed ? 1 : 4;
            }

            var killed = new List<int>();
            var failed = new List<int>();
            try
            {
                if (Api.WaitForSingleObject(h, 0) != 0x00000102) // WAIT_TIMEOUT: still running
                {
                    Out("{\"killed\":[],\"failed\":[],\"mismatch\":null}");
                    return 4;
                }
                string mismatch = IdentityMismatch(h, wantCreated, wantPath);
                if (mismatch != null)
                {
                    Out("{\"killed\":[],\"failed\":[],\"mismatch\":" + Q(mismatch) + "}");
                    return 3;
                }
                string rootCreated = CreatedOf(h);
                long rootCreatedNs = 0;
                if (rootCreated != null) long.TryParse(rootCreated, NumberStyles.None, CultureInfo.InvariantCulture, out rootCreatedNs);

                // Descendants first: ending the root first would let a
                // descendant re-parent and survive. Every descendant is
                // checked by its own start time — one that started before the
                // root cannot be its child and is left alone.
                if (tree)
                {
                    List<Proc> t = TreeOf(pid, all);
                    for (int i = t.Count - 1; i >= 1; i--)
                    {
                        IntPtr c = Api.OpenProcess(Api.PROCESS_TERMINATE | Api.PROCESS_QUERY_LIMITED_INFORMATION, false, t[i].Pid);
                        if (c == IntPtr.Zero) { failed.Add(t[i].Pid); continue; }
                        try
                        {
                            string childCreated = CreatedOf(c);
                            long childCreatedNs = 0;
                            if (childCreated != null) long.TryParse(childCreated, NumberStyles.None, CultureInfo.InvariantCulture, out childCreatedNs);
                            if (rootCreatedNs > 0 && childCreatedNs > 0 && childCreatedNs < rootCreatedNs)
                                continue; // started before the root: not its child, leave it
                            if (Api.TerminateProcess(c, 1)) killed.Add(t[i].Pid);
                            else failed.Add(t[i].Pid);
                        }
                        finally { Api.CloseHandle(c); }
                    }
                }
                bool rootKilled = Api.TerminateProcess(h, 1);
                if (rootKilled) killed.Add(pid); else failed.Add(pid);
                Out("{\"killed\":" + PidsJson(killed) + ",\"failed\":" + PidsJson(failed) + ",\"mismatch\":null}");
                return rootKilled ? 0 : 1;
            }
            finally { Api.CloseHandle(h); }
        }

        // One process as the snapshot lists it.
        sealed class Proc
        {
            public int Pid;
            public int Ppid;
            public string Name;
        }

        sealed class CloseCtx
        {
            public HashSet<int> pids;
            public int posted;
        }

        // Only POSTs WM_CLOSE to the visible, unowned windows of the given pids.
        // No window is closed in any other way.
        static int CmdCloseWindows(string[] a)
        {
            if (a.Length < 2) return Err("close-windows needs at least one pid", 2);
            var ctx = new CloseCtx { pids = new HashSet<int>(), posted = 0 };
            for (int i = 1; i < a.Length; i++)
            {
                int pid;
                if (ParsePid(a[i], out pid)) ctx.pids.Add(pid);
            }
            Api.EnumWindows(delegate (IntPtr hwnd, IntPtr lp) {
                uint pid;
                Api.GetWindowThreadProcessId(hwnd, out pid);
                if (!ctx.pids.Contains((int)pid)) return true;
                if (!Api.IsWindowVisible(hwnd)) return true;
                if (Api.GetWindow(hwnd, 4 /*GW_OWNER*/) != IntPtr.Zero) return true; // the main windows are the unowned ones
                if (Api.PostMessageW(hwnd, 0x0010 /*WM_CLOSE*/, IntPtr.Zero, IntPtr.Zero)) ctx.posted++;
                return true;
            }, IntPtr.Zero);
            return Out("{\"posted\":" + N(ctx.posted) + "}");
        }

        // affinity get <pid> | affinity set <pid> <mask>.
        // Mask as 0x-hex or decimal.
        static string Hex(UIntPtr v) { return "0x" + v.ToUInt64().ToString("x", CultureInfo.InvariantCulture); }

        static int CmdAffinity(string[] a)
        {
            int pid;
            if (a.Length < 3 || !ParsePid(a[2], out pid)) return Err("affinity get <pid> | affinity set <pid> <mask>", 2);
            if (a[1] == "get")
            {
                IntPtr h = Api.OpenProcess(Api.PROCESS_QUERY_LIMITED_INFORMATION, false, pid);
                if (h == IntPtr.Zero) return Err("cannot open process " + pid, 4);
                try
                {
                    UIntPtr pm, sm;
                    if (!Api.GetProcessAffinityMask(h, out pm, out sm))
                        return Err("GetProcessAffinityMask failed: " + Marshal.GetLastWin32Error(), 1);
                    return Out("{\"mask\":" + Q(Hex(pm)) + ",\"system\":" + Q(Hex(sm)) + "}");
                }
                finally { Api.CloseHandle(h); }
            }
            else if (a[1] == "set" && a.Length == 4)
            {
                string m = a[3].Trim();
                ulong v;
                try
                {
                    v = m.StartsWith("0x") || m.StartsWith("0X")
                        ? Convert.ToUInt64(m.Substring(2), 16)
                        : Convert.ToUInt64(m, 10);
                }
                catch (Exception) { return Err("the mask is not a number", 2); }
                if (v == 0) return Err("the mask is empty", 2);
                IntPtr h = Api.OpenProcess(Api.PROCESS_SET_INFORMATION | Api.PROCESS_QUERY_LIMITED_INFORMATION, false, pid);
                if (h == IntPtr.Zero) return Err("cannot open process " + pid, 4);
                try
                {
                    bool ok = Api.SetProcessAffinityMask(h, new UIntPtr(v));
                    Out("{\"applied\":" + (ok ? "true" : "false") + "}");
                    return ok ? 0 : 1;
                }
                finally { Api.CloseHandle(h); }
            }
            return Err("affinity get <pid> | affinity set <pid> <mask>", 2);
        }

        // The port is in network byte order in the low 16 bits; swap to host order.
        static int Port(uint raw) { return ((int)(raw & 0xFF) << 8) | (int)((raw >> 8) & 0xFF); }

        static byte[] TcpTable(int af)
        {
            int size = 0;
            Api.GetExtendedTcpTable(IntPtr.Zero, ref size, true, af, 3 /*TCP_TABLE_OWNER_PID_LISTENER*/, 0);
            for (int attempt = 0; attempt < 5; attempt++)
            {
                if (size <= 0) return null;
                size += 4096;
                IntPtr buf = Marshal.AllocHGlobal(size);
                try
                {
                    uint ret = Api.GetExtendedTcpTable(buf, ref size, true, af, 3, 0);
                    if (ret == 0)
                    {
                        byte[] b = new byte[size];
                        Marshal.Copy(buf, b, 0, size);
                        return b;
                    }
                    if (ret != 122 /*ERROR_INSUFFICIENT_BUFFER*/) return null;
                }
                finally { Marshal.FreeHGlobal(buf); }
            }
            return null;
        }

        static int CmdListeners()
        {
            var sb = new StringBuilder("[");
            bool first = true;

            byte[] v4 = TcpTable(2);
            if (v4 != null && v4.Length >= 4)
            {
                int n = BitConverter.ToInt32(v4, 0);
                for (int i = 0; i < n; i++)
                {
                    int o = 4 + i * 24;
                    if (o + 24 > v4.Length) break;
                    uint addr = BitConverter.ToUInt32(v4, o + 4); // network byte order: byte 0 is the first octet
                    string host = (addr & 0xFF) + "." + ((addr >> 8) & 0xFF) + "." + ((addr >> 16) & 0xFF) + "." + ((addr >> 24) & 0xFF);
                    uint lport = BitConverter.ToUInt32(v4, o + 8);
                    uint owner = BitConverter.ToUInt32(v4, o + 20);
                    if (!first) sb.Append(',');
                    first = false;
                    sb.Append("{\"host\":").Append(Q(host))
                      .Append(",\"port\":").Append(N(Port(lport)))
                      .Append(",\"pid\":").Append(N(owner)).Append('}');
                }
            }
            byte[] v6 = TcpTable(23);
            if (v6 != null && v6.Length >= 4)
            {
                int n = BitConverter.ToInt32(v6, 0);
                for (int i = 0; i < n; i++)
                {
                    int o = 4 + i * 56;
                    if (o + 56 > v6.Length) break;
                    byte[] bytes = new byte[16];
                    Buffer.BlockCopy(v6, o, bytes, 0, 16);
                    string host = "[" + new IPAddress(bytes) + "]";
                    uint lport = BitConverter.ToUInt32(v6, o + 20);
                    uint owner = BitConverter.ToUInt32(v6, o + 52);
                    if (!first) sb.Append(',');
                    first = false;
                    sb.Append("{\"host\":").Append(Q(host))
                      .Append(",\"port\":").Append(N(Port(lport)))
                      .Append(",\"pid\":").Append(N(owner)).Append('}');
                }
            }
            sb.Append(']');
            return Out(sb.ToString());
        }

        static void FontsOf(Microsoft.Win32.RegistryKey hive, string scope, StringBuilder sb, ref bool first)
        {
            try
            {
                using (Microsoft.Win32.RegistryKey k = hive.OpenSubKey(@"Software\Microsoft\Windows NT\CurrentVersion\Fonts"))
                {
                    if (k == null) return;
                    foreach (string name in k.GetValueNames())
                    {
                        object o = k.GetValue(name);
                        string file = o as string;
                        if (file == null) continue;
                        if (!first) sb.Append(',');
                        first = false;
                        sb.Append("{\"name\":").Append(Q(name))
                          .Append(",\"file\":").Append(Q(file))
                          .Append(",\"scope\":").Append(Q(scope))
                          .Append('}');
                    }
                }
            }
            catch (Exception) { }
        }

        static int CmdFonts()
        {
            var sb = new StringBuilder("[");
            bool first = true;
            FontsOf(Microsoft.Win32.Registry.LocalMachine, "system", sb, ref first);
            FontsOf(Microsoft.Win32.Registry.CurrentUser, "user", sb, ref first);
            sb.Append(']');
            return Out(sb.ToString());
        }

        // display — the primary monitor and the scaling.
        //
        // Sizes are PHYSICAL pixels; the work area is the usable part without
        // the taskbar.
        static int CmdDisplay()
        {
            // Declared BEFORE any metric is read: without the declaration the
            // system scales every size below.
            Api.SetProcessDPIAware();
            IntPtr mon = Api.MonitorFromPoint(new Api.POINT(), Api.MONITOR_DEFAULTTOPRIMARY);
            var info = new Api.MONITORINFO();
            info.cbSize = (uint)Marshal.SizeOf(typeof(Api.MONITORINFO));
            if (mon == IntPtr.Zero || !Api.GetMonitorInfoW(mon, ref info))
                return Err("the primary monitor cannot be read", 1);

            uint dpi = 96;
            try { dpi = Api.GetDpiForSystem(); } catch (Exception) { }
            if (dpi < 48) dpi = 96;

            int monW = info.rcMonitor.Right - info.rcMonitor.Left;
            int monH = info.rcMonitor.Bottom - info.rcMonitor.Top;
            int workW = info.rcWork.Right - info.rcWork.Left;
            int workH = info.rcWork.Bottom - info.rcWork.Top;
            int count = Api.GetSystemMetrics(Api.SM_CMONITORS);

            return Out("{\"physW\":" + N(monW) + ",\"physH\":" + N(monH) +
                ",\"workW\":" + N(workW) + ",\"workH\":" + N(workH) +
                ",\"dpi\":" + N(dpi) + ",\"monitors\":" + N(count) + "}");
        }

        // ---- GPUs — drivers and models, not tests --------------------------

        static string Str(object v) { return v == null ? "" : Convert.ToString(v, CultureInfo.InvariantCulture); }

        // One object per display adapter: description, driver version and
        // provider. Only the display adapter class key and its subkeys of four
        // digits are enumerated.
        static int CmdGpus()
        {
            var sb = new StringBuilder("[");
            bool first = true;
            try
            {
                using (Microsoft.Win32.RegistryKey cls = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(
                    @"SYSTEM\CurrentControlSet\Control\Class\{4d36e968-e325-11ce-bfc1-08002be10318}"))
                {
                    if (cls != null)
                    {
                        foreach (string sub in cls.GetSubKeyNames())
                        {
                            if (sub.Length != 4) continue;
                            bool digits = true;
                            foreach (char ch in sub) if (ch < '0' || ch > '9') digits = false;
                            if (!digits) continue;
                            try
                            {
                                using (Microsoft.Win32.RegistryKey k = cls.OpenSubKey(sub))
                                {
                                    if (k == null) continue;
                                    string desc = Str(k.GetValue("DriverDesc"));
                                    if (desc.Length == 0) continue;
                                    if (!first) sb.Append(',');
                                    first = false;
                                    sb.Append("{\"name\":").Append(Q(desc))
                                      .Append(",\"driver\":").Append(Q(Str(k.GetValue("DriverVersion"))))
                                      .Append(",\"vendor\":").Append(Q(Str(k.GetValue("ProviderName"))))
                                      .Append('}');
                                }
                            }
                            catch (Exception) { }
                        }
                    }
                }
            }
            catch (Exception) { }
            sb.Append(']');
            return Out(sb.ToString());
        }

        static int Main(string[] argv)
        {
            if (argv.Length == 0)
                return Err("usage: sybetix identity|tree|kill|close-windows|affinity|listeners|fonts|display|gpus ... (see sybetix.cs)", 2);
            try
            {
                switch (argv[0])
                {
                    case "--version": Console.Out.WriteLine("1"); return 0;
                    case "identity": return CmdIdentity(argv);
                    case "tree": return CmdTree(argv);
                    case "find": return CmdFind(argv);
                    case "kill": return CmdKill(argv);
                    case "close-windows": return CmdCloseWindows(argv);
                    case "affinity": return CmdAffinity(argv);
                    case "listeners": return CmdListeners();
                    case "fonts": return CmdFonts();
                    case "display": return CmdDisplay();
                    case "gpus": return CmdGpus();
                    default: return Err("unknown command " + argv[0], 2);
                }
            }
            catch (Exception ex)
            {
                return Err(ex.GetType().Name + ": " + ex.Message, 1);
            }
        }
    }
}
