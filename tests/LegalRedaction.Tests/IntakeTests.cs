namespace LegalRedaction.Tests;

public class IntakeTests
{
    [Fact]
    public void UnsupportedRowIsResolvedOnlyByAnExclusion()
    {
        var row = new IntakeRow("notes.txt", "Unsupported");
        Assert.True(row.Unresolved);
        row.Exclusion = "Outside the request";
        Assert.False(row.Unresolved);
    }
}
