using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json;

namespace VelleTix.utils
{
    internal enum TodoRepeat { None, Daily, Weekly, Monthly }

    internal sealed class TodoItem
    {
        public string CloudId { get; set; } = Guid.NewGuid().ToString();
        /// <summary>Bumped on every local change; the cloud keeps the highest revision per id.</summary>
        public long CloudRevision { get; set; } = 1;
        public string Text { get; set; }
        public DateTime Created { get; set; }
        public DateTime? Due { get; set; }
        public bool Done { get; set; }
        public DateTime? DoneAt { get; set; }
        public TodoRepeat Repeat { get; set; }
        public DateTime? DeletedAt { get; set; }
        /// <summary>The account that acknowledged the item last, and at which revision.</summary>
        public string SyncedOwner { get; set; }
        public long SyncedRevision { get; set; }

        internal TodoItem Copy() { return (TodoItem)MemberwiseClone(); }
    }

    /// <summary>The todos, kept in todos.json under Storage.Root, and what the cloud has not seen of them.</summary>
    internal static class TodoStore
    {
        private static readonly object gate = new object();
        private static List<TodoItem> items;
        private static string loadedFrom;
        private static bool unsaved;

        /// <summary>Raised after every change, on the thread that made it.</summary>
        internal static event Action Changed;

        private static string FilePath { get { return Path.Combine(Storage.Root, "todos.json"); } }

        private static List<TodoItem> All
        {
            get
            {
                // Reloaded when the data folder changes, as the note index does.
                if (items == null || loadedFrom != FilePath) Reload();
                return items;
            }
        }

        internal static void Reload()
        {
            lock (gate)
            {
                loadedFrom = FilePath;
                unsaved = false;
                try { items = File.Exists(FilePath) ? JsonConvert.DeserializeObject<List<TodoItem>>(File.ReadAllText(FilePath)) ?? new List<TodoItem>() : new List<TodoItem>(); }
                catch (JsonException ex) { Program.LogError(ex); items = new List<TodoItem>(); }
            }
        }

        /// <summary>The todos the user sees: deletions waiting for the cloud are left out.</summary>
        internal static IReadOnlyList<TodoItem> Items
        {
            get { lock (gate) return All.Where(item => item.DeletedAt == null).ToList(); }
        }

        internal static TodoItem Add(string text)
        {
            var item = new TodoItem { Text = text, Created = DateTime.Now };
            lock (gate) All.Add(item);
            Commit();
            return item;
        }

        internal static void Update(TodoItem item, Action<TodoItem> change)
        {
            lock (gate) { change(item); item.CloudRevision++; }
            Commit();
        }

        /// <summary>
        /// An item the cloud has seen stays, marked deleted, until the deletion is acknowledged;
        /// one it never saw goes at once.
        /// </summary>
        internal static void Delete(TodoItem item)
        {
            lock (gate)
            {
                if (item.SyncedOwner == null) All.Remove(item);
                else { item.DeletedAt = DateTime.Now; item.CloudRevision++; }
            }
            Commit();
        }

        private static void Commit()
        {
            lock (gate) unsaved = true;
            TryFlush();
            Changed?.Invoke();
        }

        /// <summary>Writes pending changes; false when the file could not be written (they stay pending).</summary>
        internal static bool TryFlush()
        {
            lock (gate)
            {
                if (!unsaved) return true;
                try
                {
                    Storage.WriteText(FilePath, JsonConvert.SerializeObject(All, Formatting.Indented));
                    unsaved = false;
                    return true;
                }
                catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
                {
                    Program.LogError(ex);
                    return false;
                }
            }
        }

        /// <summary>
        /// An item no account has acknowledged goes to whoever is signed in; one an account
        /// acknowledged belongs to that account, as a claimed note does, and is pending only for
        /// it when changed since.
        /// </summary>
        private static bool Pending(TodoItem item, string owner) { return (item.SyncedOwner == null || item.SyncedOwner == owner) && item.SyncedRevision != item.CloudRevision; }

        internal static bool HasPendingCloudChanges(string owner)
        {
            lock (gate) return All.Any(item => Pending(item, owner));
        }

        /// <summary>Copies of the items the owner's cloud has not seen at their current revision.</summary>
        internal static List<TodoItem> PrepareCloudChanges(string owner)
        {
            lock (gate) return All.Where(item => Pending(item, owner)).Select(item => item.Copy()).ToList();
        }

        /// <summary>
        /// Marks the sent copies as seen. An item changed after it was prepared has a newer
        /// revision than its copy and stays pending; an acknowledged deletion is dropped.
        /// </summary>
        internal static void AcknowledgeCloudChanges(string owner, IEnumerable<TodoItem> sent)
        {
            lock (gate)
            {
                foreach (var copy in sent)
                {
                    var item = All.FirstOrDefault(candidate => candidate.CloudId == copy.CloudId);
                    if (item == null || item.CloudRevision != copy.CloudRevision) continue;
                    if (item.DeletedAt != null) All.Remove(item);
                    else { item.SyncedOwner = owner; item.SyncedRevision = item.CloudRevision; }
                }
                unsaved = true;
                TryFlush();
            }
        }
    }
}
