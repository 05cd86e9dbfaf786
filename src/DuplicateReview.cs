namespace LegalRedaction;

/// <summary>Exact duplicate exhibits share one review.</summary>
internal static class DuplicateReview
{
    /// <summary>The same source and the same pages in order; messages of one mailbox share a source hash but not their pages.</summary>
    internal static bool Same(Exhibit a, Exhibit b) => ReferenceEquals(a, b) ||
        a.SourceHash.Length > 0 && a.SourceHash == b.SourceHash && a.Pages.Select(p => p.Digest).SequenceEqual(b.Pages.Select(p => p.Digest));

    private static bool Copy(Finding a, Finding b) => a.Page == b.Page && a.Box == b.Box && a.Category == b.Category && a.Term == b.Term;

    /// <summary>Replaces the finding that is old, or its copy, keeping that copy's Id; adds updated where there is neither.</summary>
    internal static void Put(Exhibit doc, Finding old, Finding updated)
    {
        var index = doc.Findings.FindIndex(f => f.Id == old.Id);
        if (index < 0) index = doc.Findings.FindIndex(f => Copy(f, old));
        if (index >= 0) doc.Findings[index] = updated with { Id = doc.Findings[index].Id };
        else doc.Findings.Add(updated with { Id = Guid.NewGuid() });
    }

    /// <summary>Each added exhibit that duplicates an existing one takes over its review, as copies with their own Ids.</summary>
    internal static void Inherit(IEnumerable<Exhibit> existing, IEnumerable<Exhibit> added)
    {
        foreach (var doc in added)
            if (existing.FirstOrDefault(e => e != doc && Same(e, doc)) is { } reviewed)
                doc.Findings = reviewed.Findings.Select(f => f with { Id = Guid.NewGuid() }).ToList();
    }
}
