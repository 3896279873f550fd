/*
 * Collects diagnostics for game processes started from one client directory and posts them as JSON
 * reports to the configured receiver. Diagnostic loads and checks diagnostic.json in its
 * constructor. Run then samples about once a second: in-scope processes, TCP connections to
 * resolved server addresses, newly appended log text and Application event-log crashes. Each
 * change, and every tenth tick, becomes a payload through Enqueue. A background UploadLoop drains
 * the shared bounded queue, retries, and writes unsent reports to disk. Program picks self-test,
 * monitor-only, probe or windowed mode under a per-directory mutex, and Redact cleans all free
 * text before it leaves the process.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.NetworkInformation;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;
using System.Web.Script.Serialization;

public class Config {
    public string endpoint;
    public string token;
    public DateTime expiresUtc;
}

/// <summary>
/// One log excerpt in a report; text is already redacted, and Enqueue may shorten it in place when
/// the payload is too large.
/// </summary>
public class GameLog {
    public string name;
    public string text;
}

public class Diagnostic : IDisposable {
    readonly string root;
    readonly Config config;
    /// <summary>
    /// Random 32-hex-character id stamped on every payload and used as the prefix of saved report
    /// files, so one run's reports can be grouped.
    /// </summary>
    readonly string session = Guid.NewGuid().ToString("N");
    /// <summary>
    /// Byte position per log up to which text has been reported; the constructor seeds it with the
    /// current length so only lines written afterwards are sent.
    /// </summary>
    readonly Dictionary<string, long> offsets = new Dictionary<string, long>();
    /// <summary>
    /// In-scope processes by PID, kept open so exit code and time can still be read after exit;
    /// entries are removed and disposed on exit or on failure.
    /// </summary>
    readonly Dictionary<int, Process> watched = new Dictionary<int, Process>();
    /// <summary>
    /// PIDs already reported as skipped or failed, so each appears once per session even though it
    /// is rechecked every tick.
    /// </summary>
    readonly HashSet<int> scopeWarnings = new HashSet<int>();
    /// <summary>
    /// Holds at most 64 payloads and doubles as the lock and monitor object shared by Enqueue,
    /// UploadLoop, Run and Dispose.
    /// </summary>
    readonly Queue<string> queue = new Queue<string>();
    /// <summary>
    /// Payloads already written to disk, compared by full text, so a report that keeps failing is
    /// saved only once.
    /// </summary>
    readonly HashSet<string> saved = new HashSet<string>();
    readonly JavaScriptSerializer json = new JavaScriptSerializer();
    readonly HashSet<IPAddress> gameAddresses = new HashSet<IPAddress>();
    readonly DateTime started = DateTime.UtcNow;
    DateTime nextDnsRefreshUtc = DateTime.MinValue;
    /// <summary>
    /// Cleared by Dispose on the UI thread or by Run at its end, and read by both loops; volatile
    /// so each thread sees the change.
    /// </summary>
    volatile bool running = true;
    int sequence;
    int ticks;
    string lastConnections;
    /// <summary>
    /// Written by the sampling and upload threads and read by the window's timer; volatile so the
    /// label shows the latest text.
    /// </summary>
    public volatile string Status = "准备采集";
    public string Session { get { return session; } }

    /// <summary>
    /// Throws when the endpoint is not the one accepted value, the token is missing or not exactly
    /// 64 characters, or the expiry has passed; callers show or return that message.
    /// </summary>
    public Diagnostic(string path) {
        root = Path.GetFullPath(path).TrimEnd(Path.DirectorySeparatorChar);
        config = json.Deserialize<Config>(File.ReadAllText(Path.Combine(root, "diagnostic.json")));
        if (config.endpoint != "http://api.diag-receiver.example:8081/clientdiag20260924/ingest.ashx" || config.token == null || config.token.Length != 64) throw new Exception("诊断配置不正确");
        if (DateTime.UtcNow >= config.expiresUtc.ToUniversalTime()) throw new Exception("此临时诊断包已到期");
        foreach (string name in new[] { "lkpy.log", "yqs.log", "whsocket_debug.log" }) {
            string p = Path.Combine(root, name);
            // A missing log gets offset 0, so a log created later is read from its start, limited
            // to its last 12000 bytes.
            offsets[name] = File.Exists(p) ? new FileInfo(p).Length : 0;
        }
    }

    /// <summary>
    /// Works on lines split at '\n'. It drops any line with a credential keyword and replaces the
    /// client root and user profile paths with placeholders. It collapses runs of 17 or more hex
    /// byte pairs and tokens of 48 or more characters, then keeps the last 7800 characters.
    /// Example: "safe cmd=42\npassword=secret" yields only "safe cmd=42" and a newline. Empty or
    /// whitespace input returns "", which the self-test checks.
    /// </summary>
    public static string Redact(string value, string root) {
        if (string.IsNullOrWhiteSpace(value)) return "";
        StringBuilder result = new StringBuilder();
        foreach (string line in value.Split('\n')) {
            // The whole line is dropped rather than masked, so a value in any format after the
            // keyword cannot pass; the match is unanchored and case-insensitive, so "tokenizer"
            // also drops its line.
            if (Regex.IsMatch(line, "password|passwd|\\bpwd\\b|authorization|cookie|token|密码|连接字符串", RegexOptions.IgnoreCase)) continue;
            string safe = line.Replace(root, "<client>");
            string profile = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
            if (!string.IsNullOrEmpty(profile)) safe = safe.Replace(profile, "<profile>");
            // Needs at least 16 separator-ended pairs plus one more, so a run like "0a:1b:..." of
            // 17 or more bytes is replaced while shorter ones stay.
            safe = Regex.Replace(safe, "(?i)(?:[0-9a-f]{2}[ :,-]){16,}[0-9a-f]{2}", "<hex omitted>");
            safe = Regex.Replace(safe, "\\b[A-Za-z0-9+/=_-]{48,}\\b", "<long value omitted>");
            result.AppendLine(safe);
        }
        string text = result.ToString();
        // Keeping the tail retains the most recently written lines.
        return text.Length <= 7800 ? text : text.Substring(text.Length - 7800);
    }

    /// <summary>
    /// Reads only bytes appended since the stored offset, at most the last 12000, decodes them as
    /// code page 936 and redacts them. The socket debug log is further filtered to connection and
    /// command lines. A failure on one log adds a LOG_READ_FAILED entry and the other logs are
    /// still read.
    /// </summary>
    GameLog[] ReadLogs() {
        var logs = new List<GameLog>();
        foreach (string name in new[] { "lkpy.log", "yqs.log", "whsocket_debug.log" }) {
            try {
                string path = Path.Combine(root, name);
                // Reparse points are skipped, so a symbolic link or junction in the client
                // directory is not followed.
                if (!File.Exists(path) || (File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0) continue;
                // Sharing ReadWrite and Delete lets the game keep writing, or replace, the log
                // while it is read.
                using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete)) {
                    long start = offsets[name];
                    // A file shorter than the offset was truncated or replaced, so reading
                    // restarts at its beginning.
                    if (stream.Length < start) start = 0;
                    if (stream.Length == start) continue;
                    // Example: offset 1000 and length 50000 give start 38000, so 12000 bytes are
                    // read; the skipped middle is never reported.
                    start = Math.Max(start, stream.Length - 12000);
                    stream.Position = start;
                    byte[] buffer = new byte[(int)(stream.Length - start)];
                    int count = stream.Read(buffer, 0, buffer.Length);
                    // The offset moves to where this read stopped, so the next tick continues from
                    // there.
                    offsets[name] = stream.Position;
                    string redacted = Redact(Encoding.GetEncoding(936).GetString(buffer, 0, count), root);
                    if (name == "whsocket_debug.log") {
                        var filtered = new StringBuilder();
                        foreach (string line in redacted.Split('\n')) {
                            if (Regex.IsMatch(line, "close|shutdown|error|exception|disconnect|onevent|cmd|main=|sub=|state|size|连接|断开", RegexOptions.IgnoreCase)) filtered.AppendLine(line);
                        }
                        redacted = filtered.ToString();
                    }
                    // A log with nothing left after filtering adds no entry.
                    if (redacted.Length > 0) logs.Add(new GameLog { name = name, text = redacted.Length > 7800 ? redacted.Substring(redacted.Length - 7800) : redacted });
                }
            } catch (Exception ex) {
                Status = "日志读取暂不可用：" + ex.GetType().Name;
                logs.Add(new GameLog { name = name, text = "LOG_READ_FAILED type=" + ex.GetType().Name });
            }
        }
        return logs.ToArray();
    }

    /// <summary>
    /// Identifies the installed build by each executable's SHA-256, as uppercase hex without
    /// dashes, or by a missing or unavailable marker; it is sent only in the session_start payload.
    /// </summary>
    string Inventory() {
        var result = new StringBuilder("MONITOR_VERSION=20261007\nSCOPE same client directory; TCP scope is server endpoint, not PID attribution\n");
        foreach (string name in new[] { "1378GameCenter.exe", "lkpy.exe", "yqs.exe" }) {
            try {
                string path = Path.Combine(root, name);
                if (!File.Exists(path)) { result.AppendLine("BUILD_MISSING name=" + name); continue; }
                using (FileStream stream = File.OpenRead(path))
                using (SHA256 sha = SHA256.Create())
                    result.AppendLine("BUILD name=" + name + " sha256=" + BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", ""));
            } catch (Exception ex) { result.AppendLine("BUILD_UNAVAILABLE name=" + name + " type=" + ex.GetType().Name); }
        }
        return result.ToString();
    }

    /// <summary>
    /// The deadline moves before the lookup, so a failing lookup is retried once a minute and not
    /// every tick; an empty or failed lookup keeps the previous address set.
    /// </summary>
    void RefreshGameAddresses() {
        if (DateTime.UtcNow < nextDnsRefreshUtc) return;
        nextDnsRefreshUtc = DateTime.UtcNow.AddMinutes(1);
        try {
            IPAddress[] addresses = Dns.GetHostAddresses("api.diag-receiver.example");
            if (addresses.Length > 0) {
                gameAddresses.Clear();
                foreach (IPAddress address in addresses) gameAddresses.Add(address);
            }
        } catch {}
    }

    /// <summary>
    /// Both the address and the port must match for a connection to count.
    /// </summary>
    bool GameEndpoint(IPEndPoint endpoint) {
        if (!gameAddresses.Contains(endpoint.Address)) return false;
        int[] known = { 8300, 30000, 30023, 33300, 40001, 40011, 40021, 31923, 31924, 31925, 31926 };
        return Array.IndexOf(known, endpoint.Port) >= 0;
    }

    /// <summary>
    /// Sorting gives the same text for the same set in any enumeration order, so comparing with
    /// lastConnections detects real changes. The first call always reports a change because
    /// lastConnections starts null.
    /// </summary>
    string Connections(out bool changed) {
        var rows = new List<string>();
        try {
            RefreshGameAddresses();
            foreach (TcpConnectionInformation item in IPGlobalProperties.GetIPGlobalProperties().GetActiveTcpConnections()) {
                if (GameEndpoint(item.RemoteEndPoint))
                    rows.Add("TCP serverPort=" + item.RemoteEndPoint.Port + " localPort=" + item.LocalEndPoint.Port + " state=" + item.State);
            }

            rows.Sort(StringComparer.Ordinal);
            // A placeholder row makes "no connections" a state of its own, so losing or regaining
            // them is detected.
            if (rows.Count == 0) rows.Add("TCP no game-server connections");
        } catch (Exception ex) { rows.Add("TCP_UNAVAILABLE type=" + ex.GetType().Name); }
        string current = string.Join("\n", rows.ToArray());
        changed = current != lastConnections;
        lastConnections = current;
        return current;
    }

    /// <summary>
    /// The first pass finds processes by name and accepts those whose executable directory equals
    /// root, ignoring case, with a START line. The second pass reports EXIT or RUN for watched
    /// ones, or drops unreadable ones. Only START, EXIT, unavailable and first skip or failure
    /// lines set changed; RUN lines alone do not.
    /// </summary>
    string Processes(out bool changed) {
        changed = false;
        var text = new StringBuilder();
        foreach (string name in new[] { "yqs", "lkpy", "1378GameCenter" }) {
            foreach (Process process in Process.GetProcessesByName(name)) {
                // The fresh Process object for an already watched PID is disposed; the stored
                // instance keeps serving that PID.
                if (watched.ContainsKey(process.Id)) { process.Dispose(); continue; }
                try {
                    // MainModule can throw, for example when access is denied; that lands in the
                    // catch as PROCESS_INSPECTION_FAILED.
                    if (!string.Equals(Path.GetDirectoryName(process.MainModule.FileName), root, StringComparison.OrdinalIgnoreCase)) {
                        if (scopeWarnings.Add(process.Id)) { text.AppendLine("SCOPE_SKIPPED name=" + name + " pid=" + process.Id + " reason=other_directory"); changed = true; }
                        process.Dispose();
                        continue;
                    }
                    // Reading Handle opens a handle while the process still runs, so HasExited,
                    // ExitCode and ExitTime can be read from it later.
                    IntPtr ownHandle = process.Handle;
                    watched[process.Id] = process;
                    changed = true;
                    text.AppendLine("START name=" + name + " pid=" + process.Id + " utc=" + process.StartTime.ToUniversalTime().ToString("o"));
                } catch (Exception ex) { if (scopeWarnings.Add(process.Id)) { text.AppendLine("PROCESS_INSPECTION_FAILED name=" + name + " pid=" + process.Id + " type=" + ex.GetType().Name); changed = true; } process.Dispose(); }
            }
        }
        // Iterates over a copy of the keys because entries are removed inside the loop.
        foreach (int pid in new List<int>(watched.Keys)) {
            Process process = watched[pid];
            try {
                if (process.HasExited) {
                    text.AppendLine("EXIT pid=" + pid + " code=" + process.ExitCode + " utc=" + process.ExitTime.ToUniversalTime().ToString("o"));
                    watched.Remove(pid);
                    process.Dispose();
                    changed = true;
                } else {
                    // Refresh drops cached values so memory and Responding are current on each
                    // tick.
                    process.Refresh();
                    text.AppendLine("RUN name=" + process.ProcessName + " pid=" + pid + " memoryMiB="
                        + (process.PrivateMemorySize64 / 1048576L) + " responding=" + process.Responding);
                }
            } catch {
                watched.Remove(pid);
                process.Dispose();
                changed = true;
                text.AppendLine("PROCESS_UNAVAILABLE pid=" + pid);
            }
        }
        return text.ToString();
    }

    /// <summary>
    /// Walks at most the newest 200 Application entries from newest to oldest and keeps those from
    /// three error sources whose message names one of the three executables. It stops past 4000
    /// characters, then redacts and keeps the first 5500. Any failure returns a fixed text instead.
    /// </summary>
    string Crashes() {
        var text = new StringBuilder();
        try {
            using (EventLog log = new EventLog("Application")) {
                int count = log.Entries.Count;
                for (int i = count - 1; i >= Math.Max(0, count - 200); i--) {
                    EventLogEntry entry = log.Entries[i];
                    // As the walk goes newest first, the first entry older than five seconds
                    // before start ends the scan.
                    if (entry.TimeGenerated.ToUniversalTime() < started.AddSeconds(-5)) break;
                    if (entry.Source != "Application Error" && entry.Source != ".NET Runtime" && entry.Source != "Windows Error Reporting") continue;
                    string message = entry.Message;
                    if (!Regex.IsMatch(message, "\\b(yqs|lkpy|1378GameCenter)\\.exe\\b", RegexOptions.IgnoreCase)) continue;
                    text.AppendLine(entry.TimeGenerated.ToUniversalTime().ToString("o") + " event=" + entry.InstanceId + " " + message);
                    if (text.Length > 4000) break;
                }
            }
        } catch {
            return "Windows crash records unavailable";
        }
        string redacted = Redact(text.ToString(), root);
        return redacted.Length <= 5500 ? redacted : redacted.Substring(0, 5500);
    }

    /// <summary>
    /// sequence rises once per call, and the smaller rebuild reuses that number. The payload goes
    /// into the shared queue, and Pulse wakes UploadLoop.
    /// </summary>
    void Enqueue(string eventName, string processes, GameLog[] logs, string crashes) {
        string payload = json.Serialize(new {
            session,
            sequence = sequence++,
            eventName,
            utc = DateTime.UtcNow.ToString("o"),
            version = "diag_20260924",
            processes,
            logs,
            crashes
        });
        // Over 60000 UTF-8 bytes, logs are cut to their last 3000 characters and crashes, newest
        // first, to their first 1500, and the payload is built again under the same sequence.
        if (Encoding.UTF8.GetByteCount(payload) > 60000) {
            foreach (GameLog log in logs) {
                if (log.text.Length > 3000)
                    log.text = log.text.Substring(log.text.Length - 3000);
            }
            if (crashes.Length > 1500)
                crashes = crashes.Substring(0, 1500);
            payload = json.Serialize(new {
                session,
                sequence = sequence - 1,
                eventName,
                utc = DateTime.UtcNow.ToString("o"),
                version = "diag_20260924",
                processes,
                logs,
                crashes
            });
        }
        // When 64 payloads wait, the oldest is dropped, so a burst keeps the newest 64.
        lock (queue) { if (queue.Count >= 64) queue.Dequeue(); queue.Enqueue(payload); Monitor.Pulse(queue); }
    }

    /// <summary>
    /// Runs until running is cleared and the queue is empty. Each payload gets up to two attempts
    /// with 5-second timeouts and a 1.5-second pause after a failure. Success needs status 200 and
    /// a body containing "ok":true. The 1.1-second pause after each payload keeps sending under one
    /// per second.
    /// </summary>
    void UploadLoop() {
        while (running || queue.Count > 0) {
            string payload = null;
            lock (queue) {
                if (queue.Count > 0) payload = queue.Dequeue();
                else Monitor.Wait(queue, 1000);
            }
            if (payload == null) continue;
            bool sent = false;
            for (int attempt = 0; attempt < 2 && !sent; attempt++) {
                try {
                    byte[] data = Encoding.UTF8.GetBytes(payload);
                    HttpWebRequest request = (HttpWebRequest)WebRequest.Create(config.endpoint);
                    request.Method = "POST";
                    request.ContentType = "application/json";
                    request.ContentLength = data.Length;
                    request.Timeout = 5000;
                    request.ReadWriteTimeout = 5000;
                    // No proxy and no redirects, so the request and its token header go only to
                    // the configured endpoint.
                    request.Proxy = null;
                    request.AllowAutoRedirect = false;
                    request.Headers["X-Buyu-Diagnostic"] = config.token;
                    using (Stream stream = request.GetRequestStream()) stream.Write(data, 0, data.Length);
                    using (HttpWebResponse response = (HttpWebResponse)request.GetResponse()) {
                        string body = new StreamReader(response.GetResponseStream()).ReadToEnd();
                        if (response.StatusCode != HttpStatusCode.OK || !body.Contains("\"ok\":true")) throw new Exception("Receiver rejected report");
                    }
                    Status = "已上报 " + DateTime.Now.ToString("HH:mm:ss");
                    sent = true;
                } catch {
                    Status = "暂未上报，继续本地采集";
                    Thread.Sleep(1500);
                }
            }
            // An unsent report is saved to disk once, while the folder has fewer than 64 .json files.
            // It is queued again only while running and there is room.
            if (!sent) {
                try {
                    string folder = Path.Combine(root, "diagnostic_reports");
                    Directory.CreateDirectory(folder);
                    if (!saved.Contains(payload) && Directory.GetFiles(folder, "*.json").Length < 64) {
                        File.WriteAllText(Path.Combine(folder, session + "_" + Guid.NewGuid().ToString("N") + ".json"), payload, Encoding.UTF8);
                        saved.Add(payload);
                    }
                } catch {}
                lock (queue) { if (running && queue.Count < 64) queue.Enqueue(payload); }
            }
            Thread.Sleep(1100);
        }
    }

    /// <summary>
    /// Comparing the start time as well makes a reused PID of some other process count as the
    /// parent having exited.
    /// </summary>
    static bool ParentAlive(int pid, DateTime startUtc) {
        try {
            using (Process parent = Process.GetProcessById(pid))
                return !parent.HasExited && parent.StartTime.ToUniversalTime() == startUtc;
        } catch { return false; }
    }

    /// <summary>
    /// Loops until stopped, the duration is reached, the config expires or the parent is gone.
    /// Crashes are read only on a process change, and a sample goes out every tenth tick. At the
    /// end it takes a last process pass and queues session_end with its reason. It then clears
    /// running, wakes the uploader and waits up to 10 seconds.
    /// </summary>
    public void Run(int seconds, int parentPid = 0) {
        DateTime parentStart = DateTime.MinValue;
        // If the parent is already gone this throws, and in monitor-only mode Main returns 1.
        if (parentPid > 0) using (Process parent = Process.GetProcessById(parentPid)) parentStart = parent.StartTime.ToUniversalTime();
        Thread thread = new Thread(UploadLoop) { IsBackground = true };
        thread.Start();
        // The session_start payload carries the build inventory in its processes field.
        Enqueue("session_start", Inventory(), new GameLog[0], "");
        while (running && (DateTime.UtcNow - started).TotalSeconds < seconds
            && DateTime.UtcNow < config.expiresUtc.ToUniversalTime()
            && (parentPid == 0 || ParentAlive(parentPid, parentStart))) {
            try {
                bool processChanged, portsChanged;
                string processNow = Processes(out processChanged);
                string portsNow = Connections(out portsChanged);
                // ticks starts at 0, so the first tick always sends a payload.
                if (processChanged || portsChanged || ticks % 10 == 0)
                    Enqueue(processChanged ? "process_change" : "sample", processNow + portsNow, ReadLogs(), processChanged ? Crashes() : "");
            } catch (Exception ex) { Status = "采集异常：" + ex.GetType().Name; }
            ticks++;
            Thread.Sleep(1000);
        }
        bool ignoredChange;
        string processLast = Processes(out ignoredChange);
        // Reasons are checked in order: expiry, then parent exit, then duration if still running,
        // else stopped.
        string reason = DateTime.UtcNow >= config.expiresUtc.ToUniversalTime() ? "config_expired"
            : (parentPid > 0 && !ParentAlive(parentPid, parentStart)) ? "parent_exit"
            : (running ? "duration_limit" : "stopped");
        Enqueue("session_end", processLast + "END reason=" + reason, ReadLogs(), Crashes());
        // running is cleared only after session_end is queued, and UploadLoop keeps going while
        // the queue is non-empty, so the final report is still attempted.
        running = false;
        lock (queue) Monitor.Pulse(queue);
        thread.Join(10000);
    }

    /// <summary>
    /// Only signals: clears running and wakes UploadLoop; a running Run sees the flag at its next
    /// check and sends session_end itself.
    /// </summary>
    public void Dispose() {
        running = false;
        lock (queue) Monitor.Pulse(queue);
    }
}

public class DiagnosticWindow : Form {
    Diagnostic diagnostic;
    Label state;
    Thread worker;
    public DiagnosticWindow() {
        Text = "捕鱼临时诊断测试"; Width = 490; Height = 185; FormBorderStyle = FormBorderStyle.FixedDialog; MaximizeBox = false;
        state = new Label { Left = 16, Top = 15, Width = 440, Height = 80, Text = "准备启动游戏和诊断" };
        Controls.Add(state);
        Button stop = new Button { Left = 335, Top = 100, Width = 120, Text = "停止诊断" };
        stop.Click += delegate { Close(); };
        Controls.Add(stop);
        // Starting on Shown makes the window visible first, so startup errors can be written to
        // its label.
        Shown += delegate { Start(); };
        // Closing the window clears running and waits for the worker, so session_end is queued and
        // sent before the process ends; Run bounds its own wait.
        FormClosed += delegate { if (diagnostic != null) { diagnostic.Dispose(); worker.Join(); } };
    }

    /// <summary>
    /// Builds Diagnostic from the executable's directory, runs the session on a background thread
    /// and launches the game through the shell. A timer refreshes the label with the session id and
    /// Status.
    /// </summary>
    void Start() {
        try {
            string root = AppDomain.CurrentDomain.BaseDirectory;
            diagnostic = new Diagnostic(root);
            // 4 * 60 * 60 = 14400 seconds; with no parent PID, only closing the window, expiry or
            // this limit ends the session.
            worker = new Thread(delegate() { diagnostic.Run(4 * 60 * 60); }) { IsBackground = true };
            worker.Start();
            System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer { Interval = 1000 };
            timer.Tick += delegate { state.Text = "诊断编号：" + diagnostic.Session + "\n" + diagnostic.Status + "\n仅采集游戏运行日志，关闭此窗口即停止诊断。"; };
            ProcessStartInfo start = new ProcessStartInfo(Path.Combine(root, "1378GameCenter.exe"));
            start.WorkingDirectory = root;
            start.UseShellExecute = true;
            Process.Start(start);
            // Started only once the game has started, so a failure to start it stays on the label.
            timer.Start();
        } catch (Exception ex) { state.Text = ex.Message; }
    }
}

/// <summary>
/// Main's exit codes: 0 for success or an already running instance, 1 for failure, 2 and 4 for
/// self-test failures, 3 for bad monitor-only arguments.
/// </summary>
public static class Program {
    [STAThread]
    public static int Main(string[] args) {
        bool monitorOnly = args.Length > 0 && args[0] == "--monitor-only";
        try {
            if (args.Length > 0 && args[0] == "--self-test") {
                // Checks that credential lines vanish while ordinary lines survive, and that blank
                // input yields "".
                string sample = Diagnostic.Redact("safe cmd=42\npassword=secret\nCookie=secret\nuid=6151", @"C:\test");
                if (sample.Contains("secret") || !sample.Contains("cmd=42") || !sample.Contains("uid=6151")) return 2;
                if (Diagnostic.Redact("", @"C:\test") != "" || Diagnostic.Redact(" \r\n", @"C:\test") != "") return 4;
                return 0;
            }
            int parentPid = 0;
            // Monitor-only requires exactly "--monitor-only" and a positive PID.
            if (monitorOnly && (args.Length != 2 || !int.TryParse(args[1], out parentPid) || parentPid <= 0)) return 3;
            bool created;
            // The name combines the directory hash and, in monitor-only mode, the parent PID,
            // giving one instance per directory and parent within the Local namespace.
            string mutexName = @"Local\BuyuDiag20260924_" + AppDomain.CurrentDomain.BaseDirectory.GetHashCode() + (monitorOnly ? "_" + parentPid : "");
            using (Mutex mutex = new Mutex(true, mutexName, out created)) {
                // A second instance exits with 0 and does nothing.
                if (!created) return 0;
                if (monitorOnly) {
                    // int.MaxValue seconds never runs out in practice, so parent exit, expiry or a
                    // stop ends this run.
                    using (Diagnostic diagnostic = new Diagnostic(AppDomain.CurrentDomain.BaseDirectory)) diagnostic.Run(int.MaxValue, parentPid);
                    return 0;
                }
                if (args.Length > 0 && args[0] == "--probe") {
                    // 16 seconds gives samples at ticks 0 and 10 plus the session_end report.
                    using (Diagnostic diagnostic = new Diagnostic(AppDomain.CurrentDomain.BaseDirectory)) diagnostic.Run(16);
                    return 0;
                }
                Application.EnableVisualStyles();
                Application.Run(new DiagnosticWindow());
            }
            return 0;
        } catch (Exception ex) {
            // Monitor-only has no window, so a failure shows only through the exit code.
            if (monitorOnly) return 1;
            MessageBox.Show(ex.Message, "诊断启动失败");
            return 1;
        }
    }
}
