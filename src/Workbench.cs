/*
 * Builds the main review window: a header, a menu, a welcome card shown while the matter is empty,
 * and a three-column workspace with exhibits, the page canvas, and the findings queue. It owns the
 * state that the action methods share: the session, the selected page, the undo and redo stacks,
 * and the busy, updating and dirty flags. The selected exhibit and finding are not stored
 * separately but read from the two list selections. The constructor wires events from lists,
 * combos, canvas and window to those actions and then fills the views once.
 */
namespace LegalRedaction;
sealed partial class Workbench : Form
{
    readonly MenuStrip menu = new();
    readonly Panel shell = new() { Dock = DockStyle.Fill };
    readonly Panel workspace = new() { Dock = DockStyle.Fill };
    readonly Panel welcome = new() { Dock = DockStyle.Fill, BackColor = Paper };
    readonly FlowLayoutPanel headerActions = new() { Dock = DockStyle.Right, Width = 285, BackColor = Navy, Padding = new Padding(0, 13, 0, 0) };
    readonly ListBox exhibits = new() { Dock = DockStyle.Fill, BorderStyle = BorderStyle.None, IntegralHeight = false };
    readonly ListBox findings = new() { Dock = DockStyle.Fill, BorderStyle = BorderStyle.None, IntegralHeight = false, DisplayMember = nameof(Finding.Label) };
    readonly PageCanvas canvas = new();
    readonly Label pageLabel = new() { AutoSize = true, TextAlign = ContentAlignment.MiddleCenter, Padding = new Padding(3, 8, 3, 0) };
    readonly Label exhibitCount = SmallLabel(), selection = SmallLabel(), queueCount = SmallLabel();
    readonly ComboBox privilege = Combo(), filter = Combo(), preset = Combo();
    readonly StatusStrip status = new() { SizingGrip = false };
    readonly ToolStripStatusLabel message = new() { Spring = true, TextAlign = ContentAlignment.MiddleLeft };
    readonly ToolStripStatusLabel licenseLabel = new() { IsLink = true };
    readonly Button draw, preview, approve;
    readonly Button dismiss, undoButton;
    Session session = new();
    /// <summary>
    /// Each undo or redo entry is one step: the findings lists of the exhibits that step changed,
    /// restored as a group.
    /// </summary>
    readonly Stack<List<(Exhibit Document, List<Finding> Findings)>> undo = new(), redo = new();
    /// <summary>
    /// A zero-based page index within the selected exhibit. The page label adds one for display.
    /// </summary>
    int page;
    /// <summary>
    /// `busy` is set while Run is in progress. `updating` suppresses change handlers during
    /// programmatic list edits. `dirty` marks unsaved changes for the title and for MayLeave.
    /// </summary>
    bool busy, updating, dirty;
    string? matterPath;
    static readonly Color Navy = Color.FromArgb(25, 46, 68), Ink = Color.FromArgb(34, 49, 62), Muted = Color.FromArgb(83, 99, 111), Paper = Color.FromArgb(248, 250, 251);
    const string ExhibitFilter = "Supported exhibits|*.pdf;*.png;*.jpg;*.jpeg;*.tif;*.tiff;*.bmp;*.eml;*.mbox;*.msg;*.doc;*.docx;*.xls;*.xlsx|All files|*.*";
    const string MatterFilter = "Windows redaction matter (*.lrwmatter)|*.lrwmatter";
    /// <summary>
    /// The findings queue and Export compare against these strings literally, so "Withhold in full"
    /// must keep this exact text.
    /// </summary>
    static readonly string[] Designations = ["Responsive", "Attorney-client privilege", "Attorney work product", "Confidential / trade secret", "FOIA exempt", "Withhold in full"];
    /// <summary>
    /// Doc and Current come from the list selections, so changing a selection changes them.
    /// </summary>
    Exhibit? Doc => exhibits.SelectedItem as Exhibit;
    Finding? Current => findings.SelectedItem as Finding;

