/*
 * Calls Program.Main and Diagnostic.Redact directly, with no receiver involved.
 */
using System;
using System.Linq;
using Xunit;

public class SelfTestTests {
    [Fact]
    public void SelfTestExitsZero() {
        Assert.Equal(0, Program.Main(new[] { "--self-test" }));
    }

    [Fact]
    public void RedactDropsSecretLinesAndHidesClientHexAndLongValues() {
        // Sixteen "ab" groups joined by colons: with ":cd" added the line becomes "<hex omitted>",
        // while the sixteen-group line is kept.
        string hex16 = string.Join(":", Enumerable.Repeat("ab", 16));
        string text = Diagnostic.Redact("PASSWORD=1\npasswd=2\npwd 3\nAuthorization: 4\nCookie=5\ntokenId=6\n密码7\n连接字符串8\n"
            + "open /games/client/lkpy.log\n" + hex16 + ":cd\n" + hex16 + "\n" + new string('Q', 48) + "\n" + new string('Q', 47), "/games/client");
        // The 48-character run is replaced and the 47-character one kept, and every secret line is
        // dropped entirely.
        Assert.Equal("open <client>/lkpy.log\n<hex omitted>\n" + hex16 + "\n<long value omitted>\n" + new string('Q', 47) + "\n", text);

        // A thousand lines with no final newline; Redact keeps the last 7800 characters, ending
        // with a newline.
        string many = string.Join("\n", Enumerable.Range(0, 1000).Select(i => "line " + i));
        string tail = Diagnostic.Redact(many, "/games/client");
        Assert.Equal(7800, tail.Length);
        Assert.EndsWith("line 998\nline 999\n", tail);
    }
}
