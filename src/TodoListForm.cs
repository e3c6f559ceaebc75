using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Windows.Forms;
using VelleTix.utils;

namespace VelleTix
{
    /// <summary>The todo list: add, edit, mark done, delete, and a due date and time per todo.</summary>
    internal sealed class TodoListForm : AppWindow
    {
        private static readonly Color TextColor = Color.FromArgb(43, 47, 54), MutedColor = Color.FromArgb(126, 136, 149), LateColor = Color.FromArgb(182, 74, 64);
        /// <summary>
        /// Width of the left strip that holds the check box. Presses and double clicks compare X
        /// with it to tell toggling from editing, and the inline editor starts at it.
        /// </summary>
        private const int CheckWidth = 34;
        private readonly TextBox entry, editor;
        private readonly ListBox list;
        /// <summary>
        /// Commit returns false when a field refuses its text, which SetDue relies on.
        /// </summary>
        private readonly ReminderField date, time;
        private readonly Button add, setDue, clearDue, delete;
        private readonly Font bodyFont = new Font("Microsoft YaHei UI", 9.5f), doneFont = new Font("Microsoft YaHei UI", 9.5f, FontStyle.Strikeout), smallFont = new Font("Microsoft YaHei UI", 8.5f);
        private readonly Action todosChanged;
        // The todo whose due value the fields show, so a refresh does not overwrite what is typed.
        private TodoItem shown;

        internal TodoListForm()
        {
            Text = "待办";
            Icon = FormChrome.AppIcon;
            BackColor = Color.White;
            Font = bodyFont;
            StartPosition = FormStartPosition.CenterScreen;
            Size = new Size(400, 560);
            Padding = new Padding(2);
            var theme = NoteTheme.Default;

            var top = new Panel { Dock = DockStyle.Top, Height = 44 };
            entry = new TextBox { Location = new Point(10, 10), Width = 300, Font = bodyFont, Name = "todo-new", AccessibleName = "新待办，回车添加" };
            add = new Button { Text = "添加", Location = new Point(318, 8), Size = new Size(66, 28), Name = "todo-add" };
            entry.KeyDown += (s, e) => { if (e.KeyCode == Keys.Enter) { e.SuppressKeyPress = true; AddEntry(); } };
            add.Click += (s, e) => AddEntry();
            top.Controls.AddRange(new Control[] { entry, add });

            list = new ListBox { Dock = DockStyle.Fill, BorderStyle = BorderStyle.None, DrawMode = DrawMode.OwnerDrawFixed, ItemHeight = 40, IntegralHeight = false, Name = "todo-list" };
            list.DrawItem += DrawTodo;
            list.SelectedIndexChanged += (s, e) => ShowDue();
            // A press on the box at the left marks the todo done or undone.
            list.MouseDown += (s, e) => { int index = list.IndexFromPoint(e.Location); if (e.Button == MouseButtons.Left && e.X < CheckWidth && index >= 0) ToggleDone((TodoItem)list.Items[index]); };
            // The cursor position is read because DoubleClick carries no coordinates, so a double
            // click on the check strip does not also start an edit.
            list.DoubleClick += (s, e) => { if (list.PointToClient(Cursor.Position).X >= CheckWidth) BeginEdit(); };
            list.KeyDown += (s, e) =>
            {
                if (e.KeyCode == Keys.F2) BeginEdit();
                else if (e.KeyCode == Keys.Space && Selected != null) ToggleDone(Selected);
                else if (e.KeyCode == Keys.Delete) DeleteSelected();
                else return;
                // Only handled keys get here. Other keys returned above and keep the list's
                // default handling, such as arrow navigation.
                e.Handled = e.SuppressKeyPress = true;
            };
            // The editor is a child of the list, so its bounds use list coordinates, the same as
            // GetItemRectangle.
            editor = new TextBox { Visible = false, Font = bodyFont, Name = "todo-edit", AccessibleName = "编辑待办" };
            editor.KeyDown += (s, e) =>
            {
                if (e.KeyCode == Keys.Enter || e.KeyCode == Keys.Escape) { e.SuppressKeyPress = true; EndEdit(e.KeyCode == Keys.Enter); list.Focus(); }
            };
            // Clicking elsewhere keeps the edit.
            editor.LostFocus += (s, e) => EndEdit(true);
            list.Controls.Add(editor);

            var bottom = new Panel { Dock = DockStyle.Bottom, Height = 104, BackColor = Color.FromArgb(250, 251, 253) };
            bottom.Paint += (s, e) => { using (var pen = new Pen(Color.FromArgb(232, 237, 243))) e.Graphics.DrawLine(pen, 0, 0, bottom.Width, 0); };
            var label = new Label { Text = "提醒", AutoSize = true, Location = new Point(10, 20), ForeColor = MutedColor };
            date = new ReminderField(true, theme) { Location = new Point(50, 10), Size = new Size(170, 36), Name = "todo-date" };
            time = new ReminderField(false, theme) { Location = new Point(228, 10), Size = new Size(110, 36), Name = "todo-time" };
            setDue = new Button { Text = "设置提醒", Location = new Point(50, 60), Size = new Size(84, 30), Name = "todo-set-due" };
            clearDue = new Button { Text = "清除提醒", Location = new Point(140, 60), Size = new Size(84, 30), Name = "todo-clear-due" };
            delete = new Button { Text = "删除", Location = new Point(318, 60), Size = new Size(66, 30), Name = "todo-delete" };
            setDue.Click += (s, e) => SetDue();
            // Clearing needs no field commit; the store change triggers the refresh.
            clearDue.Click += (s, e) => { if (Selected != null) TodoStore.Update(Selected, item => item.Due = null); };
            delete.Click += (s, e) => DeleteSelected();
            bottom.Controls.AddRange(new Control[] { label, date, time, setDue, clearDue, delete });

            Controls.Add(list);
            Controls.Add(bottom);
            Controls.Add(top);
            FormChrome.ApplyStandardHeader(this, Text, theme);
            // Bringing the list to the front makes it dock last, so it fills only the space
            // between the top panel, the bottom panel and the header.
            list.BringToFront();
            // Checks IsDisposed so a notification that reaches a disposed window does nothing.
            todosChanged = () => { if (!IsDisposed) RefreshList(); };
            TodoStore.Changed += todosChanged;
            RefreshList();
        }

