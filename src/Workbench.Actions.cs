/*
 * Drives the review window's actions: importing exhibits, moving through pages and findings,
 * recording review decisions, bulk redaction tools, saving and opening matters, and export and
 * delivery checks. Every change to findings goes through Checkpoint first, which pushes list
 * snapshots for the affected exhibits onto the undo stack. RefreshExhibits, RefreshDoc,
 * RefreshQueue and Render are chained in that order, each calling the next, so calling one
 * refreshes everything below it. Long operations go through Run, which holds the busy flag and
 * disables the window. While `updating` is set, the list and combo change handlers skip their
 * reactions to programmatic changes.
 */
using System.Diagnostics;
using System.Text.RegularExpressions;

namespace LegalRedaction;
sealed partial class Workbench
{
    /// <summary>
    /// The two leading spaces pad the text away from the status strip's left edge.
    /// </summary>
    void SetStatus(string text) => message.Text = "  " + text;
    /// <summary>
    /// Any edit to the matter goes through here, so the title's " *" marker shows there are unsaved
    /// changes.
    /// </summary>
    void Mark() { dirty = true; UpdateTitle(); }
    void UpdateTitle() => Text = (matterPath == null ? "Untitled matter" : Path.GetFileNameWithoutExtension(matterPath)) + (dirty ? " *" : "") + "  ·  Legal Redaction";
    /// <summary>
    /// Falls back to the evaluation text when no installed license is found.
    /// </summary>
    void RefreshLicense() => licenseLabel.Text = License.Installed()?.FirmName ?? "Evaluation mode";
    void Error(Exception e) => MessageBox.Show(this, e.Message, "Legal Redaction", MessageBoxButtons.OK, MessageBoxIcon.Warning);
    /// <summary>
    /// Runs one long operation at a time; a second call while busy returns at once without running
    /// its work. The work receives a reporter that updates the status text while it runs.
    /// </summary>
    async Task Run(string label, Func<Action<string>, Task> work)
    {
        if (busy) return;
        // Every top-level control except the status strip is disabled, so the menu, header and
        // lists cannot start a second operation while this one runs.
        busy = true; foreach (Control control in Controls) if (control != status) control.Enabled = false; UseWaitCursor = true; SetStatus(label);
        // Progress<T> posts each report back to the UI thread's synchronization context, so the
        // work may report from a worker thread. The busy check drops reports that arrive after the
        // finally block has run, so they cannot overwrite the final status.
        Progress<string> progress = new(value => { if (busy) SetStatus(value); });
        // An exception from the work is caught here and shown in a warning box. The finally block
        // re-enables the controls whether the work finished or failed.
        try { await work(((IProgress<string>)progress).Report); }
        catch (Exception e) { SetStatus("Operation did not complete"); Error(e); }
        finally { UseWaitCursor = false; foreach (Control control in Controls) control.Enabled = true; busy = false; }
    }
    /// <summary>
    /// Rebuilds the exhibit list and then refreshes the findings queue and canvas below it. When no
    /// exhibit is given, it tries to keep the current one selected.
    /// </summary>
    void RefreshExhibits(Exhibit? select = null)
    {
        // Doc is read before the list is cleared, so it still names the exhibit that was selected.
        select ??= Doc;
        // `updating` keeps the exhibit and preset change handlers from firing while the list is
        // rebuilt. If those handlers ran, they would reset the page and write the preset back into
        // the matter.
        updating = true; exhibits.BeginUpdate(); exhibits.Items.Clear(); exhibits.Items.AddRange([.. session.Matter.Exhibits]);
        // IndexOf returns -1 when the wanted exhibit is gone, for example right after Remove, and
        // Math.Max turns that into the first row.
        if (exhibits.Items.Count > 0) exhibits.SelectedIndex = Math.Max(0, select == null ? 0 : exhibits.Items.IndexOf(select));
        exhibits.EndUpdate(); preset.SelectedItem = session.Matter.Preset; updating = false;
        // With no exhibits, the welcome card is shown in place of the workspace and the header
        // buttons.
        exhibitCount.Text = $"{exhibits.Items.Count} in this matter"; welcome.Visible = exhibits.Items.Count == 0; workspace.Visible = headerActions.Visible = exhibits.Items.Count > 0;
        // Page 0 is forced here because the handler that normally resets the page was suppressed
        // by `updating`.
        page = 0; RefreshDoc(); UpdateTitle();
    }
    /// <summary>
    /// Syncs the privilege combo to the selected exhibit, or clears it when there is none, without
    /// firing its change handler. Then it rebuilds the queue.
    /// </summary>
    void RefreshDoc()
    {
        updating = true; privilege.SelectedItem = Doc?.Privilege; updating = false; RefreshQueue();
    }
    /// <summary>
    /// Selects the row whose finding has this id and returns true. It returns false when the
    /// current filter hides that finding. Changing SelectedIndex here fires the list's change
    /// handler unless `updating` is set.
    /// </summary>
    bool FindVisible(Guid id) { for (int i = 0; i < findings.Items.Count; i++) if (((Finding)findings.Items[i]).Id == id) { findings.SelectedIndex = i; return true; } return false; }
    /// <summary>
    /// Rebuilds the findings list for the selected exhibit under the current filter. It then picks
    /// a row and calls Render.
    /// </summary>
    void RefreshQueue(Guid? select = null)
    {
        updating = true; findings.BeginUpdate(); findings.Items.Clear();
        if (Doc != null)
        {
            // Filter index 0 ("All findings") shows everything. The other entries match on the
            // status name as text, so the filter items must spell the Decision values exactly.
            // Rows are sorted in reading order: by page, then top to bottom, then left to right.
            Finding[] visible = Doc.Findings.Where(f => filter.SelectedIndex <= 0 || f.Status.ToString() == filter.Text).OrderBy(f => f.Page).ThenBy(f => f.Box.Y).ThenBy(f => f.Box.X).ToArray();
            findings.Items.AddRange(visible);
            // If the requested id is filtered out, or none was asked for, the code looks on the
            // current page for the first pending finding, and failing that the first finding of
            // any status.
            if (select == null || !FindVisible(select.Value))
            {
                Finding? next = visible.FirstOrDefault(f => f.Page == page && f.Status == Decision.Pending) ?? visible.FirstOrDefault(f => f.Page == page);
                if (next != null) findings.SelectedItem = next;
            }
            // The shown page follows the selected finding, so selecting a finding on another page
            // also turns the page.
            if (Current != null) page = Current.Page;
            // These counts cover all of the exhibit's findings, not just the rows the filter
            // shows.
            queueCount.Text = $"{Doc.Findings.Count(f => f.Status == Decision.Pending)} pending  ·  {Doc.Findings.Count(f => f.Status == Decision.Approved)} approved";
        }
        findings.EndUpdate(); updating = false; Render();
    }
    /// <summary>
    /// Draws the current page with its findings and the selected one highlighted. It also updates
    /// the page label, the status line and the selection summary, and enables the action buttons
    /// that apply.
    /// </summary>
    void Render()
    {
        Exhibit? doc = Doc; Finding? finding = Current;
        canvas.Findings = doc?.Findings.Where(f => f.Page == page).ToList() ?? [];
        canvas.Selected = finding?.Id;
        // An empty path makes the canvas show no page when there is no exhibit.
        canvas.LoadPage(doc == null ? "" : session.PagePath(doc, page));
        pageLabel.Text = doc == null ? "" : $"{page + 1} / {doc.Pages.Count}";
        // While busy the status line belongs to Run's progress text, so it is not overwritten
        // here.
        if (doc != null && !busy) SetStatus($"{doc.Name}   ·   Page {page + 1}   ·   {doc.Pages[page].TextSource}");
        if (finding == null) selection.Text = "Select a finding or draw a box on the page.";
        else
        {
            // Masks the term in the summary. Terms shorter than 5 characters are all bullets:
            // "Ann" shows as "•••". Longer terms keep two characters at each end: "Smith" shows as
            // "Sm•••th".
            string displayed = finding.Term.Length < 5 ? new('•', finding.Term.Length) : finding.Term[..2] + "•••" + finding.Term[^2..];
            selection.Text = $"{finding.Category}  {displayed}  {Partial.Token(finding)}\nPage {finding.Page + 1}   ·   {finding.Status}";
        }
        // Dismiss is disabled for a finding that is already dismissed, which is the same case
        // Decide ignores.
        approve.Enabled = finding != null; dismiss.Enabled = finding != null && finding.Status != Decision.Dismissed; undoButton.Enabled = undo.Count > 0;
        canvas.Invalidate();
    }
    /// <summary>
    /// Out-of-range requests, such as "‹" on the first page, are ignored.
    /// </summary>
    void GoPage(int index) { if (Doc != null && index >= 0 && index < Doc.Pages.Count) { page = index; RefreshQueue(); } }
    /// <summary>
    /// Sets the canvas's draw and burn-preview modes together. The button captions get a check mark
    /// while their mode is on.
    /// </summary>
    void Mode(bool drawing, bool burning)
    {
        canvas.DrawMode = drawing; canvas.BurnPreview = burning; draw.Text = drawing ? "✓ Draw box" : "Draw box"; preview.Text = burning ? "✓ Burn preview" : "Burn preview";
        canvas.Invalidate();
    }
    /// <summary>
    /// Saves the current findings of each given exhibit as one undo step. The list is copied, and
    /// the edits in these files swap entries for `with` copies instead of changing them, so the
    /// copy keeps the earlier state. Any new change makes the redo history invalid, so it is
    /// cleared.
    /// </summary>
    void Checkpoint(params Exhibit[] docs)
    {
        undo.Push([.. docs.Select(d => (d, new List<Finding>(d.Findings)))]);
        redo.Clear();
    }
    /// <summary>
    /// Serves both undo and redo by swapping the two stacks. It does nothing when the source stack
    /// is empty.
    /// </summary>
    void History(Stack<List<(Exhibit Document, List<Finding> Findings)>> from, Stack<List<(Exhibit Document, List<Finding> Findings)>> to)
    {
        if (!from.TryPop(out List<(Exhibit Document, List<Finding> Findings)>? snapshot)) return;
        // The current state of the same exhibits goes onto the opposite stack before they are
        // restored, so that stack can reverse this step.
        to.Push([.. snapshot.Select(p => (p.Document, new List<Finding>(p.Document.Findings)))]);
        foreach ((Exhibit document, List<Finding> findings) in snapshot) document.Findings = findings;
        RefreshQueue();
        Mark();
    }
    /// <summary>
    /// Applies an approve or dismiss decision to the given finding, or to the selected one, and to
    /// its copies in matching exhibits. Dismissing a finding that is already dismissed is a no-op.
    /// Re-approving still records an undo step.
    /// </summary>
    void Decide(Decision decision, Finding? target = null)
    { Finding? finding = target ?? Current; if (Doc == null || finding == null || decision == Decision.Dismissed && finding.Status == decision) return;
        Exhibit[] linked = session.Matter.Exhibits.Where(d => DuplicateReview.Same(d, Doc)).ToArray();
        Checkpoint(linked);
        // The next pending finding is taken from the rows as they are shown now, before the queue
        // is rebuilt. The search starts just after the decided row and wraps around to the top:
        // with rows a, b, c and b decided, it looks at c and then a.
        List<Finding> visible = findings.Items.Cast<Finding>().ToList(); int index = visible.IndexOf(finding);
        Finding? next = visible.Skip(index + 1).Concat(visible.Take(index)).FirstOrDefault(x => x.Status == Decision.Pending);
        foreach (Exhibit copy in linked) DuplicateReview.Put(copy, finding, finding with { Status = decision });
        // Selection priority: an explicit target keeps its own row, as the canvas's keep-visible
        // request needs. Otherwise the next pending finding is selected, and failing that the same
        // finding.
        RefreshQueue(target?.Id ?? next?.Id ?? finding.Id); Mark();
        if (decision == Decision.Dismissed) SetStatus(linked.Length > 1 ? $"Box removed in {linked.Length} matching exhibits. Undo with Ctrl+Z." : "Box removed. Undo with Ctrl+Z.");
    }
    /// <summary>
    /// Adds an approved box drawn by hand on the current page, and copies it into the matching
    /// exhibits.
    /// </summary>
    void AddManual(Box box)
    {
        if (Doc == null) return;
        Exhibit[] linked = session.Matter.Exhibits.Where(d => DuplicateReview.Same(d, Doc)).ToArray();
        Checkpoint(linked);
        Finding finding = new(page, box, "Manual box", "", Decision.Approved);
        Doc.Findings.Add(finding);
        foreach (Exhibit copy in linked.Where(copy => copy != Doc)) DuplicateReview.Put(copy, finding, finding);
        // The filter is reset to all findings so the new approved box is shown even when the
        // filter was set to Pending.
        filter.SelectedIndex = 0; RefreshQueue(finding.Id); Mark();
    }
    /// <summary>
    /// Box coordinates are fractions of the page, as Inverse's complement arithmetic shows, so
    /// (0,0,1,1) covers the whole current page.
    /// </summary>
    void FullPage() => AddManual(new(0, 0, 1, 1));
    /// <summary>
    /// Approves the selected box on its own page and copies it as an approved box to every other
    /// page of this exhibit. A page that already has an approved box at the same place is skipped,
    /// so repeating twice adds no duplicates. Only this exhibit is checkpointed and changed.
    /// </summary>
    void RepeatBox()
    {
        if (Doc == null || Current == null) return;
        Finding source = Current;
        Checkpoint(Doc);
        for (int p = 0; p < Doc.Pages.Count; p++)
        {
            if (p == source.Page) Doc.Findings[Doc.Findings.IndexOf(source)] = source with { Status = Decision.Approved };
            else if (!Doc.Findings.Any(f => f.Page == p && f.Box == source.Box && f.Status == Decision.Approved)) Doc.Findings.Add(new(p, source.Box, "Repeated box", "", Decision.Approved));
        }
        RefreshQueue(source.Id); Mark();
    }
    /// <summary>
    /// Leaves only the selected region visible. The selected finding is dismissed, and approved
    /// boxes are added over everything else on the page.
    /// </summary>
    void Inverse()
    {
        if (Doc == null || Current == null) return;
        Finding source = Current; Box b = source.Box;
        Checkpoint(Doc);
        Doc.Findings[Doc.Findings.IndexOf(source)] = source with { Status = Decision.Dismissed };
        // These are the strips above and below the box across the full width, and the strips to
        // its left and right within the box's height. Valid drops strips of zero size. For a box
        // at (0.2,0.3) sized 0.5×0.4, the strips are (0,0,1,0.3), (0,0.7,1,0.3), (0,0.3,0.2,0.4)
        // and (0.7,0.3,0.3,0.4).
        foreach (Box covered in new[] { new Box(0,0,1,b.Y), new Box(0,b.Y+b.H,1,1-b.Y-b.H), new Box(0,b.Y,b.X,b.H), new Box(b.X+b.W,b.Y,1-b.X-b.W,b.H) }.Where(r => r.Valid)) Doc.Findings.Add(new(page, covered, "Inverse box", "", Decision.Approved));
        RefreshQueue(); Mark();
    }
    /// <summary>
    /// Asks for a term and approves every hit for it in every exhibit of the matter, as a single
    /// undo step.
    /// </summary>
    void MatterTerm()
    {
        if (Doc == null) return;
        string? term = Dialogs.Input(this, "Matter-wide redaction", "Approve a box at each indexed occurrence of this term.", Current?.Term ?? "");
        if (string.IsNullOrWhiteSpace(term)) return;
        List<Exhibit> documents = session.Matter.Exhibits;
        Checkpoint([.. documents]);
        int changed = 0;
        foreach (Exhibit document in documents)
            foreach (Finding hit in Detection.Term(document, term))
            {
                // A hit matches an existing finding on page, box and term, ignoring case. A match
                // is approved where it is; otherwise the hit is added as a new approved finding.
                int at = document.Findings.FindIndex(f => f.Page == hit.Page && f.Box == hit.Box && f.Term.Equals(hit.Term, StringComparison.OrdinalIgnoreCase));
                if (at < 0) document.Findings.Add(hit with { Status = Decision.Approved });
                else document.Findings[at] = document.Findings[at] with { Status = Decision.Approved };
                // The count includes hits that were already approved, so it is the number of
                // occurrences and not the number of findings that changed.
                changed++;
            }
        Mark(); RefreshQueue();
        SetStatus($"{changed} indexed occurrence(s) approved across the matter");
    }
    /// <summary>
    /// Replaces the watchlist and re-runs it on every exhibit. Decided watchlist findings are kept.
    /// </summary>
    void Watchlist()
    {
        string? value = Dialogs.Input(this, "Matter watchlist", "Enter one name, firm, domain or term per line. Existing review decisions are kept.",
            string.Join(Environment.NewLine, session.Matter.Watchlist), multiline: true);
        if (value == null) return;
        // The list is built from one entry per line, with blank lines dropped and duplicates
        // removed ignoring case; for example "Acme" and "ACME" become one entry.
        session.Matter.Watchlist = value.Split(['\n', '\r'], StringSplitOptions.RemoveEmptyEntries).Select(s => s.Trim()).Where(s => s.Length > 0).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        foreach (Exhibit document in session.Matter.Exhibits)
        {
            // Only pending watchlist findings are removed, so approvals and dismissals survive the
            // edit. A new hit is skipped when a watchlist finding already sits at the same page
            // and box.
            document.Findings.RemoveAll(f => f.Category == "Watchlist" && f.Status == Decision.Pending);
            foreach (string term in session.Matter.Watchlist)
                foreach (Finding hit in Detection.Term(document, term))
                    if (!document.Findings.Any(f => f.Page == hit.Page && f.Box == hit.Box && f.Category == "Watchlist"))
                        document.Findings.Add(hit with { Category = "Watchlist" });
        }
        // No checkpoint is taken for this rewrite, so the undo and redo histories are cleared
        // instead of left to restore findings from before it.
        undo.Clear(); redo.Clear(); RefreshQueue(); Mark();
    }
    /// <summary>
    /// Writes the embedded sample PDF into the session folder, replacing any earlier copy, and
    /// imports it like any other file.
    /// </summary>
    void Sample()
    {
        try
        {
            string path = Path.Combine(session.Root, "Sample witness intake.pdf");
            using (Stream source = typeof(Workbench).Assembly.GetManifestResourceStream("LegalRedaction.Fixtures.Sample.pdf")!)
            using (FileStream target = File.Create(path)) source.CopyTo(target);
            OpenPaths([path]);
        }
        catch (Exception e) { Error(e); }
    }
    void AddFiles()
    {
        using OpenFileDialog dialog = new() { Filter = ExhibitFilter, Multiselect = true, Title = "Add exhibits" };
        if (dialog.ShowDialog(this) == DialogResult.OK) OpenPaths(dialog.FileNames);
    }
    void AddFolder()
    {
        using FolderBrowserDialog dialog = new() { Description = "Add exhibits from a folder" };
        if (dialog.ShowDialog(this) == DialogResult.OK) OpenPaths([dialog.SelectedPath]);
    }
    /// <summary>
    /// Imports dropped, chosen or command-line paths. If the input is one .lrwmatter file, it opens
    /// that saved matter instead.
    /// </summary>
    async void OpenPaths(string[] paths)
    {
        if (busy) return;
        if (paths.Length == 1 && Path.GetExtension(paths[0]).Equals(".lrwmatter", StringComparison.OrdinalIgnoreCase))
        { OpenMatter(paths[0]); return; }
        await Run("Reading exhibits…", async progress =>
        {
            List<Exhibit> docs = []; List<IntakeRow> rows = [];
            // Discovery and import run on a worker thread. A file that fails is recorded as an
            // intake row with its classified error, and the loop moves on to the next file.
            await Task.Run(async () =>
            {
                foreach (string file in IntakeRow.Discover(paths, rows.Add))
                {
                    if (!Import.Extensions.Contains(Path.GetExtension(file).ToLowerInvariant())) { rows.Add(new(file, "Unsupported", "")); continue; }
                    progress("Reading " + Path.GetFileName(file));
                    try { List<IntakeRow> attachments = []; List<Exhibit> added = await Import.FileAsync(session, file, progress, attachments.Add); docs.AddRange(added); rows.Add(new(file, "Imported", $"{added.Count} exhibit(s)")); rows.AddRange(attachments); }
                    catch (Exception e) { rows.Add(new(file, IntakeRow.Classify(e), e.Message)); }
                }
            });
            // Inherit is called before the new exhibits join the matter, so it gets the existing
            // exhibits and the new ones as separate lists.
            DuplicateReview.Inherit(session.Matter.Exhibits, docs);
            session.Matter.Exhibits.AddRange(docs);
            // An earlier unresolved intake row is marked resolved when its path, compared ignoring
            // case, was imported this time.
            HashSet<string> imported = rows.Where(r => r.Outcome == "Imported").Select(r => r.Path).ToHashSet(StringComparer.OrdinalIgnoreCase);
            for (int i = 0; i < session.Matter.Intake.Count; i++)
            {
                IntakeRow old = session.Matter.Intake[i];
                if (old.Unresolved && imported.Contains(old.Path)) session.Matter.Intake[i] = old with { Outcome = "Resolved by re-import" };
            }
            session.Matter.Intake.AddRange(rows);
            Mark(); RefreshExhibits(docs.FirstOrDefault());
            // The receipt opens by itself only when this import left at least one unresolved row.
            int unresolved = rows.Count(r => r.Unresolved); SetStatus($"{docs.Count} exhibit(s) added · {unresolved} intake exception(s) · File > Intake receipt"); if (unresolved > 0) ShowReceipt();
        });
    }
    /// <summary>
    /// Shows every intake row in a modal window. From there an exclusion reason can be recorded on
    /// a non-imported row, or an unresolved file can be imported again.
    /// </summary>
    void ShowReceipt()
    {
        using Form window = new() { Text = "Intake receipt", Width = 900, Height = 480, StartPosition = FormStartPosition.CenterParent };
        ListBox list = new() { Dock = DockStyle.Fill, HorizontalScrollbar = true };
        // The list is reloaded after an edit so the row text reflects the changed exclusion.
        void Load() { list.Items.Clear(); list.Items.AddRange([.. session.Matter.Intake.Cast<object>()]); }
        Load();
        FlowLayoutPanel bar = new() { Dock = DockStyle.Bottom, Height = 44 };
        bar.Controls.Add(Button("Record exclusion…", () => { if (list.SelectedItem is IntakeRow row && row.Outcome != "Imported") { string? reason = Dialogs.Input(window, "Exclude from intake", "Reason for excluding this item", row.Exclusion ?? ""); if (!string.IsNullOrWhiteSpace(reason)) { row.Exclusion = reason.Trim(); Mark(); Load(); } } }));
        // Rows whose path contains " → " are not retried. OpenPaths is deferred with BeginInvoke
        // so it runs after this modal window has closed and the busy check no longer meets the
        // dialog's loop.
        bar.Controls.Add(Button("Retry selected file", () => { object? item = list.SelectedItem; if (item is IntakeRow row && row.Unresolved && !row.Path.Contains(" → ")) { window.Close(); BeginInvoke(() => OpenPaths([row.Path])); } }));
        bar.Controls.Add(Button("Close", window.Close));
        window.Controls.Add(list); window.Controls.Add(bar);
        window.ShowDialog(this);
    }
    /// <summary>
    /// Lets the reviewer choose how the selected finding is redacted, and optionally saves that
    /// choice as the default for its category.
    /// </summary>
    void EditTreatment()
    {
        if (Doc == null || Current is not { } finding) { SetStatus("Select a finding to choose a treatment"); return; }
        using Form window = new() { Text = "Redaction treatment", ClientSize = new(465, 205), StartPosition = FormStartPosition.CenterParent };
        ListBox choices = new() { Dock = DockStyle.Fill };
        // Full is always offered. The other treatments are offered only when Partial.Token
        // produces a retained token for this finding.
        List<Treatment> available = [.. Enum.GetValues<Treatment>().Where(t => t == Treatment.Full || Partial.Token(finding with { Treatment = t }) != null)];
        foreach (Treatment treatment in available)
        {
            string? token = Partial.Token(finding with { Treatment = treatment });
            choices.Items.Add(token == null ? "Full redaction" : $"{treatment}   ·   retain {token}");
        }
        // If the current treatment is not in the list, IndexOf gives -1 and the first entry, Full,
        // is selected.
        choices.SelectedIndex = Math.Max(0, available.IndexOf(finding.Treatment));
        CheckBox remember = new() { Dock = DockStyle.Bottom, Height = 32, Text = "Use for future " + finding.Category + " findings on this PC" };
        Button apply = Button("Apply for review", () => window.DialogResult = DialogResult.OK, primary: true); apply.Dock = DockStyle.Bottom;
        window.Controls.Add(choices); window.Controls.Add(remember); window.Controls.Add(apply);
        if (window.ShowDialog(this) != DialogResult.OK) return;
        // Changing the treatment sends the finding back to pending, so it must be approved again.
        Finding revised = finding with { Treatment = available[choices.SelectedIndex], Status = Decision.Pending };
        if (remember.Checked) Partial.SetTemplate(revised);
        Checkpoint(Doc); Doc.Findings[Doc.Findings.IndexOf(finding)] = revised;
        Mark(); RefreshQueue(finding.Id);
    }
    /// <summary>
    /// Sets or clears the label burned onto the selected box. Null means the dialog was cancelled;
    /// a blank entry clears the label, which gives solid black.
    /// </summary>
    void EditReason()
    {
        if (Doc is not { } doc || Current is not { } finding) return;
        string? label = Dialogs.Input(this, "Reason label", "Label to burn on this box, for example PII, Attorney-Client Privilege or FOIA (b)(6). Leave empty for solid black.", finding.ReasonLabel ?? "");
        if (label == null) return;
        // Labels longer than 60 characters, or containing control characters such as a line break,
        // are rejected without a change.
        if (label.Length > 60 || label.Any(char.IsControl)) { SetStatus("Use a reason label of up to 60 characters"); return; }
        Checkpoint(doc);
        doc.Findings[doc.Findings.IndexOf(finding)] = finding with { ReasonLabel = string.IsNullOrWhiteSpace(label) ? null : label, Status = Decision.Pending };
        Mark(); RefreshQueue(finding.Id);
    }
    /// <summary>
    /// Proposes names of minors found in the text, lets the user confirm them, then approves masked
    /// identifiers, dates of birth and the confirmed names in every exhibit.
    /// </summary>
    void CourtMode()
    {
        if (session.Matter.Exhibits.Count == 0) return;
        // Words on each line are joined with spaces and searched for a label such as "Minor child:
        // " or "minor's name =". The label part ignores case. The captured name must be two to
        // four capitalised words, so "Minor child: Jane Doe" yields "Jane Doe".
        IEnumerable<string> possibleNames = session.Matter.Exhibits.SelectMany(doc => doc.Pages).SelectMany(p => p.Lines)
            .SelectMany(line => Regex.Matches(string.Join(" ", line.Select(w => w.Text)), @"(?i:\bminor(?: child)?(?:'s)?(?: name)?\s*[:=]\s*)([A-Z][a-z'’-]+(?: [A-Z][a-z'’-]+){1,3})").Cast<Match>().Select(match => match.Groups[1].Value))
            .Distinct(StringComparer.OrdinalIgnoreCase);
        string? confirmed = Dialogs.Input(this, "Court Filing Mode · Federal Rule 5.2", "Confirm known minors below. Apply approves masks for identifiers, dates and these names. Existing approved boxes stay in place.", string.Join(Environment.NewLine, possibleNames), multiline: true);
        if (confirmed == null) return;
        // Split on '\n' only; trimming strips the '\r' left by CRLF line ends.
        string[] terms = confirmed.Split('\n').Select(s => s.Trim()).Where(s => s.Length > 0).ToArray();
        Checkpoint([.. session.Matter.Exhibits]);
        int applied = 0;
        // Findings come from a scan with a fresh Matter's settings, limited to the listed
        // identifier categories, followed by a term search for each confirmed name.
        foreach (Exhibit doc in session.Matter.Exhibits)
            foreach (Finding found in Detection.Scan(doc, new Matter()).Where(f => f.Category is "SSN" or "Bank / tax ID" or "Employer Identification Number (EIN)" or "Payment card" or "DOB").Concat(terms.SelectMany(term => Detection.Term(doc, term))))
            {
                int index = doc.Findings.FindIndex(g => g.Page == found.Page && g.Term.Equals(found.Term, StringComparison.OrdinalIgnoreCase) && g.Box == found.Box);
                // Findings already approved are left unchanged, as the dialog promises.
                if (index >= 0 && doc.Findings[index].Status == Decision.Approved) continue;
                // Dates of birth keep the year, "Matter term" findings keep the initials, and
                // everything else keeps the last four. When no token can be formed for that
                // treatment, the finding falls back to a full redaction.
                Finding revised = (index >= 0 ? doc.Findings[index] : found) with { Category = found.Category, Treatment = found.Category == "DOB" ? Treatment.BirthYear : found.Category == "Matter term" ? Treatment.Initials : Treatment.LastFour, Status = Decision.Approved };
                if (Partial.Token(revised) == null) revised = revised with { Treatment = Treatment.Full };
                if (index < 0) doc.Findings.Add(revised); else doc.Findings[index] = revised;
                applied++;
            }
        Mark(); RefreshDoc(); SetStatus($"{applied} court filing mask(s) applied · Inspect Burn preview before export");
    }
    /// <summary>
    /// Checks a delivery folder or ZIP against the last verified production, and lists any
    /// mismatches or review issues before delivery.
    /// </summary>
    async void CheckPackage(bool zip)
    {
        DeliveryReference? reference = session.Matter.Delivery;
        if (reference == null) { SetStatus("Export a verified production before checking its delivery copy"); return; }
        string? path;
        if (zip)
        {
            using OpenFileDialog dialog = new() { Filter = "ZIP archive|*.zip", Title = "Check outgoing ZIP" };
            if (dialog.ShowDialog(this) != DialogResult.OK) return;
            path = dialog.FileName;
        }
        else
        {
            using FolderBrowserDialog dialog = new() { Description = "Select the outgoing delivery folder" };
            if (dialog.ShowDialog(this) != DialogResult.OK) return;
            path = dialog.SelectedPath;
        }
        await Run("Checking outgoing files…", async _ =>
        {
            // The file check runs on a worker thread and is given the source hash of every exhibit
            // in the matter.
            List<string> issues = await Task.Run(() => reference.Check(path, session.Matter.Exhibits.Select(d => d.SourceHash)));
            issues.AddRange(reference.ReviewIssues(session.Matter));
            using Form window = new() { Text = issues.Count == 0 ? "Delivery copy passed" : "Hold delivery", Width = 760, Height = 400, StartPosition = FormStartPosition.CenterParent };
            window.Controls.Add(new TextBox { Multiline = true, Dock = DockStyle.Fill, ReadOnly = true, ScrollBars = ScrollBars.Both, Text = reference.Production + "\r\n" + path + "\r\n\r\n" + (issues.Count == 0 ? $"All {reference.Files.Count} expected files match." : string.Join("\r\n", issues)) });
            window.ShowDialog(this);
            SetStatus(issues.Count == 0 ? "Delivery copy passed" : $"Hold delivery · {issues.Count} issue(s)");
        });
    }
    /// <summary>
    /// The status-strip link stays enabled during Run, so this busy check is what stops activation
    /// in the middle of an operation.
    /// </summary>
    void ShowLicense()
    {
        if (busy) return;
        string? key = Dialogs.Input(this, "Offline license", "Paste an LRW1 key or the contents of a .lic file.\nComputer ID  " + License.MachineId, "", multiline: true);
        if (string.IsNullOrWhiteSpace(key)) return;
        // A key that cannot be installed raises an exception, which is shown in a warning box.
        try { License.Payload payload = License.Install(key); RefreshLicense(); SetStatus($"Activated for {payload.FirmName} · {payload.SeatCount} seat(s)"); }
        catch (Exception e) { Error(e); }
    }
    /// <summary>
    /// Runs the inspector on a PDF chosen by the user, off the UI thread, and shows its report.
    /// </summary>
    async void Inspect()
    {
        using OpenFileDialog dialog = new() { Filter = "PDF documents|*.pdf", Title = "Inspect external PDF" };
        if (dialog.ShowDialog(this) != DialogResult.OK) return;
        await Run("Inspecting external PDF…", async progress =>
        {
            string report = await Task.Run(() => Inspector.Check(dialog.FileName, progress));
            MessageBox.Show(this, report, "PDF inspection", MessageBoxButtons.OK, MessageBoxIcon.Information);
            SetStatus("External PDF inspection complete");
        });
    }
    /// <summary>
    /// The finding is passed in as an explicit target, so Decide leaves it selected instead of
    /// moving on to the next pending one.
    /// </summary>
    void KeepVisible(Guid id) { if (Doc?.Findings.FirstOrDefault(f => f.Id == id) is { } finding) Decide(Decision.Dismissed, finding); }
    /// <summary>
    /// Single-key review shortcuts. They are passed through unhandled while busy, with no exhibit,
    /// while typing in a text box, or while a combo list is open.
    /// </summary>
    protected override bool ProcessCmdKey(ref Message msg, Keys key)
    {
        if (busy || Doc == null || ActiveControl is TextBoxBase || filter.DroppedDown || privilege.DroppedDown) return base.ProcessCmdKey(ref msg, key);
        switch (key)
        {
            case Keys.A: Decide(Decision.Approved); break;
            // Enter, Space and Delete act only when the findings list or the canvas has focus, so
            // buttons and other controls keep their usual key behaviour.
            case Keys.Enter or Keys.Space when findings.Focused || canvas.Focused: Decide(Decision.Approved); break;
            case Keys.X or Keys.Back: Decide(Decision.Dismissed); break;
            case Keys.Delete when findings.Focused || canvas.Focused: Decide(Decision.Dismissed); break;
            case Keys.J or Keys.Down: if (findings.SelectedIndex < findings.Items.Count - 1) findings.SelectedIndex++; break;
            case Keys.K or Keys.Up: if (findings.SelectedIndex > 0) findings.SelectedIndex--; break;
            // Doc is non-null here, so the list has at least one item and the modulo wraps from
            // the last exhibit back to the first.
            case Keys.N: exhibits.SelectedIndex = (exhibits.SelectedIndex + 1) % exhibits.Items.Count; break;
            case Keys.R: Mode(true, false); break;
            case Keys.Escape or Keys.V: Mode(false, false); break;
            case Keys.B: Mode(false, !canvas.BurnPreview); break;
            case Keys.Shift | Keys.F: FullPage(); break;
            default: return base.ProcessCmdKey(ref msg, key);
        }
        // Returning true consumes the key so it goes no further.
        return true;
    }

