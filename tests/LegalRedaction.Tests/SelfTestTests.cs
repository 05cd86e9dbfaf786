/*
 * Runs the built-in self test with console output captured and requires its report to begin with
 * the all-passed line; Console.Out is restored in finally.
 */
namespace LegalRedaction.Tests;

public class SelfTestTests
{
    [Fact]
    public async Task SelfTestPassesEveryCheck()
    {
        var output = new StringWriter();
        var console = Console.Out;
        Console.SetOut(output);
        try { await SelfTest.Run(null); }
        finally { Console.SetOut(console); }
        Assert.StartsWith("All checks passed.", output.ToString());
    }
}