        /// <summary>Brings the open list forward, or opens it.</summary>
        internal static TodoListForm ShowList()
        {
            // Only one list window is kept: an open one is reused, and restored first if it is
            // minimized.
            var open = Application.OpenForms.OfType<TodoListForm>().FirstOrDefault();
            if (open == null) { open = new TodoListForm(); open.Show(); }
            else { if (open.WindowState == FormWindowState.Minimized) open.WindowState = FormWindowState.Normal; open.Activate(); }
            return open;
        }

        /// <summary>The rounded path the reminder fields paint with, shared with the icon buttons.</summary>
        internal static GraphicsPath Rounded(Rectangle bounds, int radius)
        {
            return ToolIconButton.RoundedPath(bounds, radius);
        }

        private TodoItem Selected { get { return list.SelectedItem as TodoItem; } }

        /// <summary>Open todos first, those due soonest on top, then by when they were made.</summary>
        internal void RefreshList()
        {
            string selected = Selected?.CloudId;
            var items = TodoStore.Items.OrderBy(item => item.Done).ThenBy(item => item.Due ?? DateTime.MaxValue).ThenBy(item => item.Created).ToList();
            list.BeginUpdate();
            list.Items.Clear();
            foreach (var item in items) list.Items.Add(item);
            list.EndUpdate();
            list.SelectedItem = items.FirstOrDefault(item => item.CloudId == selected);
            // Called directly so the fields and the enabled state of the buttons follow the
            // rebuilt rows even when the selected index does not change.
            ShowDue();
        }

        private void AddEntry()
        {
            // Whitespace-only input adds nothing and leaves the box as typed.
            string text = entry.Text.Trim();
            if (text.Length == 0) return;
            entry.Clear();
            var item = TodoStore.Add(text);
            // Selects the new row by CloudId among the rows the list holds at this moment. If the
            // list does not hold it yet, nothing is selected.
            list.SelectedItem = list.Items.Cast<TodoItem>().FirstOrDefault(candidate => candidate.CloudId == item.CloudId);
        }

        internal static void ToggleDone(TodoItem todo)
        {
            TodoStore.Update(todo, item => { item.Done = !item.Done; item.DoneAt = item.Done ? DateTime.Now : (DateTime?)null; });
        }

        /// <summary>Both fields commit first (each refusal shows its red border); the todo changes only when both accept.</summary>
        private void SetDue()
        {
            var todo = Selected;
            if (todo == null) return;
            bool dateOk = date.Commit(), timeOk = time.Commit();
            if (!dateOk || !timeOk) return;
            // Only the date part of one field and the time of day of the other are used. Example:
            // a date field at midnight and a time field at 9:30 give that day at 9:30.
            var due = date.Value.Date + time.Value.TimeOfDay;
            TodoStore.Update(todo, item => item.Due = due);
        }

        private void DeleteSelected()
        {
            if (Selected != null) TodoStore.Delete(Selected);
        }

