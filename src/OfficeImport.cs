namespace LegalRedaction;

// PLACEHOLDER: to be written (issue 7).
internal static class OfficeImport
{
    internal sealed record Document(string Body);
    internal static Task<Document> Read(string path) => throw new NotImplementedException();
    internal static string? OfficeBinary() => throw new NotImplementedException();
    internal static Task<string> ConvertPDF(string binary, string office) => throw new NotImplementedException();
    internal static Task<Stream> Message(string path, Action<IntakeRow>? receipt) => throw new NotImplementedException();
}
