/*
 * Checks that a file imported twice is recognised as a duplicate and can take over the first
 * copy's review, with fresh finding ids, and that a decision can then be set on both copies. The
 * mailbox test makes sure messages split out of one file are not taken for duplicates of each
 * other.
 */
namespace LegalRedaction.Tests;

public class DuplicateReviewTests
{
    [Fact]
    public async Task SecondImportOfAFileSharesItsReview()
    {
        using var session = new Session();
        // A second page gives the manual box added below a page to sit on.
        var pdf = Pdfs.Write(session.Root, "Record.pdf", ["Record 123-45-6789"], ["Second page"]);
        var first = (await Import.FileAsync(session, pdf, _ => { })).Single();
        var ssn = first.Findings.Single(f => f.Category == "SSN");
        // A finding added by hand after import shows that Inherit copies the reviewer's work, not
        // just what detection would find again.
        first.Findings.Add(new Finding(1, new Box(0.1, 0.1, 0.3, 0.1), "Manual box", "", Decision.Approved));
        var second = (await Import.FileAsync(session, pdf, _ => { })).Single();
        Assert.True(DuplicateReview.Same(first, second));

        DuplicateReview.Inherit([first], [second]);
        Assert.Equal(first.Findings.Select(f => f with { Id = default }), second.Findings.Select(f => f with { Id = default }));
        // The copied findings are equal apart from Id, and none of their ids is reused from the
        // first copy.
        Assert.Empty(second.Findings.Select(f => f.Id).Intersect(first.Findings.Select(f => f.Id)));

        // The ssn finding comes from the first copy, yet the second copy's SSN, whose Id differs,
        // must also become approved, so Put cannot rely on the Id alone to find it.
        foreach (var copy in new[] { first, second }) DuplicateReview.Put(copy, ssn, ssn with { Status = Decision.Approved });
        Assert.All(new[] { first, second }, d => Assert.Equal(Decision.Approved, d.Findings.Single(f => f.Category == "SSN").Status));
    }

    [Fact]
    public async Task MessagesOfOneMailboxAreNotDuplicates()
    {
        using var session = new Session();
        var mbox = Path.Combine(session.Root, "box.mbox");
        // Two messages, each starting with a "From " separator line, in one mbox file.
        File.WriteAllText(mbox, "From a@example.org Mon Jan  1 00:00:00 2024\nFrom: a@example.org\nSubject: One\n\nFirst letter\n\n" +
                                "From b@example.org Mon Jan  1 00:00:00 2024\nFrom: b@example.org\nSubject: Two\n\nSecond letter\n");
        var messages = await Import.FileAsync(session, mbox, _ => { });
        Assert.Equal(2, messages.Count);
        // Both messages come from the same source file, yet they must not count as the same
        // exhibit.
        Assert.False(DuplicateReview.Same(messages[0], messages[1]));
    }
}
