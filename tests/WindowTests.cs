/*
 * Starts the monitor executable under mono in a client folder and finds its X windows with
 * xdotool. It reads the session from the label's window name, waits until the receiver has a
 * report showing the game executable started, clicks the stop window and checks that the last
 * report ends with reason stopped.
 */
using System.Diagnostics;
using System.IO;
using System.Linq;
using Xunit;

[Collection("receiver")]
public class WindowTests {
    readonly ReceiverFixture receiver;
    public WindowTests(ReceiverFixture receiver) { this.receiver = receiver; }

    /// <summary>
    /// Reads all output before WaitForExit, so a full output pipe cannot block xdotool.
    /// </summary>
    static string Xdotool(string arguments) {
        using (Process xdotool = Process.Start(new ProcessStartInfo("xdotool", arguments) { UseShellExecute = false, RedirectStandardOutput = true })) {
            string output = xdotool.StandardOutput.ReadToEnd();
            xdotool.WaitForExit();
            return output;
        }
    }

    // The X window whose name starts with the text, read one window at a time.
    static string Window(string text) {
        // An empty name matches every window and lists one id per line; the trailing empty piece
        // is skipped, and each id costs one more xdotool call.
        return Xdotool("search --name \"\"").Split('\n').FirstOrDefault(id => id != "" && Xdotool("getwindowname " + id).StartsWith(text));
    }

    [Fact]
    public void WindowShowsTheSessionStartsTheGameAndStopSendsTheLastReport() {
        string folder = Client.Folder();
        File.Copy(Path.Combine(Client.Output, "BuyuTestMonitor.exe"), Path.Combine(folder, "BuyuTestMonitor.exe"));
        File.Copy(Path.Combine(Client.Output, "1378GameCenter.exe"), Path.Combine(folder, "1378GameCenter.exe"));
        using (Process monitor = Process.Start(new ProcessStartInfo("mono", "BuyuTestMonitor.exe") { WorkingDirectory = folder, UseShellExecute = false })) {
            string label = null;
            Client.WaitFor(() => (label = Window("诊断编号：")) != null);
            // Skips the five characters of the searched prefix and takes the next 32 as the
            // session.
            string session = Xdotool("getwindowname " + label).Substring(5, 32);
            Client.WaitFor(() => receiver.Received(session).Any(r => r.processes.Contains("START name=1378GameCenter ")));
            // Clicks 10 pixels in from the top-left corner of the stop window.
            Xdotool("mousemove --window " + Window("停止诊断") + " 10 10 click 1");
            Assert.True(monitor.WaitForExit(30000));
            Assert.EndsWith("END reason=stopped", receiver.Received(session).Last().processes);
        }
    }
}
