// Stand-in for Windows.Media.FaceAnalysis: the bitmap is saved as a PNG and handed to the facedetect
// program (OpenCV), which prints one "x y width height" line per face.
using Windows.Graphics.Imaging;
using WindowsRuntime;

namespace Windows.Media.FaceAnalysis;

public sealed class FaceDetector
{
    public static bool IsSupported => Tool.Find("facedetect") != null;

    public static Task<FaceDetector> CreateAsync() => Task.FromResult(new FaceDetector());

    public Task<IList<DetectedFace>> DetectFacesAsync(SoftwareBitmap image) => Task.Run<IList<DetectedFace>>(() =>
    {
        var png = image.SavePng();
        try
        {
            var (code, output, error) = Tool.Run("facedetect", png);
            if (code != 0) throw new InvalidOperationException("facedetect: " + error.Trim());
            return output.Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(line => line.Split(' ').Select(uint.Parse).ToArray())
                .Select(n => new DetectedFace(new BitmapBounds { X = n[0], Y = n[1], Width = n[2], Height = n[3] }))
                .ToList();
        }
        finally { File.Delete(png); }
    });
}

public sealed class DetectedFace(BitmapBounds faceBox)
{
    public BitmapBounds FaceBox { get; } = faceBox;
}
