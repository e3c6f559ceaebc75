/*
 * Shows the notes folder as a searchable list of .rtf notes and lets the user open, create and
 * delete them. The constructor builds the search box, the owner-drawn list and the button bar,
 * subscribes to the static Storage.NotesChanged event and fills the list. Every refresh goes
 * through RefreshList, which calls ReadNotes and filters the result with Matches. ReadNotes builds
 * its rows from NoteIndex, reads a file's preview only when its cached stamp is stale, and then
 * prunes and saves the index. Open and Delete are static so other windows can reuse them, and both
 * find editors by full path.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using VelleTix.utils;

namespace VelleTix
{
    /// <summary>The main window: the list of notes with search, new and delete.</summary>
    internal sealed class Quick : AppWindow
    {
        /// <summary>
        /// One row of the list, built by ReadNotes. Path is the full path and the key used to
        /// reselect a row after a refresh. Status and Error come from CloudSync.Current, so both
        /// are null when there is none.
        /// </summary>
        internal sealed class NoteItem
        {
            internal string Path, Title, Summary, SearchText, Status, Error;
            internal DateTime Modified;
        }

        private static readonly Color TextColor = Color.FromArgb(43, 47, 54), MutedColor = Color.FromArgb(126, 136, 149);
        private readonly TextBox search;
        private readonly ListBox list;
        private readonly Button create, delete;
        private readonly ContextMenuStrip menu;
        private readonly ToolTip tips = new ToolTip();
        /// <summary>
        /// The window owns both fonts and disposes them in Dispose after the base call, once the
        /// controls that draw with them are gone.
        /// </summary>
        private readonly Font titleFont = new Font("Microsoft YaHei UI", 10f, FontStyle.Bold), bodyFont = new Font("Microsoft YaHei UI", 9f);
        /// <summary>
        /// Kept in a field so Dispose can remove the same delegate from Storage.NotesChanged; a new
        /// lambda there would not match it.
        /// </summary>
        private readonly Action notesChanged;
        /// <summary>
        /// True while a BeginInvoke refresh is pending. QueueRefresh sets it and the queued call
        /// clears it.
        /// </summary>
        private bool refreshQueued;
        /// <summary>
        /// The error text last handed to the tooltip, so mouse moves within the same row do not
        /// reset it.
        /// </summary>
        private string tipShown;

        internal Quick()
        {
            Text = "小羊便签";
            Icon = FormChrome.AppIcon;
            BackColor = Color.White;
            Font = bodyFont;
            StartPosition = FormStartPosition.CenterScreen;
            Size = new Size(380, 560);
            Padding = new Padding(2);
            search = new TextBox { Dock = DockStyle.Top, Font = bodyFont, AccessibleName = "搜索便签" };
            // Every keystroke rereads the folder through RefreshList; it does not just refilter
            // the rows already shown.
            search.TextChanged += (s, e) => RefreshList();
            var bar = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 40, FlowDirection = FlowDirection.RightToLeft, Padding = new Padding(6) };
            create = new Button { Text = "新建便签", AutoSize = true, Name = "quick-new" };
            delete = new Button { Text = "删除", AutoSize = true, Name = "quick-delete" };
            // A new note starts as a fresh path handed to the editor. The list only shows .rtf
            // files that exist in the folder, so the note appears there once such a file is
            // present.
            create.Click += (s, e) => Open(NewNotePath());
            delete.Click += (s, e) => DeleteSelected();
            bar.Controls.AddRange(new Control[] { create, delete });
            // Drawn by the owner at a fixed 54-pixel height, so DrawNote can split each row into a
            // title half and a summary half.
            list = new ListBox { Dock = DockStyle.Fill, BorderStyle = BorderStyle.None, DrawMode = DrawMode.OwnerDrawFixed, ItemHeight = 54, IntegralHeight = false, Name = "quick-list" };
            list.DrawItem += DrawNote;
            list.DoubleClick += (s, e) => OpenSelected();
            list.KeyDown += (s, e) =>
            {
                if (e.KeyCode == Keys.Enter) { OpenSelected(); e.Handled = true; }
                else if (e.KeyCode == Keys.Delete) { DeleteSelected(); e.Handled = true; }
            };
            // IndexFromPoint gives -1 over empty space, and ShowError turns that into no tooltip.
            list.MouseMove += (s, e) => ShowError(list.IndexFromPoint(e.Location));
            Controls.Add(list);
            Controls.Add(bar);
            Controls.Add(search);
            menu = new ContextMenuStrip();
            menu.Items.Add("待办", null, (s, e) => TodoListForm.ShowList());
            menu.Items.Add("截图", null, (s, e) => ScreenshotHelper.Start());
            // An AccountForm that is already open is activated, so a second one is never created.
            menu.Items.Add("账号", null, (s, e) => { var open = Application.OpenForms.OfType<settings.AccountForm>().FirstOrDefault(); if (open != null) open.Activate(); else new settings.AccountForm(CloudSync.Current).Show(); });
            var menuButton = new ToolIconButton { IconId = "menu", Size = new Size(30, 30), AccessibleName = "菜单" };
            menuButton.Click += (s, e) => menu.Show(menuButton, new Point(0, menuButton.Height));
            FormChrome.ApplyStandardHeader(this, Text, NoteTheme.Default, menuButton);
            // Bringing the list to the front makes it dock last, so its Fill takes only the space
            // left after every edge-docked control, including any the header step added.
            list.BringToFront();
            notesChanged = () => QueueRefresh();
            Storage.NotesChanged += notesChanged;
            // Fills the list once at startup. Later changes arrive through the event.
            RefreshList();
        }

        internal ContextMenuStrip HeaderMenu { get { return menu; } }

        /// <summary>
        /// Moves change notifications onto the UI thread. BeginInvoke needs a window handle, so
        /// notifications that arrive before the handle exists or after disposal are dropped.
        /// </summary>
        private void QueueRefresh()
        {
            // Changes can come from sync passes and other windows; one refresh runs for a burst.
            if (refreshQueued || IsDisposed || !IsHandleCreated) return;
            refreshQueued = true;
            // The flag is cleared before RefreshList runs, so a change that arrives during the
            // refresh queues another one and is not lost.
            BeginInvoke(new Action(() => { refreshQueued = false; if (!IsDisposed) RefreshList(); }));
        }

        /// <summary>
        /// Looked up on every use rather than stored.
        /// </summary>
        internal static string NotesFolder { get { return InitConfig.GetConfigValue("notesPath"); } }

        /// <summary>
        /// Lists the notes of the notes folder, newest first, with titles and summaries from the
        /// index; a file whose stamp no longer matches is read again with one reused reader.
        /// </summary>
        internal static List<NoteItem> ReadNotes()
        {
            // Creates the folder if it is missing, so a first run lists nothing instead of failing
            // in GetFiles.
            Directory.CreateDirectory(NotesFolder);
            var index = NoteIndex.Load();
            // Full paths are the keys of both the index and the list, so comparisons with an
            // editor's FilePath and with stored entries use the same form.
            var files = Directory.GetFiles(NotesFolder, "*.rtf").Select(Path.GetFullPath).ToList();
            var items = new List<NoteItem>();
            // Created for the first stale file only and shared by every later one; the finally
            // disposes it.
            RichTextBox reader = null;
            try
            {
                foreach (var file in files)
                {
                    // Files that CloudStore hides are skipped here but remain in files, so PruneTo
                    // keeps their index entries.
                    if (!CloudStore.CanShow(file)) continue;
                    var info = new FileInfo(file);
                    NoteIndex.Entry entry;
                    // An index entry counts only when both its stored write time and its length
                    // match the file. Any difference, such as a note saved since the last pass,
                    // forces a preview read.
                    if (!index.TryGet(file, info.LastWriteTime, info.Length, out entry))
                    {
                        try
                        {
                            entry = NoteIndex.ReadPreview(reader ?? (reader = new RichTextBox()), file, info.LastWriteTime, info.Length);
                            index.Set(file, entry);
                        }
                        catch (Exception ex) when (ex is IOException || ex is ArgumentException || ex is UnauthorizedAccessException)
                        {
                            Program.LogError(ex);
                            continue;
                        }
                    }
                    // With an active CloudSync, the shown title comes from DisplayTitle, given the
                    // file name and the indexed title. With no CloudSync, or a null answer, the
                    // indexed title is used.
                    items.Add(new NoteItem { Path = file, Title = CloudSync.Current?.DisplayTitle(Path.GetFileName(file), entry.Title) ?? entry.Title, Summary = entry.Summary, SearchText = entry.SearchText, Modified = info.LastWriteTime, Status = CloudSync.Current?.NoteStatus(file), Error = CloudSync.Current?.NoteError(file) });
                }
            }
            finally { reader?.Dispose(); }
            // Drops entries for files no longer in the folder, then saves whatever ReadPreview
            // added.
            index.PruneTo(files);
            index.Save();
            // Newest first, by the file's last write time.
            return items.OrderByDescending(item => item.Modified).ToList();
        }

        /// <summary>Every typed word must appear in the note's searchable text.</summary>
        internal static bool Matches(NoteItem item, string query)
        {
            // The query is lowercased and split on spaces, tabs and the ideographic space, with
            // empty pieces dropped. An empty query gives no words and so matches every note.
            // Example: "Foo  bar" becomes foo and bar, and a note matches only if its SearchText
            // contains both.
            var words = (query ?? "").ToLowerInvariant().Split(new[] { ' ', '\t', '　' }, StringSplitOptions.RemoveEmptyEntries);
            return words.All(word => (item.SearchText ?? "").Contains(word));
        }

        internal void RefreshList()
        {
            if (IsDisposed) return;
            // The selected path is remembered before the rows are replaced, because clearing the
            // list drops the selection.
            string selected = (list.SelectedItem as NoteItem)?.Path;
            List<NoteItem> notes;
            // On an IO failure the old rows stay on screen; only the log records the error.
            try { notes = ReadNotes().Where(item => Matches(item, search.Text)).ToList(); }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException) { Program.LogError(ex); return; }
            // BeginUpdate and EndUpdate stop the list from repainting once per added row.
            list.BeginUpdate();
            list.Items.Clear();
            foreach (var item in notes) list.Items.Add(item);
            list.EndUpdate();
            var again = notes.FirstOrDefault(item => item.Path == selected);
            if (again != null) list.SelectedItem = again;
        }

        internal static string NewNotePath()
        {
            // The timestamp to the second, plus six hex digits of a new GUID, keeps two notes made
            // in the same second apart. No file is written here.
            return Path.Combine(NotesFolder, DateTime.Now.ToString("yyyyMMdd-HHmmss-") + Guid.NewGuid().ToString("N").Substring(0, 6) + ".rtf");
        }

        /// <summary>Brings an open editor of the file forward, or opens a new one.</summary>
        internal static note Open(string path)
        {
            // Editors are found by full path, so relative and absolute forms of one file reach the
            // same window.
            var full = Path.GetFullPath(path);
            var open = Application.OpenForms.OfType<note>().FirstOrDefault(form => form.FilePath == full);
            if (open == null) { open = new note(full); open.Show(); }
            else { if (open.WindowState == FormWindowState.Minimized) open.WindowState = FormWindowState.Normal; open.Activate(); }
            return open;
        }

        private void OpenSelected()
        {
            if (list.SelectedItem is NoteItem item) Open(item.Path);
        }

        private void DeleteSelected()
        {
            if (!(list.SelectedItem is NoteItem item)) return;
            // Cancelling the prompt leaves everything untouched and skips the refresh.
            if (MessageBox.Show(this, "删除便签「" + item.Title + "」？", "删除便签", MessageBoxButtons.OKCancel, MessageBoxIcon.Question) != DialogResult.OK) return;
            // A failed delete is reported, but the list is still refreshed so it reflects what is
            // now on disk.
            try { Delete(item.Path); }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException) { Program.LogError(ex); MessageBox.Show(this, "便签未能删除：" + ex.Message, "删除便签"); }
            RefreshList();
        }

        /// <summary>Removes the note's file, its metadata and its index entry; an open editor of it closes unsaved.</summary>
        internal static void Delete(string path)
        {
            // Normalizing the path first makes the editor match and the index key agree with
            // ReadNotes.
            path = Path.GetFullPath(path);
            CloudSync.Current?.Deleted(path);
            // Open editors are discarded before the file is deleted, so closing them cannot save
            // it again. The matches are copied to an array because closing a form changes
            // Application.OpenForms while it is being enumerated.
            foreach (var form in Application.OpenForms.OfType<note>().Where(form => form.FilePath == path).ToArray()) form.DiscardAndClose();
            File.Delete(path);
            // File.Delete does not throw when the file is absent, so a note without a metadata
            // file is deleted normally.
            File.Delete(path + ".meta.json");
            // The index is loaded fresh and saved back; it is not shared with ReadNotes.
            var index = NoteIndex.Load();
            index.Remove(path);
            index.Save();
        }

        private void ShowError(int index)
        {
            // Indexes out of range, including -1 over empty space, give a null tip, which clears
            // the tooltip.
            string tip = index >= 0 && index < list.Items.Count ? ((NoteItem)list.Items[index]).Error : null;
            if (tip == tipShown) return;
            tipShown = tip;
            tips.SetToolTip(list, tip);
        }

        private void DrawNote(object sender, DrawItemEventArgs e)
        {
            // DrawItem can arrive with -1 for an empty list, so indexes out of range draw nothing.
            if (e.Index < 0 || e.Index >= list.Items.Count) return;
            var item = (NoteItem)list.Items[e.Index];
            bool selected = (e.State & DrawItemState.Selected) != 0;
            using (var fill = new SolidBrush(selected ? Color.FromArgb(234, 241, 250) : Color.White)) e.Graphics.FillRectangle(fill, e.Bounds);
            // Example: a row 340 wide and 54 high gives an inner rectangle 316 by 42, so the title
            // and the summary each get a 21-pixel band.
            var inner = Rectangle.Inflate(e.Bounds, -12, -6);
            // The status is measured so the title can stop short of it. A note without a status
            // gives the title the full width minus the 6-pixel gap.
            int statusWidth = string.IsNullOrEmpty(item.Status) ? 0 : TextRenderer.MeasureText(item.Status, bodyFont).Width;
            var titleBounds = new Rectangle(inner.Left, inner.Top, inner.Width - statusWidth - 6, inner.Height / 2);
            TextRenderer.DrawText(e.Graphics, item.Title, titleFont, titleBounds, TextColor, TextFormatFlags.EndEllipsis | TextFormatFlags.SingleLine | TextFormatFlags.NoPrefix);
            // Line breaks become spaces, so text after a break still follows on the single summary
            // line.
            string summary = (item.Summary ?? "").Replace('\n', ' ');
            TextRenderer.DrawText(e.Graphics, summary, bodyFont, new Rectangle(inner.Left, inner.Top + inner.Height / 2, inner.Width, inner.Height / 2), MutedColor, TextFormatFlags.EndEllipsis | TextFormatFlags.SingleLine | TextFormatFlags.NoPrefix);
            // The status is drawn in the error colour when the note has an error, and muted
            // otherwise.
            if (statusWidth > 0)
                TextRenderer.DrawText(e.Graphics, item.Status, bodyFont, new Rectangle(inner.Right - statusWidth, inner.Top, statusWidth, inner.Height / 2), item.Error != null ? Color.FromArgb(182, 74, 64) : MutedColor, TextFormatFlags.SingleLine | TextFormatFlags.NoPrefix);
            using (var pen = new Pen(Color.FromArgb(236, 239, 243))) e.Graphics.DrawLine(pen, e.Bounds.Left + 12, e.Bounds.Bottom - 1, e.Bounds.Right - 12, e.Bounds.Bottom - 1);
        }

        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            // Closing the main window ends the program, so the open notes are saved first; a
            // failed save keeps it open, as a note's own close does.
            if (!CloudSync.FlushOpen()) e.Cancel = true;
            base.OnFormClosing(e);
        }

        /// <summary>
        /// Removes the handler from the static event first, so a later notes change cannot reach a
        /// disposed window. The menu and the tooltip are not child controls, so they are disposed
        /// here explicitly.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                Storage.NotesChanged -= notesChanged;
                menu.Dispose(); tips.Dispose();
            }
            base.Dispose(disposing);
            // The fonts go last, after the base has disposed the controls that draw with them.
            if (disposing) { titleFont.Dispose(); bodyFont.Dispose(); }
        }
    }
}
