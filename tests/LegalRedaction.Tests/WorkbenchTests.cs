/*
 * Exercises the redaction workbench through its real controls: a canvas subclass replays mouse
 * drags, reflection reads private fields and invokes private methods of the window, and menu items
 * are clicked by their text. The canvas test checks that pixel drags become page-fraction boxes
 * and that they move a picked finding. The window tests check the start screen, and the approve,
 * undo, redo, inverse-region, full-page and repeat commands on an imported two-page PDF.
 */
using System.Drawing.Imaging;
using System.Reflection;

namespace LegalRedaction.Tests;

public class WorkbenchTests
{
    sealed class TestCanvas : PageCanvas
    {
        internal void Drag(int x1, int y1, int x2, int y2)
        {
            // Each call is a full left-button press, move and release, so a drag with equal
            // endpoints acts as a click.
            OnMouseDown(new(MouseButtons.Left, 1, x1, y1, 0)); OnMouseMove(new(MouseButtons.Left, 0, x2, y2, 0)); OnMouseUp(new(MouseButtons.Left, 1, x2, y2, 0));
        }
    }
    /// <summary>
    /// Finds only fields declared on the object's runtime type; a wrong name makes GetField return
    /// null and the call throw.
    /// </summary>
    static object Field(object o, string name) => o.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(o);
    static void Call(object o, string name, params object[] args) => o.GetType().GetMethod(name, BindingFlags.NonPublic | BindingFlags.Instance)!.Invoke(o, args);
    /// <summary>
    /// Compares each coordinate to six decimal places, since fractions from pixel division need not
    /// be exact.
    /// </summary>
    static void Near(Box expected, Box? actual)
    {
        Assert.NotNull(actual); Box box = actual.Value;
        Assert.Equal(expected.X, box.X, 6); Assert.Equal(expected.Y, box.Y, 6); Assert.Equal(expected.W, box.W, 6); Assert.Equal(expected.H, box.H, 6);
    }

    [Fact]
    public void CanvasDrawsPicksAndMovesBoxesInPageFractions()
    {
        string path = Path.GetTempFileName();
        using (Bitmap page = new(200, 200)) page.Save(path, ImageFormat.Png);
        // A 200 px page fits a 220 px view at scale 1, 10 px from each edge.
        using TestCanvas canvas = new() { Size = new(220, 220), DrawMode = true };
        canvas.LoadPage(path);
        File.Delete(path);
        Box? drawn = null; canvas.BoxDrawn += box => drawn = box;
        // A drag that does not move draws no box.
        canvas.Drag(50, 50, 50, 50);
        Assert.Null(drawn);
        // The drag runs up and left. Page pixels (100,80) to (20,40) give left 20, top 40, width
        // 80 and height 40, which over 200 px are .1, .2, .4 and .2.
        canvas.Drag(110, 90, 30, 50);
        Near(new(.1, .2, .4, .2), drawn);

        Finding finding = new(0, drawn!.Value, "Manual box", "", Decision.Approved);
        canvas.DrawMode = false; canvas.Findings = [new(0, new(0, 0, 1, 1), "Full page", ""), finding];
        Guid? picked = null; (Guid Id, Box Box)? changed = null;
        // The handler writes the pick back into Selected, so the next drag acts on the picked box.
        canvas.Picked += id => canvas.Selected = picked = id;
        canvas.Changed += (id, box) => changed = (id, box);
        // Point (60,70) is page fraction (.25,.3), inside both boxes; the manual box is expected
        // to be picked, and a click alone reports no change.
        canvas.Drag(60, 70, 60, 70);
        Assert.Equal(finding.Id, picked);
        Assert.Null(changed);
        // Moving 20 and 40 px shifts the box by .1 and .2, keeping its size.
        canvas.Drag(60, 70, 80, 110);
        Assert.Equal(finding.Id, changed?.Id);
        Near(new(.2, .4, .4, .2), changed?.Box);
    }

    [Fact]
    public void StartsOnTheWelcomeCard()
    {
        using Workbench window = new([]);
        window.Show();
        Assert.True(((Control)Field(window, "welcome")).Visible);
        Assert.False(((Control)Field(window, "workspace")).Visible);
    }

    [Fact]
    public void ReviewMenuItemsChangeTheImportedExhibit()
    {
        string pdf = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".pdf");
        // Two empty 200-point pages, enough for the import to yield two pages.
        File.WriteAllText(pdf, "%PDF-1.4\n1 0 obj<</Type/Catalog/Pages 2 0 R>>endobj\n2 0 obj<</Type/Pages/Kids[3 0 R 4 0 R]/Count 2>>endobj\n3 0 obj<</Type/Page/Parent 2 0 R/MediaBox[0 0 200 200]>>endobj\n4 0 obj<</Type/Page/Parent 2 0 R/MediaBox[0 0 200 200]>>endobj\ntrailer<</Root 1 0 R>>\n%%EOF\n");
        // Installs a Windows Forms context so asynchronous continuations of the import post to
        // this thread, where the loop below pumps them.
        SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
        using Workbench window = new([]);
        window.Show();
        // The path array is wrapped in an object array so reflection passes it as the single
        // argument instead of spreading it as the params array.
        Call(window, "OpenPaths", new object[] { new[] { pdf } });
        while ((bool)Field(window, "busy")) { Application.DoEvents(); Thread.Sleep(10); }
        File.Delete(pdf);
        Exhibit doc = ((Session)Field(window, "session")).Matter.Exhibits.Single();
        Assert.Equal(2, doc.Pages.Count);
        // Searches every top-level menu's dropdown; Single fails the test if a label is missing or
        // repeated.
        void Click(string text) => window.MainMenuStrip.Items.Cast<ToolStripMenuItem>().SelectMany(menu => menu.DropDownItems.OfType<ToolStripMenuItem>()).Single(item => item.Text == text).PerformClick();

        // Detection proposes findings pending review; one is put in place of it here.
        Finding found = new(0, new(.2, .3, .5, .4), "SSN", "123-45-6789");
        // RefreshQueue is handed the new id, which the menu commands below act on as the
        // selection.
        doc.Findings.Add(found); Call(window, "RefreshQueue", found.Id);
        Click("Approve selected finding");
        Assert.Equal(Decision.Approved, doc.Findings.Single().Status);
        Click("Undo review change");
        Assert.Equal(Decision.Pending, doc.Findings.Single().Status);
        Click("Redo review change");
        Assert.Equal(Decision.Approved, doc.Findings.Single().Status);
        Click("Keep only selected region on this page");
        Assert.Equal(Decision.Dismissed, doc.Findings.Single(f => f.Id == found.Id).Status);
        // Keeping region (.2,.3,.5,.4) dismisses the finding and approves four inverse boxes
        // covering the rest of page 0.
        Assert.Equal(4, doc.Findings.Count(f => f.Category == "Inverse box" && f.Status == Decision.Approved && f.Page == 0));
        Click("Redact full page");
        Assert.Single(doc.Findings, f => f.Box == new Box(0, 0, 1, 1) && f.Page == 0 && f.Status == Decision.Approved);
        // Page 1 is expected to get the full-page box, so this relies on the previous command
        // leaving it selected.
        Click("Repeat selected box on every page");
        Assert.Single(doc.Findings, f => f.Box == new Box(0, 0, 1, 1) && f.Page == 1 && f.Status == Decision.Approved);
        // Closing without the save prompt also disposes the session and its page rasters.
        window.GetType().GetField("dirty", BindingFlags.NonPublic | BindingFlags.Instance)!.SetValue(window, false);
        window.Close();
    }
}
