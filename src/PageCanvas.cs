namespace LegalRedaction;

// PLACEHOLDER: to be written (issue 8).
internal sealed class PageCanvas : Control
{
    public List<Finding> Findings { get; set; } = new();
    public Guid? Selected { get; set; }
    public bool DrawMode { get; set; }
    public bool BurnPreview { get; set; }
    public event Action<Box>? BoxDrawn;
    public event Action<Guid>? Picked;
    public event Action<Guid, Box>? Changed;
    public event Action<Guid>? KeepVisibleRequested;
    public void LoadPage(string path) { }
    public void Zoom(double factor) { }
}