    internal Workbench(string[] files)
    {
        Text = "Legal Redaction"; Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath)!; Font = new("Segoe UI", 9.5f); ForeColor = Ink; BackColor = Color.White;
        StartPosition = FormStartPosition.CenterScreen; MinimumSize = new(920, 580); ClientSize = new(1230, 758); AutoScaleMode = AutoScaleMode.Dpi;
        AllowDrop = true; KeyPreview = true;
        // Buttons that other methods enable or relabel are created before the layout builders,
        // which place them.
        draw = Button("Draw box", () => Mode(!canvas.DrawMode, false));
        preview = Button("Burn preview", () => Mode(false, !canvas.BurnPreview));
        approve = Button("Approve", () => Decide(Decision.Approved), primary: true);
        dismiss = Button("Keep visible", () => Decide(Decision.Dismissed));
        undoButton = Button("Undo", () => History(undo, redo));
        BuildMenus(); BuildWelcome(); BuildWorkspace();
        // Both panels fill the shell. RefreshExhibits chooses between them by toggling Visible.
        shell.Controls.Add(workspace); shell.Controls.Add(welcome);
        headerActions.Controls.Add(Button("Add exhibits…", AddFiles));
        headerActions.Controls.Add(Button("Export production…", Export, primary: true));
        Panel header = new() { Dock = DockStyle.Top, Height = 64, BackColor = Navy };
        header.Controls.Add(new Label { Text = "Legal Redaction", Font = new("Georgia", 21), ForeColor = Color.White, TextAlign = ContentAlignment.MiddleLeft, Dock = DockStyle.Fill, Padding = new(20, 0, 0, 0) });
        header.Controls.Add(headerActions);
        status.Items.AddRange(new ToolStripItem[] { message, licenseLabel });
        licenseLabel.Click += (_, _) => ShowLicense();
        // In WinForms docking, controls added later claim their edge first. The menu therefore
        // sits above the header, the status strip takes the bottom, and the shell fills what is
        // left.
        Controls.Add(shell); Controls.Add(header); Controls.Add(menu); Controls.Add(status); MainMenuStrip = menu;
        // A drop is accepted only for files and only while no operation is running.
        DragEnter += (_, e) => e.Effect = !busy && (e.Data?.GetDataPresent(DataFormats.FileDrop) ?? false) ? DragDropEffects.Copy : DragDropEffects.None;
        DragDrop += (_, e) => { if (!busy && e.Data?.GetData(DataFormats.FileDrop) is string[] dropped) OpenPaths(dropped); };
        // Command-line files are opened once the window is shown, so the import progress is
        // visible.
        Shown += (_, _) => { if (files.Length > 0) OpenPaths(files); };
        // Closing is blocked while an operation runs, or when the user cancels the save prompt.
        FormClosing += (_, e) => { if (busy || !MayLeave()) e.Cancel = true; };
        // The page is released before the session is disposed, in the same order as
        // ReplaceSession.
        FormClosed += (_, _) => { canvas.LoadPage(""); session.Dispose(); };
        // The first refresh shows the welcome card, because the new session starts with no
        // exhibits.
        RefreshExhibits(); RefreshLicense(); SetStatus("Ready");
    }
    static ComboBox Combo() => new() { DropDownStyle = ComboBoxStyle.DropDownList, Dock = DockStyle.Fill, IntegralHeight = true };
    static Label SmallLabel() => new() { Dock = DockStyle.Fill, ForeColor = Muted, TextAlign = ContentAlignment.MiddleLeft, AutoEllipsis = true };
    static Label Heading(string title) => new() { Text = title, Font = new("Segoe UI Semibold", 13), Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft };
    /// <summary>
    /// Makes a flat button that calls the action on click. Primary buttons get a filled colour and
    /// a border to match.
    /// </summary>
    static Button Button(string title, Action action, bool primary = false)
    {
        Button button = new() { Text = title, AutoSize = true, Height = 32, MinimumSize = new(0, 32), FlatStyle = FlatStyle.Flat, Padding = new(6, 0, 6, 0), BackColor = primary ? Color.FromArgb(24, 101, 88) : Color.White, ForeColor = primary ? Color.White : Ink, Cursor = Cursors.Hand, UseVisualStyleBackColor = false, Margin = new(2) };
        button.FlatAppearance.BorderColor = primary ? button.BackColor : Color.FromArgb(194, 205, 210);
        button.Click += (_, _) => action();
        return button;
    }

    /// <summary>
    /// Builds the File, Review and Tools menus. Each command goes through Item, so it is ignored
    /// while busy.
    /// </summary>
    void BuildMenus()
    {
        ToolStripMenuItem Group(string text) { ToolStripMenuItem item = new(text); menu.Items.Add(item); return item; }
        ToolStripMenuItem file = Group("&File");
        Item(file, "New matter", NewMatter, Keys.Control | Keys.N);
        Item(file, "Add exhibits…", AddFiles, Keys.Control | Keys.O);
        Item(file, "Add folder…", AddFolder);
        Item(file, "Intake receipt…", ShowReceipt);
        Item(file, "Open saved matter…", OpenDialog, Keys.Control | Keys.Shift | Keys.O);
        Item(file, "Save matter…", () => Save(false), Keys.Control | Keys.S);
        Item(file, "Save matter as…", () => Save(true), Keys.Control | Keys.Shift | Keys.S);
        Item(file, "Remove selected exhibit", Remove);
        Item(file, "Export production…", Export, Keys.Control | Keys.E);
        ToolStripMenuItem review = Group("&Review");
        Item(review, "Undo review change", () => History(undo, redo), Keys.Control | Keys.Z);
        Item(review, "Redo review change", () => History(redo, undo), Keys.Control | Keys.Y);
        Item(review, "Approve selected finding", () => Decide(Decision.Approved));
        Item(review, "Keep selected finding visible", () => Decide(Decision.Dismissed));
        Item(review, "Court Filing Mode (Federal Rule 5.2)…", CourtMode);
        Item(review, "Reason label on selected box…", EditReason);
        Item(review, "Partial redaction…", EditTreatment);
        Item(review, "Draw a box", () => Mode(true, false));
        Item(review, "Select or resize a box", () => Mode(false, false));
        Item(review, "Redact full page", FullPage);
        Item(review, "Repeat selected box on every page", RepeatBox);
        Item(review, "Keep only selected region on this page", Inverse);
        Item(review, "Redact a term across this matter…", MatterTerm);
        Item(review, "Edit watchlist…", Watchlist);
        ToolStripMenuItem tools = Group("&Tools");
        Item(tools, "Check outgoing folder…", () => CheckPackage(false));
        Item(tools, "Check outgoing ZIP…", () => CheckPackage(true));
        Item(tools, "Inspect an external PDF…", Inspect);
        Item(tools, "Offline license…", ShowLicense);
        // This help text is written separately from ProcessCmdKey. A change to the shortcuts there
        // must be repeated here.
        Item(tools, "Keyboard shortcuts", () => MessageBox.Show(this, "A or Enter    Approve\nX    Keep selected finding visible\nJ / K    Next / previous finding\nN    Next exhibit\nR    Draw a box\nV or Esc    Select and move boxes\nB    Burn preview\nShift+F    Redact full page\nCtrl+Z / Ctrl+Y    Undo / redo", "Review shortcuts", MessageBoxButtons.OK, MessageBoxIcon.Information));
    }

    /// <summary>
    /// Builds the card shown while the matter has no exhibits. It has entry points for import,
    /// opening a saved matter and the sample, plus the detection preset.
    /// </summary>
    void BuildWelcome()
    {
        TableLayoutPanel card = new() { Size = new(600, 310), Padding = new(30), BackColor = Color.White, ColumnCount = 1, RowCount = 6 };
        // There is one fixed row height per control added below, in the same order.
        foreach (int height in new[] { 60, 50, 45, 24, 40, 31 }) card.RowStyles.Add(new RowStyle(SizeType.Absolute, height));
        card.Controls.Add(new Label { Text = "Open a matter", Font = new("Georgia", 25), Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft });
        card.Controls.Add(new Label { Text = "Drop exhibits or a folder here to begin reviewing PDFs, scanned images and email on this computer.", Dock = DockStyle.Fill, ForeColor = Muted });
        FlowLayoutPanel actions = new() { Dock = DockStyle.Fill };
        actions.Controls.Add(Button("Add exhibits…", AddFiles, primary: true));
        actions.Controls.Add(Button("Open saved matter…", OpenDialog));
        actions.Controls.Add(Button("Try sample exhibit", Sample));
        card.Controls.Add(actions);
        card.Controls.Add(new Label { Text = "Detection preset", Dock = DockStyle.Fill, ForeColor = Muted });
        // Choosing a preset writes it to the matter and marks it unsaved. RefreshExhibits sets the
        // combo under `updating`, so syncing does not count as an edit.
        preset.Items.AddRange([.. Detection.Presets.Keys]); preset.SelectedIndexChanged += (_, _) => { if (!updating && preset.SelectedItem is string value) { session.Matter.Preset = value; Mark(); } }; 
        card.Controls.Add(preset);
        LinkLabel inspect = new() { Text = "Check what the other side sent you…", Dock = DockStyle.Fill, TextAlign = ContentAlignment.TopLeft };
        inspect.LinkClicked += (_, _) => Inspect();
        card.Controls.Add(inspect);
        welcome.Controls.Add(card);
        // Keeps the card centred. Math.Max pins it to the top-left when the window is smaller than
        // the card.
        void Center() => card.Location = new(Math.Max(0, (welcome.Width - card.Width) / 2), Math.Max(0, (welcome.Height - card.Height) / 2));
        welcome.Resize += (_, _) => Center(); Center();
    }

    /// <summary>
    /// Makes a single-column table with one row style per tuple. Controls added to it fill the rows
    /// in order.
    /// </summary>
    static TableLayoutPanel Column(int padding, params (SizeType Type, float Height)[] rows)
    {
        TableLayoutPanel panel = new() { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = rows.Length, Padding = new(padding), BackColor = Color.White, Margin = Padding.Empty }; panel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        foreach ((SizeType type, float height) in rows) panel.RowStyles.Add(new RowStyle(type, height));
        return panel;
    }

    /// <summary>
    /// Lays out the three workspace columns and wires selection, filter, privilege and canvas
    /// events to the action methods.
    /// </summary>
    void BuildWorkspace()
    {
        TableLayoutPanel layout = new() { Dock = DockStyle.Fill, ColumnCount = 3, RowCount = 1, BackColor = Paper, Padding = Padding.Empty };
        layout.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 198));
        layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        layout.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 259));
        layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        TableLayoutPanel exhibitPanel = Column(12,
            (SizeType.Absolute, 32), (SizeType.Absolute, 31), (SizeType.Percent, 100), (SizeType.Absolute, 26), (SizeType.Absolute, 38), (SizeType.Absolute, 40));
        exhibitPanel.Controls.Add(Heading("Exhibits")); exhibitPanel.Controls.Add(exhibitCount); exhibitPanel.Controls.Add(exhibits);
        // The second line shows "Attachment" when the exhibit belongs to a family headed by
        // another exhibit, and its privilege designation otherwise.
        StyleRows(exhibits, item => { Exhibit document = (Exhibit)item; return (document.Name, $"{document.Pages.Count} page(s)   ·   {(document.Family != null && document.Family != document.Id ? "Attachment" : document.Privilege)}"); });
        exhibitPanel.Controls.Add(new Label { Text = "Privilege designation", Dock = DockStyle.Fill, TextAlign = ContentAlignment.BottomLeft });
        privilege.Items.AddRange(Designations); exhibitPanel.Controls.Add(privilege);
        exhibitPanel.Controls.Add(Button("Edit watchlist…", Watchlist));
        TableLayoutPanel center = Column(0, (SizeType.Absolute, 46), (SizeType.Percent, 100), (SizeType.Absolute, 45));
        FlowLayoutPanel bar = new() { Dock = DockStyle.Fill, WrapContents = false, BackColor = Paper, Padding = new(5, 3, 0, 0) };
        bar.Controls.Add(draw); bar.Controls.Add(preview); bar.Controls.Add(undoButton);
        FlowLayoutPanel navigation = new() { Dock = DockStyle.Fill, WrapContents = false, BackColor = Paper, Padding = new(4, 2, 0, 0) };
        navigation.Controls.Add(Button("‹", () => GoPage(page - 1)));
        navigation.Controls.Add(pageLabel); 
        navigation.Controls.Add(Button("›", () => GoPage(page + 1)));
        navigation.Controls.Add(Button("−", () => canvas.Zoom(.8)));
        navigation.Controls.Add(Button("+", () => canvas.Zoom(1.25)));
        navigation.Controls.Add(Button("Fit", () => canvas.Zoom(0)));
        center.Controls.Add(bar); center.Controls.Add(canvas); center.Controls.Add(navigation);
        TableLayoutPanel reviewPanel = Column(12,
            (SizeType.Absolute, 32), (SizeType.Absolute, 31), (SizeType.Absolute, 37), (SizeType.Percent, 100), (SizeType.Absolute, 51), (SizeType.Absolute, 42));
        reviewPanel.Controls.Add(Heading("Review findings")); reviewPanel.Controls.Add(queueCount);
        // Entries after the first must match Decision names, because RefreshQueue compares them
        // with Status.ToString().
        filter.Items.AddRange(["All findings", "Pending", "Approved", "Dismissed"]); filter.SelectedIndex = 0;
        reviewPanel.Controls.Add(filter);
        reviewPanel.Controls.Add(findings); reviewPanel.Controls.Add(selection);
        StyleRows(findings, item => { Finding finding = (Finding)item; return (finding.Category, $"Page {finding.Page + 1}   ·   {finding.Status}"); });
        FlowLayoutPanel actionsRow = new() { Dock = DockStyle.Fill, WrapContents = false };
        actionsRow.Controls.Add(approve); actionsRow.Controls.Add(dismiss);
        reviewPanel.Controls.Add(actionsRow);
        layout.Controls.Add(exhibitPanel); layout.Controls.Add(center); layout.Controls.Add(reviewPanel);
        workspace.Controls.Add(layout);
        // Picking another exhibit by hand starts it at its first page.
        exhibits.SelectedIndexChanged += (_, _) => { if (!updating) { page = 0; RefreshDoc(); } };
        filter.SelectedIndexChanged += (_, _) => { if (!updating) RefreshQueue(); };
        findings.SelectedIndexChanged += (_, _) => { if (!updating) { if (Current != null) page = Current.Page; Render(); } };
        privilege.SelectedIndexChanged += (_, _) => { if (!updating && Doc != null && privilege.SelectedItem is string value) { Doc.Privilege = value; Mark(); } };
        // If the clicked box is hidden by the filter, the filter is reset to all findings and the
        // search is repeated. The reset itself rebuilds the queue through the filter's change
        // handler.
        canvas.Picked += id => { if (!FindVisible(id)) { filter.SelectedIndex = 0; FindVisible(id); } };
        canvas.KeepVisibleRequested += KeepVisible;
        canvas.BoxDrawn += box => AddManual(box);
        // Writes a moved or resized box into this exhibit and the matching exhibits, as one undo
        // step. It does nothing when the finding no longer exists.
        canvas.Changed += (id, box) =>
        { if (Doc == null) return; int index = Doc.Findings.FindIndex(f => f.Id == id); if (index < 0) return;
            Finding old = Doc.Findings[index];
            Exhibit[] linked = session.Matter.Exhibits.Where(d => DuplicateReview.Same(d, Doc)).ToArray();
            Checkpoint(linked);
            foreach (Exhibit copy in linked)
                DuplicateReview.Put(copy, old, old with { Box = box }); Mark(); RefreshQueue(id); };
    }

    /// <summary>
    /// Draws each list row at 48 pixels high: a bold-coloured title in the top half and a muted
    /// detail line in the bottom half. The selected row gets a tinted background and a green bar at
    /// its left edge.
    /// </summary>
    static void StyleRows(ListBox list, Func<object, (string Title, string Detail)> describe)
    {
        list.DrawMode = DrawMode.OwnerDrawFixed; list.ItemHeight = 48;
        list.DrawItem += (_, e) =>
        {
            // The index is checked because DrawItem can be raised with -1 or with a stale index
            // while the list is being rebuilt.
            if (e.Index < 0 || e.Index >= list.Items.Count) return;
            bool selected = e.State.HasFlag(DrawItemState.Selected);
            using SolidBrush background = new(selected ? Color.FromArgb(225, 239, 235) : Color.White);
            e.Graphics.FillRectangle(background, e.Bounds);
            if (selected) e.Graphics.FillRectangle(Brushes.SeaGreen, e.Bounds.X, e.Bounds.Y + 4, 3, e.Bounds.Height - 8);
            (string title, string detail) = describe(list.Items[e.Index]);
            // The title is inset 7 pixels on each side and aligned to the bottom of the upper
            // half, so it sits just above the detail line.
            Rectangle titleBounds = Rectangle.Inflate(e.Bounds, -7, 0); titleBounds.Height = e.Bounds.Height / 2;
            Rectangle detailBounds = titleBounds; detailBounds.Offset(0, titleBounds.Height);
            TextRenderer.DrawText(e.Graphics, title, list.Font, titleBounds, Ink, TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.Bottom);
            TextRenderer.DrawText(e.Graphics, detail, list.Font, detailBounds, Muted, TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine);
            if (list.Focused && selected) e.DrawFocusRectangle();
        };
    }
}
