namespace LegalRedaction;

// PLACEHOLDER: to be written (issue 7).
internal static class BoxedDigits
{
    internal static Task<List<List<Word>>> Read(Bitmap image, List<List<Word>> read, double w, double h, int rotation) => Task.FromResult(new List<List<Word>>());
}
