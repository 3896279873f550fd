/*
 * Runs Diagnostic on temporary client folders and checks, through the shared receiver, what its
 * reports hold: build hashes, process starts, TCP connections, log text added since construction
 * with secrets removed, crash entries, size cuts, log windows and rereads after truncation, local
 * saving of refused reports, and refusal of wrong or expired packages. Each test has its own
 * folder and session, and Received filters by session, so tests do not see each other's reports.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using Xunit;

[Collection("receiver")]
public class CollectingTests {
    readonly ReceiverFixture receiver;
    public CollectingTests(ReceiverFixture receiver) { this.receiver = receiver; }

    [Fact]
    public void ProbeReportsBuildsProcessesConnectionsNewLogLinesAndCrashes() {
        string folder = Client.Folder();
        // Written before Diagnostic is built, so this line must never be reported.
        File.WriteAllText(Path.Combine(folder, "lkpy.log"), "before start\n");
        var diagnostic = new Diagnostic(folder);
        File.AppendAllText(Path.Combine(folder, "lkpy.log"), "after start\npassword=hunter2\n");
        // Only the "socket error" line is expected back; "recv noise" is left out.
        File.WriteAllText(Path.Combine(folder, "whsocket_debug.log"), "recv noise\nsocket error 10054\n");
        // '<' is serialized as \u003c, so this log and the crashes make the report too big and it is cut.
        File.WriteAllText(Path.Combine(folder, "yqs.log"), string.Concat(Enumerable.Repeat(new string('<', 99) + "\n", 100)));
        // Three error entries of 1800 '<' each: only the two naming yqs.exe may appear, the newest
        // in process_change and the oldest in the last report.
        foreach (string name in new[] { "yqs.exe OLDEST", "yqs.exe NEWEST", "other.exe" })
            EventLog.WriteEntry("Application Error", "Faulting application name: " + name + " " + new string('<', 1800), EventLogEntryType.Error, 1000);
        // Holds an open loopback connection to port 30000 while Run is under way, which the change
        // report must show as serverPort=30000.
        var listener = new TcpListener(IPAddress.Loopback, 30000);
        listener.Start();
        int pid;
        using (new TcpClient("127.0.0.1", 30000))
        using (Process game = Client.StartGame(folder, "yqs")) {
            pid = game.Id;
            // Returns by itself; the last report gives END reason=duration_limit.
            diagnostic.Run(3);
            game.Kill();
        }
        listener.Stop();

        var reports = receiver.Received(diagnostic.Session);
        // Sequence numbers run 0, 1, 2 with no gap or repeat.
        Assert.Equal(Enumerable.Range(0, reports.Count), reports.Select(r => r.sequence));
        Assert.Contains("BUILD name=yqs.exe sha256=", reports[0].processes);
        // No lkpy.exe exists in the folder, so it is reported as missing.
        Assert.Contains("BUILD_MISSING name=lkpy.exe", reports[0].processes);
        Report change = reports.First(r => r.eventName == "process_change");
        Assert.Contains("START name=yqs pid=" + pid + " ", change.processes);
        Assert.Contains("TCP serverPort=30000 ", change.processes);
        string lkpy = change.logs.Single(l => l.name == "lkpy.log").text;
        Assert.Contains("after start", lkpy);
        Assert.DoesNotContain("before start", lkpy);
        Assert.DoesNotContain("hunter2", lkpy);
        Assert.Equal("socket error 10054\n", change.logs.Single(l => l.name == "whsocket_debug.log").text);
        // These two lengths are what remains after the cut described above.
        Assert.Equal(3000, change.logs.Single(l => l.name == "yqs.log").text.Length);
        Assert.Equal(1500, change.crashes.Length);
        Assert.Contains("yqs.exe NEWEST", change.crashes);
        Report end = reports.Last();
        Assert.Equal("session_end", end.eventName);
        Assert.EndsWith("END reason=duration_limit", end.processes);
        Assert.Contains("yqs.exe OLDEST", end.crashes);
        Assert.DoesNotContain("other.exe", end.crashes);
    }

    [Fact]
    public void LogsAreReadFromTheNewest12000GbkBytesAndAgainFromTheStartAfterACut() {
        string folder = Client.Folder();
        // Built before lkpy.log exists, so the whole first text is new when it is read.
        var diagnostic = new Diagnostic(folder);
        string lkpy = Path.Combine(folder, "lkpy.log");
        File.WriteAllText(lkpy, "first read, longer than the cut\n");
        // 1000 lines of 测试测试测试测试 in GBK, 17 bytes each.
        byte[] line = { 0xB2, 0xE2, 0xCA, 0xD4, 0xB2, 0xE2, 0xCA, 0xD4, 0xB2, 0xE2, 0xCA, 0xD4, 0xB2, 0xE2, 0xCA, 0xD4, 0x0A };
        File.WriteAllBytes(Path.Combine(folder, "yqs.log"), Enumerable.Repeat(line, 1000).SelectMany(b => b).ToArray());
        // Run goes on a task so the test can shorten lkpy.log while reading is still under way.
        Task run = Task.Run(() => diagnostic.Run(5));
        Client.WaitFor(() => receiver.Received(diagnostic.Session).Any(r => r.logs.Length > 0));
        // Shorter than what was already read, so the next read has to start again from the
        // beginning of the file.
        File.WriteAllText(lkpy, "cut\n");
        run.Wait();

        var logs = receiver.Received(diagnostic.Session).SelectMany(r => r.logs).ToList();
        // Each reported text carries one more "\n" than the file held.
        Assert.Equal(new[] { "first read, longer than the cut\n\n", "cut\n\n" }, logs.Where(l => l.name == "lkpy.log").Select(l => l.text));
        // Reading starts 12000 bytes before the end, two bytes into a line.
        Assert.Equal("试测试测试测试\n" + string.Concat(Enumerable.Repeat("测试测试测试测试\n", 705)) + "\n", logs.Single(l => l.name == "yqs.log").text);
    }

    [Fact]
    public void RefusedReportsAreNotCountedAsSentAndAreSavedInTheClientFolderOnce() {
        // The token has the right length but differs from the receiver's, so every post gets 403.
        string folder = Client.Folder(new string('x', 64));
        var diagnostic = new Diagnostic(folder);
        // Long enough that session_start is refused, saved and queued again, then refused once more.
        diagnostic.Run(5);
        Assert.Equal("暂未上报，继续本地采集", diagnostic.Status);
        Assert.Empty(receiver.Received(diagnostic.Session));
        // Exactly one saved file holds session_start, although it was refused twice.
        Assert.Single(Directory.GetFiles(Path.Combine(folder, "diagnostic_reports"), "*.json"),
            file => File.ReadAllText(file).Contains("\"session\":\"" + diagnostic.Session + "\",\"sequence\":0,\"eventName\":\"session_start\""));
    }

    /// <summary>
    /// A different endpoint path, a 63-character token and an expiry one minute past must each make
    /// the constructor throw; Assert.Throws&lt;Exception&gt; passes only for the exact Exception
    /// type.
    /// </summary>
    [Theory]
    [InlineData("http://api.diag-receiver.example:8081/other/ingest.ashx", 64, 10, "诊断配置不正确")]
    [InlineData(ReceiverFixture.Endpoint, 63, 10, "诊断配置不正确")]
    [InlineData(ReceiverFixture.Endpoint, 64, -1, "此临时诊断包已到期")]
    public void PackageCheckRefusesAWrongOrExpiredPackage(string endpoint, int tokenLength, int minutes, string message) {
        string folder = Client.Folder(new string('t', tokenLength), minutes, endpoint);
        Assert.Equal(message, Assert.Throws<Exception>(() => new Diagnostic(folder)).Message);
    }
}
