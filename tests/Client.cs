/*
 * Test helpers shared by the receiver-backed tests. Report mirrors one JSON line the receiver
 * appends. ReceiverFixture starts the receiver under mono on the diagnostic.json of a fresh folder
 * and reads the reports file back, one session at a time. Client makes client folders, starts
 * renamed copies of the game executable and polls conditions. The fixture's folder carries the
 * default endpoint and token, and Client.Folder writes the same values unless told otherwise, so
 * only folders with other values are refused or miss the receiver.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Web.Script.Serialization;
using Xunit;

/// <summary>
/// Public fields named after the report's JSON keys, so JavaScriptSerializer.Deserialize in
/// Received can fill them by name.
/// </summary>
public class Report {
    public string session;
    public int sequence;
    public string eventName;
    public string processes;
    public GameLog[] logs;
    public string crashes;
}

// Starts the receiver stand-in from stubs/ once for the tests that report to it.
public class ReceiverFixture : IDisposable {
    public const string Endpoint = "http://api.diag-receiver.example:8081/clientdiag20260924/ingest.ashx";
    /// <summary>
    /// Sixty-four 't' characters; the receiver answers 403 to any request whose header differs from
    /// this.
    /// </summary>
    public static readonly string Token = new string('t', 64);
    readonly string reports;
    readonly Process receiver;

    public ReceiverFixture() {
        string folder = Client.Folder();
        reports = Path.Combine(folder, "reports.txt");
        receiver = Process.Start(new ProcessStartInfo("mono", "\"" + Path.Combine(Client.Output, "Receiver.exe") + "\" \""
            + Path.Combine(folder, "diagnostic.json") + "\" \"" + reports + "\"") { UseShellExecute = false, RedirectStandardOutput = true });
        // Waits for the receiver's "listening on" line, which it prints after listener.Start, so
        // no report is sent before anything listens.
        receiver.StandardOutput.ReadLine();
    }

    /// <summary>
    /// Rereads the whole file on each call and keeps only this session's reports, because every
    /// test in the collection writes to the same file; for "a\nb\n" the split gives three pieces
    /// and Take keeps the first two.
    /// </summary>
    public List<Report> Received(string session) {
        var json = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };
        // The receiver creates the file only with its first accepted report.
        if (!File.Exists(reports)) return new List<Report>();
        string[] lines = File.ReadAllText(reports).Split('\n');
        // The last piece is empty, or a report still being written.
        return lines.Take(lines.Length - 1).Select(line => json.Deserialize<Report>(line)).Where(r => r.session == session).ToList();
    }

    /// <summary>
    /// The receiver loops forever, so killing it is the only way it stops.
    /// </summary>
    public void Dispose() { receiver.Kill(); }
}

/// <summary>
/// xUnit builds one ReceiverFixture for every class marked [Collection("receiver")] and runs those
/// tests one after another against the same receiver process.
/// </summary>
[CollectionDefinition("receiver")]
public class ReceiverCollection : ICollectionFixture<ReceiverFixture> {}

public static class Client {
    public static readonly string Output = AppDomain.CurrentDomain.BaseDirectory;

    // A client folder of its own, with a package file that expires the given minutes ahead.
    public static string Folder(string token = null, int minutes = 10, string endpoint = ReceiverFixture.Endpoint) {
        // The "N" format gives 32 hex digits with no dashes, so each call gets an unused folder.
        string folder = Path.Combine(Path.GetTempPath(), "buyu-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder);
        // A negative minutes value writes an expiry already in the past.
        File.WriteAllText(Path.Combine(folder, "diagnostic.json"), new JavaScriptSerializer().Serialize(new Dictionary<string, string> {
            { "endpoint", endpoint }, { "token", token ?? ReceiverFixture.Token }, { "expiresUtc", DateTime.UtcNow.AddMinutes(minutes).ToString("yyyy-MM-ddTHH:mm:ssZ") } }));
        return folder;
    }

    // Copies the game stand-in into the folder under the given name and starts it.
    public static Process StartGame(string folder, string name) {
        string path = Path.Combine(folder, name + ".exe");
        // File.Copy throws if the target exists, so each name can be started once per folder; the
        // copy's name is the process name the reports show.
        File.Copy(Path.Combine(Output, "1378GameCenter.exe"), path);
        return Process.Start(new ProcessStartInfo(path) { UseShellExecute = false });
    }

    public static void WaitFor(Func<bool> condition) {
        // Polls up to 300 times at 100 ms, about 30 seconds, then checks once more so that a
        // condition still false fails the test.
        for (int i = 0; i < 300 && !condition(); i++) Thread.Sleep(100);
        Assert.True(condition());
    }
}
