/*
 * Checks monitor-only mode: Run with a parent pid ends with reason parent_exit once that process
 * exits, and Program.Main returns 3 when the pid is missing or not positive.
 */
using System.Diagnostics;
using System.Linq;
using Xunit;

[Collection("receiver")]
public class MonitorOnlyTests {
    readonly ReceiverFixture receiver;
    public MonitorOnlyTests(ReceiverFixture receiver) { this.receiver = receiver; }

    [Fact]
    public void MonitorOnlyEndsWhenTheParentExits() {
        using (Process parent = Process.Start("sleep", "2"))
        using (var diagnostic = new Diagnostic(Client.Folder())) {
            // With an unreachable duration, only the exit of the two-second sleep can end the run.
            diagnostic.Run(int.MaxValue, parent.Id);
            Assert.EndsWith("END reason=parent_exit", receiver.Received(diagnostic.Session).Last().processes);
        }
    }

    [Fact]
    public void MonitorOnlyWithoutAPositivePidExitsThree() {
        Assert.Equal(3, Program.Main(new[] { "--monitor-only", "-5" }));
        Assert.Equal(3, Program.Main(new[] { "--monitor-only" }));
    }
}