    /// <summary>
    /// Adds a menu command that does nothing while an operation is running, whether it is clicked
    /// or triggered by its shortcut.
    /// </summary>
    void Item(ToolStripMenuItem group, string title, Action action, Keys keys = Keys.None)
    {
        ToolStripMenuItem item = new(title) { ShortcutKeys = keys };
        item.Click += (_, _) => { if (!busy) action(); };
        group.DropDownItems.Add(item);
    }
    void NewMatter() { if (MayLeave()) ReplaceSession(new(), null); }
    void ReplaceSession(Session next, string? path)
    { canvas.LoadPage(""); session.Dispose(); session = next; matterPath = path; undo.Clear(); redo.Clear(); dirty = false; Mode(false, false); RefreshExhibits(); }
    void OpenDialog()
    { using OpenFileDialog dialog = new() { Filter = MatterFilter, Title = "Open saved matter" }; if (dialog.ShowDialog(this) == DialogResult.OK) OpenMatter(dialog.FileName); }
    async void OpenMatter(string path)
    { if (!MayLeave()) return; await Run("Opening saved matter…", async _ => { Session loaded = await Task.Run(() => Session.Open(path)); ReplaceSession(loaded, path); SetStatus("Saved matter opened"); }); }
    bool MayLeave()
    { if (!dirty) return true;
        DialogResult choice = MessageBox.Show(this, "Save changes to this matter?", "Legal Redaction", MessageBoxButtons.YesNoCancel, MessageBoxIcon.Question);
        // No discards the changes, and Yes continues only if the save succeeds. Cancel, a
        // cancelled Save dialog or a failed save all keep the user on the current matter.
        return choice == DialogResult.No || (choice == DialogResult.Yes && Save(false)); }
    bool Save(bool saveAs)
    { string? target = matterPath;
        // A dialog is shown for Save As, or when the matter has never been saved. Cancelling it
        // returns false.
        if (saveAs || target == null) { using SaveFileDialog dialog = new() { Filter = MatterFilter, DefaultExt = "lrwmatter", FileName = target == null ? "Matter" : Path.GetFileName(target) }; if (dialog.ShowDialog(this) != DialogResult.OK) return false; target = dialog.FileName; }
        try { session.Save(target); matterPath = target; dirty = false; UpdateTitle(); SetStatus("Matter saved"); return true; }
        catch (Exception e) { Error(e); return false; } }
    void Remove()
    { if (Doc == null || MessageBox.Show(this, $"Remove {Doc.Name} and its decisions from this matter?", "Remove exhibit", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
        // History is cleared because undo snapshots could put the removed exhibit back into play.
        session.Matter.Exhibits.Remove(Doc); undo.Clear(); redo.Clear(); Mark(); RefreshExhibits(); }
    async void Export()
    {
        if (Doc == null) { SetStatus("Add an exhibit before exporting"); return; }
        // Exhibits designated "Withhold in full" are left out of the counts. That string must
        // match the Designations entry.
        List<Finding> candidates = session.Matter.Exhibits.Where(d => d.Privilege != "Withhold in full").SelectMany(d => d.Findings).ToList();
        ExportOptions? options = Dialogs.Export(this, candidates.Count(f => f.Status == Decision.Approved), candidates.Count(f => f.Status == Decision.Pending), License.Installed() == null);
        if (options == null) return;
        using FolderBrowserDialog dialog = new() { Description = "Choose a parent folder for the production package" };
        if (dialog.ShowDialog(this) != DialogResult.OK) return;
        await Run("Preparing export…", async progress =>
        {
            // Export runs on a worker thread and returns the output folder path. Opening it with
            // UseShellExecute hands the path to the Windows shell.
            string output = await Task.Run(() => Production.Export(session, dialog.SelectedPath, options, progress));
            Mark(); SetStatus("Verified production saved to " + output);
            if (MessageBox.Show(this, "Production package verified and saved.\n\n" + output + "\n\nUse Outgoing for delivery. Check the final folder or ZIP under Tools.\n\nOpen the folder?", "Export complete", MessageBoxButtons.YesNo, MessageBoxIcon.Information) == DialogResult.Yes)
                Process.Start(new ProcessStartInfo(output) { UseShellExecute = true });
        });
    }
}
