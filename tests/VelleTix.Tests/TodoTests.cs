using System;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using VelleTix.utils;
using Xunit;

namespace VelleTix.Tests
{
    public class TodoTests : DataFolderTest
    {
        /// <summary>
        /// Searches nested controls too. Single fails if the name is missing or used twice.
        /// </summary>
        private static T Find<T>(Control form, string name) where T : Control { return (T)form.Controls.Find(name, true).Single(); }

        // The form is not shown: the test host does not reach the user32 stand-in that showing
        // calls, so buttons are clicked through OnClick.
        private static void Click(Control form, string name) { typeof(Button).GetMethod("OnClick", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(Find<Button>(form, name), new object[] { EventArgs.Empty }); }

        /// <summary>
        /// Each ReminderField holds exactly one MaskedTextBox, and the tests type into it.
        /// </summary>
        private static MaskedTextBox Input(ReminderField field) { return field.Controls.OfType<MaskedTextBox>().Single(); }

        [Fact]
        public void ATodoAddedMarkedDoneAndGivenADueTimeInTheFormIsReadBack()
        {
            OnUi(async () =>
            {
                var form = new TodoListForm();
                Find<TextBox>(form, "todo-new").Text = "写周报";
                Click(form, "todo-add");
                var list = Find<ListBox>(form, "todo-list");
                var item = (TodoItem)list.SelectedItem;
                TodoListForm.ToggleDone(item);
                Find<ReminderField>(form, "todo-date").Value = new DateTime(2026, 3, 12);
                // The due time is taken from the date field's Value and the text typed into the
                // time field.
                Input(Find<ReminderField>(form, "todo-time")).Text = "09:45";
                Click(form, "todo-set-due");
                await Pump(50);
                Assert.Contains("2026-03-12 09:45", list.Items.Cast<TodoItem>().Select(todo => todo.Due?.ToString("yyyy-MM-dd HH:mm")));
            });
            // Reload reads the store from disk again, so the checks below show what was actually
            // saved.
            TodoStore.Reload();
            var read = TodoStore.Items.Single();
            Assert.Equal("写周报", read.Text);
            Assert.True(read.Done);
            // Marking the item done also records when that happened.
            Assert.NotNull(read.DoneAt);
            Assert.Equal(new DateTime(2026, 3, 12, 9, 45, 0), read.Due);
        }

        [Fact]
        public void AnImpossibleDateIsRefusedAndTheTodoKeepsItsDueValue()
        {
            OnUi(async () =>
            {
                var form = new TodoListForm();
                Find<TextBox>(form, "todo-new").Text = "交房租";
                Click(form, "todo-add");
                var date = Find<ReminderField>(form, "todo-date");
                var before = date.Value;
                Input(date).Text = "2026-02-30";
                // Commit refuses a date that does not exist and leaves Value as it was.
                Assert.False(date.Commit());
                Assert.Equal(before, date.Value);
                // The impossible text is still in the field when set-due is clicked, and no due
                // time is stored.
                Click(form, "todo-set-due");
                await Pump(20);
                // A possible date typed in is accepted.
                Input(date).Text = "2026-02-28";
                Assert.True(date.Commit());
                Assert.Equal(new DateTime(2026, 2, 28), date.Value.Date);
            });
            TodoStore.Reload();
            Assert.Null(TodoStore.Items.Single().Due);
        }

        [Fact]
        public void UpAndDownStepTheSegmentUnderTheCaret()
        {
            // InputKeyDown is private, so the key is handed to it directly with the caret placed
            // first.
            var step = typeof(ReminderField).GetMethod("InputKeyDown", BindingFlags.NonPublic | BindingFlags.Instance);
            Action<ReminderField, int, Keys> press = (field, caret, key) =>
            {
                Input(field).Select(caret, 0);
                step.Invoke(field, new object[] { Input(field), new KeyEventArgs(key) });
            };
            OnUi(async () =>
            {
                using (var date = new ReminderField(true, NoteTheme.Default) { Value = new DateTime(2026, 1, 31, 8, 0, 0) })
                using (var time = new ReminderField(false, NoteTheme.Default) { Value = new DateTime(2026, 5, 6, 23, 30, 0) })
                {
                    press(date, 6, Keys.Up);
                    // Caret 6 sits on the month: stepping up from January 31 gives February 28,
                    // clamped to the length of the month in 2026.
                    Assert.Equal(new DateTime(2026, 2, 28), date.Value.Date);
                    press(date, 2, Keys.Down);
                    // Caret 2 sits on the year, and stepping it down keeps February 28.
                    Assert.Equal(new DateTime(2025, 2, 28), date.Value.Date);
                    press(date, 9, Keys.Up);
                    // Caret 9 sits on the day, and stepping up from February 28, 2025 rolls over
                    // into March 1.
                    Assert.Equal(new DateTime(2025, 3, 1), date.Value.Date);

                    // The form reads only the time field's time of day.
                    press(time, 1, Keys.Up);
                    // The hour wraps from 23 to 0 and keeps the minutes, so 23:30 becomes 0:30.
                    Assert.Equal(new TimeSpan(0, 30, 0), time.Value.TimeOfDay);
                    press(time, 4, Keys.Down);
                    // Caret 4 sits on the minutes, so 0:30 becomes 0:29.
                    Assert.Equal(new TimeSpan(0, 29, 0), time.Value.TimeOfDay);
                    Input(time).Text = "07:15";
                    Assert.True(time.Commit());
                    Assert.Equal(new TimeSpan(7, 15, 0), time.Value.TimeOfDay);
                }
                await Pump(0);
            });
        }

        [Fact]
        public void ChangesAfterPreparingStayPendingSeenDeletionsWaitForTheCloudAndTodosStayWithTheirAccount()
        {
            var kept = TodoStore.Add("a");
            var deleted = TodoStore.Add("b");
            var sent = TodoStore.PrepareCloudChanges("u1");
            TodoStore.Update(kept, item => item.Text = "a2");
            TodoStore.AcknowledgeCloudChanges("u1", sent);
            // Kept was changed after it was prepared, so acknowledging the old snapshot leaves it
            // pending; b is no longer pending.
            Assert.Equal(new[] { kept.CloudId }, TodoStore.PrepareCloudChanges("u1").Select(item => item.CloudId));

            TodoStore.Delete(deleted);
            TodoStore.Reload();
            Assert.Equal(new[] { "a2" }, TodoStore.Items.Select(item => item.Text));
            var pending = TodoStore.PrepareCloudChanges("u1");
            // That deletion is then prepared for u1 with DeletedAt set.
            Assert.Equal(deleted.CloudId, pending.Single(item => item.DeletedAt != null).CloudId);
            TodoStore.AcknowledgeCloudChanges("u1", pending);
            Assert.False(TodoStore.HasPendingCloudChanges("u1"));

            var local = TodoStore.Add("never sent");
            TodoStore.Delete(local);
            Assert.False(TodoStore.HasPendingCloudChanges("u1"));
            TodoStore.Reload();
            Assert.Single(TodoStore.Items);

            // A todo acknowledged by u1 is not prepared for u2, even when changed; a new one is.
            TodoStore.Update(TodoStore.Items.Single(), item => item.Text = "a3");
            var fresh = TodoStore.Add("new");
            Assert.Equal(new[] { fresh.CloudId }, TodoStore.PrepareCloudChanges("u2").Select(item => item.CloudId));
            Assert.Equal(2, TodoStore.PrepareCloudChanges("u1").Count);
        }
    }
}