        /// <summary>Loads the selected todo's due value into the fields when the selection moves to another todo.</summary>
        private void ShowDue()
        {
            var todo = Selected;
            // All due controls and Delete are disabled with no selection, so the handlers' null
            // checks are a second guard.
            date.Enabled = time.Enabled = setDue.Enabled = clearDue.Enabled = delete.Enabled = todo != null;
            if (todo == shown) return;
            shown = todo;
            // A todo without a due value offers the next full hour.
            var value = todo?.Due ?? DateTime.Today.AddHours(DateTime.Now.Hour + 1);
            // Both fields get the whole DateTime; SetDue later takes only the date from one and
            // the time from the other.
            date.Value = time.Value = value;
            date.SyncText();
            time.SyncText();
        }

        private void BeginEdit()
        {
            if (Selected == null) return;
            // Places the editor over the selected row, centred vertically and starting past the
            // check strip.
            var bounds = list.GetItemRectangle(list.SelectedIndex);
            editor.Tag = Selected;
            editor.Text = Selected.Text;
            editor.SetBounds(CheckWidth, bounds.Top + (bounds.Height - editor.PreferredHeight) / 2, bounds.Width - CheckWidth - 8, editor.PreferredHeight);
            editor.Visible = true;
            editor.Focus();
            editor.SelectAll();
        }

        private void EndEdit(bool keep)
        {
            // A null Tag means no edit is active, which makes repeated calls from Enter and
            // LostFocus do nothing.
            var todo = editor.Tag as TodoItem;
            if (todo == null) return;
            editor.Tag = null;
            editor.Visible = false;
            string text = editor.Text.Trim();
            // An emptied text keeps the old one; deleting is its own command.
            if (keep && text.Length > 0 && text != todo.Text) TodoStore.Update(todo, item => item.Text = text);
        }

        private void DrawTodo(object sender, DrawItemEventArgs e)
        {
            if (e.Index < 0 || e.Index >= list.Items.Count) return;
            var item = (TodoItem)list.Items[e.Index];
            bool selected = (e.State & DrawItemState.Selected) != 0;
            using (var fill = new SolidBrush(selected ? Color.FromArgb(234, 241, 250) : Color.White)) e.Graphics.FillRectangle(fill, e.Bounds);
            e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
            // A 16-pixel box centred vertically: in a 40-pixel row its top is 12 pixels down.
            var box = new Rectangle(e.Bounds.Left + 10, e.Bounds.Top + (e.Bounds.Height - 16) / 2, 16, 16);
            using (var path = Rounded(box, 4))
            {
                if (item.Done) using (var fill = new SolidBrush(NoteTheme.Default.IconHover)) e.Graphics.FillPath(fill, path);
                using (var pen = new Pen(item.Done ? NoteTheme.Default.IconHover : Color.FromArgb(170, 178, 189), 1.4f)) e.Graphics.DrawPath(pen, path);
            }
            if (item.Done)
                using (var pen = new Pen(Color.White, 2f))
                    e.Graphics.DrawLines(pen, new[] { new Point(box.Left + 4, box.Top + 8), new Point(box.Left + 7, box.Top + 11), new Point(box.Left + 12, box.Top + 5) });
            string due = item.Due?.ToString("yyyy-MM-dd HH:mm") ?? "";
            int dueWidth = due.Length == 0 ? 0 : TextRenderer.MeasureText(due, smallFont).Width;
            // Example: on a row 360 wide with a due text 100 wide, the text gets 360 - 34 - 100 -
            // 14 = 212 pixels.
            var textBounds = new Rectangle(e.Bounds.Left + CheckWidth, e.Bounds.Top, e.Bounds.Width - CheckWidth - dueWidth - 14, e.Bounds.Height);
            TextRenderer.DrawText(e.Graphics, item.Text, item.Done ? doneFont : bodyFont, textBounds, item.Done ? MutedColor : TextColor, TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis | TextFormatFlags.SingleLine | TextFormatFlags.NoPrefix);
            if (dueWidth > 0)
            {
                bool late = !item.Done && item.Due < DateTime.Now;
                TextRenderer.DrawText(e.Graphics, due, smallFont, new Rectangle(e.Bounds.Right - dueWidth - 10, e.Bounds.Top, dueWidth, e.Bounds.Height), late ? LateColor : MutedColor, TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine);
            }
            using (var pen = new Pen(Color.FromArgb(236, 239, 243))) e.Graphics.DrawLine(pen, e.Bounds.Left + 10, e.Bounds.Bottom - 1, e.Bounds.Right - 10, e.Bounds.Bottom - 1);
        }

        protected override void Dispose(bool disposing)
        {
            // Removes the handler from the static event before the base disposes the controls,
            // then disposes the three owned fonts.
            if (disposing) TodoStore.Changed -= todosChanged;
            base.Dispose(disposing);
            if (disposing) { bodyFont.Dispose(); doneFont.Dispose(); smallFont.Dispose(); }
        }
    }
}
