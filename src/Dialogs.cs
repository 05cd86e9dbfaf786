namespace LegalRedaction;

// PLACEHOLDER: to be written (issue 8).
internal static class Dialogs
{
    internal static string? Input(IWin32Window owner, string title, string prompt, string value, bool multiline = false) => throw new NotImplementedException();
    internal static ExportOptions? Export(IWin32Window owner, int approved, int pending, bool evaluation) => throw new NotImplementedException();
}
