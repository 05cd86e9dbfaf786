namespace LegalRedaction;

/// <summary>The program's small modal dialogs, centred on their owner: the result on OK, null on Cancel or close.</summary>
internal static class Dialogs
{
    static readonly Font Face = new("Segoe UI", 9.5f);
    static readonly Color Ink = Color.FromArgb(34, 49, 62), Warning = Color.FromArgb(163, 62, 0);
    const int DialogWidth = 480, Inset = 12;

    internal static string? Input(IWin32Window owner, string title, string prompt, string value, bool multiline = false)
    {
        TextBox text = new() { Text = value, Multiline = multiline, AcceptsReturn = multiline, WordWrap = false, ScrollBars = multiline ? ScrollBars.Both : ScrollBars.None };
        if (multiline) { text.Height = 180; text.Dock = DockStyle.Fill; }
        using Form form = Window(title, Note(prompt, Ink), text);
        // Several lines can be enlarged; Enter then types a line break, and OK is clicked.
        if (multiline) { form.FormBorderStyle = FormBorderStyle.Sizable; form.MinimumSize = form.Size; form.AcceptButton = null; }
        return form.ShowDialog(owner) == DialogResult.OK ? text.Text : null;
    }

    internal static ExportOptions? Export(IWin32Window owner, int approved, int pending, bool evaluation)
    {
        TextBox prefix = new() { Text = "PROD" };
        NumericUpDown start = new() { Minimum = 1, Maximum = int.MaxValue, Value = 1 };
        CheckBox load = new() { Text = "Load files (DAT, OPT and TIFF images)" }, binder = new() { Text = "Merged binder PDF" }, searchable = new() { Text = "Searchable text layer" };
        List<Control> rows = [Field("Bates prefix", prefix), Field("First Bates number", start), load, binder, searchable, Note($"{approved} approved box(es) will be burned into the production.", Ink)];
        if (pending > 0) rows.Add(Note($"{pending} finding(s) still pending will stay unredacted.", Warning));
        if (evaluation) rows.Add(Note($"Evaluation mode: every page is stamped \"{Production.EvaluationMark}\".", Warning));
        using Form form = Window("Export production", [.. rows]);
        return form.ShowDialog(owner) == DialogResult.OK ? new ExportOptions(prefix.Text, (int)start.Value, load.Checked, binder.Checked, searchable.Checked) : null;
    }

    /// <summary>Rows stacked top to bottom over OK and Cancel; a last row docked Fill takes what the window gains.</summary>
    static Form Window(string title, params Control[] rows)
    {
        int height = rows.Sum(r => r.Height);
        Form form = new() { Text = title, Font = Face, ForeColor = Ink, FormBorderStyle = FormBorderStyle.FixedDialog, MinimizeBox = false, MaximizeBox = false, ShowInTaskbar = false, StartPosition = FormStartPosition.CenterParent, Padding = new(Inset) };
        Button ok = new() { Text = "OK", DialogResult = DialogResult.OK, Size = new(88, 30) }, cancel = new() { Text = "Cancel", DialogResult = DialogResult.Cancel, Size = new(88, 30) };
        FlowLayoutPanel buttons = new() { Dock = DockStyle.Bottom, FlowDirection = FlowDirection.RightToLeft, Height = 42, Padding = new(0, 8, 0, 0) };
        buttons.Controls.Add(cancel); buttons.Controls.Add(ok);
        form.AcceptButton = ok; form.CancelButton = cancel;
        // Docking lays out the last-added control first, so the rows go in bottom first; tab order
        // still runs top to bottom.
        for (int i = rows.Length - 1; i >= 0; i--) { rows[i].TabIndex = i; if (rows[i].Dock != DockStyle.Fill) rows[i].Dock = DockStyle.Top; form.Controls.Add(rows[i]); }
        buttons.TabIndex = rows.Length; form.Controls.Add(buttons);
        form.ClientSize = new(DialogWidth, height + buttons.Height + 2 * Inset);
        return form;
    }
    /// <summary>A label as tall as its wrapped text; the text may hold line breaks.</summary>
    static Label Note(string text, Color color) => new() { Text = text, ForeColor = color, UseMnemonic = false, Height = TextRenderer.MeasureText(text, Face, new Size(DialogWidth - 2 * Inset, 0), TextFormatFlags.WordBreak).Height + 8 };
    static Panel Field(string label, Control input)
    {
        Panel row = new() { Height = 34 };
        input.SetBounds(170, 3, 160, input.Height);
        row.Controls.Add(new Label { Text = label, Bounds = new(0, 6, 165, 24) }); row.Controls.Add(input);
        return row;
    }
}
