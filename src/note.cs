using System;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using VelleTix.utils;

namespace VelleTix
{
    /// <summary>The editor window of one note file (.rtf); it saves shortly after each edit and on close.</summary>
    internal sealed class note : AppWindow
    {
        private const int ResizeBorder = 6;
        private readonly RichTextBox editor;
        private readonly Panel chrome;
        private readonly Timer saveTimer = new Timer { Interval = 800 };
        private readonly Font editorFont = new Font("Microsoft YaHei UI", 10.5f);
        private bool dirty, loading, discarding;

        /// <summary>The note most recently activated, the target of the screenshot's 插入便签.</summary>
        internal static note LastActive { get; private set; }

        internal string FilePath { get; private set; }
        internal RichTextBox Editor { get { return editor; } }

        internal note(string path)
        {
            FilePath = Path.GetFullPath(path);
            var theme = NoteTheme.ById(Storage.Metadata(FilePath).ThemeId);
            Text = "便签";
            Icon = FormChrome.AppIcon;
            StartPosition = FormStartPosition.CenterScreen;
            Size = new Size(360, 380);
            Padding = new Padding(ResizeBorder);
            BackColor = theme.Back;
            editor = new RichTextBox { Dock = DockStyle.Fill, BorderStyle = BorderStyle.None, BackColor = theme.Back, ForeColor = theme.Text, Font = editorFont, Name = "note-editor", AcceptsTab = true };
            Controls.Add(editor);
            chrome = FormChrome.ApplyStandardHeader(this, Text, theme);
            editor.BringToFront();
            LoadNote();
            editor.TextChanged += (s, e) => { if (!loading) Changed(); };
            NoteImages.Attach(editor, this, Changed);
            editor.MouseWheel += (s, e) =>
            {
                // Ctrl+wheel on a selected picture resizes the picture instead of zooming the text.
                bool resized;
                if (ModifierKeys == Keys.Control && NoteImages.ZoomSelection(editor, e.Delta, out resized))
                {
                    if (e is HandledMouseEventArgs handled) handled.Handled = true;
                    if (resized) Changed();
                }
            };
            editor.KeyDown += (s, e) => { if (e.KeyData == (Keys.Control | Keys.V)) { e.SuppressKeyPress = true; PasteContent(); } };
            saveTimer.Tick += (s, e) => SaveCurrentNoteSafe();
            Activated += (s, e) => LastActive = this;
        }

        private void Changed()
        {
            dirty = true;
            saveTimer.Stop();
            saveTimer.Start();
        }

        private void LoadNote()
        {
            loading = true;
            try
            {
                if (File.Exists(FilePath)) editor.LoadFile(FilePath, RichTextBoxStreamType.RichText);
                else editor.Clear();
                dirty = false;
            }
            finally { loading = false; }
        }

        /// <summary>True when the note was saved or had nothing to save; a failure is shown to the user.</summary>
        internal bool SaveCurrentNoteSafe()
        {
            saveTimer.Stop();
            if (!dirty || discarding) return true;
            try
            {
                string text = editor.Text;
                Storage.Write(FilePath, temp => editor.SaveFile(temp, RichTextBoxStreamType.RichText));
                dirty = false;
                NoteIndex.UpdateFromText(FilePath, text);
                NoteIndex.Load().Save();
                CloudSync.Current?.Saved(FilePath);
                Storage.NotifyNotesChanged();
                return true;
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException || ex is ArgumentException)
            {
                Program.LogError(ex);
                MessageBox.Show(this, "便签未能保存：" + ex.Message, "小羊便签", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return false;
            }
        }

        /// <summary>Closes without saving, for a note deleted here or by the cloud.</summary>
        internal void DiscardAndClose()
        {
            discarding = true;
            saveTimer.Stop();
            Close();
        }

        /// <summary>Shows the file again after the cloud installed a new version of it.</summary>
        internal void ReloadCloud()
        {
            var theme = NoteTheme.ById(Storage.Metadata(FilePath).ThemeId);
            BackColor = editor.BackColor = theme.Back;
            FormChrome.ApplyHeaderTheme(chrome, theme);
            LoadNote();
        }

        /// <summary>Puts a clipboard picture (through the rich edit's own paste) or text into the editor.</summary>
        internal void PasteContent()
        {
            if (Clipboard.ContainsImage()) editor.Paste(DataFormats.GetFormat(DataFormats.Bitmap));
            else if (Clipboard.ContainsText()) editor.SelectedText = Clipboard.GetText();
            else return;
            Changed();
        }

        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            // A failed save keeps the window open so the text is not lost.
            if (!SaveCurrentNoteSafe()) e.Cancel = true;
            base.OnFormClosing(e);
        }

        protected override void WndProc(ref Message m)
        {
            base.WndProc(ref m);
            // WM_NCHITTEST: the padding around the editor resizes the borderless window.
            if (m.Msg == 0x0084 && m.Result.ToInt32() == 1)
            {
                int hit = FormChrome.HitTest(this, PointToClient(Cursor.Position), ResizeBorder);
                if (hit != 0) m.Result = new IntPtr(hit);
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing) { saveTimer.Dispose(); if (LastActive == this) LastActive = null; }
            base.Dispose(disposing);
            if (disposing) editorFont.Dispose();
        }
    }
}
