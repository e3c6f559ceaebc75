/*
 * Tests for the note store, run against the data folder that DataFolderTest provides. The first
 * test follows one note through its whole life: it is saved from an editor, listed by
 * Quick.ReadNotes, matched by a search, listed from its NoteIndex entry, read again after a
 * change, and deleted along with its sidecar file and its index entry. The other tests call
 * NoteIndex and NoteImages directly. They cover how embedded RTF groups are found and swapped for
 * a placeholder, how titles and summaries are cut from plain text, how incognito mode stops the
 * index being written, and how pictures are decoded from \pict hex.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Text;
using VelleTix.utils;
using Xunit;

namespace VelleTix.Tests
{
    public class NoteTests : DataFolderTest
    {
        [Fact]
        public void AWrittenNoteIsListedFoundReindexedAndDeleted()
        {
            string path = Quick.NewNotePath();
            OnUi(async () =>
            {
                // The editor and the Quick window are built and closed inside OnUi, so every form
                // is handled on the UI thread that the base class runs.
                var editor = new note(path);
                editor.Show();
                editor.Editor.AppendText("Shopping list\nbuy apples and pears");
                // Closing the main window saves the open note before the program ends.
                var quick = new Quick();
                quick.Show();
                quick.Close();
                // DiscardAndClose closes the editor without saving again, so the only saved
                // content is the text that closing Quick wrote.
                editor.DiscardAndClose();
                // Lets queued UI work finish before the test reads the note from disk outside
                // OnUi.
                await Pump(50);
            });
            var item = Quick.ReadNotes().Single();
            Assert.Equal(Path.GetFullPath(path), item.Path);
            // The first line of the note becomes its title and the remaining line becomes its
            // summary.
            Assert.Equal("Shopping list", item.Title);
            Assert.Equal("buy apples and pears", item.Summary);
            // Matching ignores case, and every word of the query has to occur in the note: "PEARS
            // shopping" matches, but "pears plums" does not, because "plums" is absent.
            Assert.True(Quick.Matches(item, "PEARS shopping"));
            Assert.False(Quick.Matches(item, "pears plums"));

            // An unchanged file is listed from its index entry; a changed one is read again.
            var info = new FileInfo(path);
            // The entry records the file's current write time and length, so ReadNotes treats the
            // file as unchanged and takes the title from the index instead of the file.
            NoteIndex.Load().Set(item.Path, NoteIndex.FromText("From the index", info.LastWriteTime, info.Length));
            Assert.Equal("From the index", Quick.ReadNotes().Single().Title);
            File.WriteAllText(path, @"{\rtf1\ansi Changed title\par}");
            // Moving the write time forward a minute makes sure the stamp differs from the indexed
            // one, whatever the file system's time resolution.
            File.SetLastWriteTime(path, info.LastWriteTime.AddMinutes(1));
            Assert.Equal("Changed title", Quick.ReadNotes().Single().Title);

            // A sidecar metadata file is created so the test can check that Delete removes it
            // along with the note.
            File.WriteAllText(path + ".meta.json", "{\"ThemeId\":2}");
            Quick.Delete(path);
            Assert.False(File.Exists(path));
            Assert.False(File.Exists(path + ".meta.json"));
            // Delete also drops the note's entry from index.json, so the changed title no longer
            // appears anywhere in that file.
            Assert.DoesNotContain("Changed", File.ReadAllText(Path.Combine(Root, "index.json")));
            Assert.Empty(Quick.ReadNotes());
        }

        [Fact]
        public void EmbeddedGroupsAreFoundAndReplacedByThePlaceholder()
        {
            const string nested = @"{\rtf1 before {\*\shppict{\pict\pngblip 89504e47}} after}";
            const string binary = @"{\rtf1 a {\object\objdata\bin4 }{}{} b}";
            const string escaped = @"{\rtf1 \{\pict not a group\} text}";
            // A \pict nested inside a \*\shppict group still counts as embedded content, and so
            // does an \object group.
            Assert.True(NoteIndex.HasEmbeddedContent(nested));
            Assert.True(NoteIndex.HasEmbeddedContent(binary));
            // An escaped brace is text, not a group, so "\pict" after it is never read as a
            // picture.
            Assert.False(NoteIndex.HasEmbeddedContent(escaped));
            // The whole outer \*\shppict group, wrapper included, is replaced by one placeholder
            // group, and the text around it is kept.
            Assert.Equal(@"{\rtf1 before {\uc1 [\u22270?\u29255?]} after}", NoteIndex.TextOnlyRtf(nested));
            // The \bin bytes hold braces that must not end the group early.
            Assert.Equal(@"{\rtf1 a {\uc1 [\u22270?\u29255?]} b}", NoteIndex.TextOnlyRtf(binary));
            Assert.Equal(escaped, NoteIndex.TextOnlyRtf(escaped));
        }

        [Fact]
        public void TitlesComeFromTheFirstLineAndLongLinesAreCut()
        {
            // Text that holds only whitespace falls back to the fixed placeholder title.
            Assert.Equal("（空便签）", NoteIndex.FromText(" \n\t\n", DateTime.Now, 0).Title);
            var entry = NoteIndex.FromText("\n  first  \nsecond\n\nthird", DateTime.Now, 0);
            // The leading empty line is skipped, and the title keeps its leading spaces but loses
            // its trailing ones.
            Assert.Equal("  first", entry.Title);
            // The blank line between "second" and "third" is dropped from the summary.
            Assert.Equal("second\nthird", entry.Summary);
            // A 300-character line is cut to its first 256 characters, and an ellipsis is added.
            Assert.Equal(new string('a', 256) + "…", NoteIndex.FromText(new string('a', 300), DateTime.Now, 0).Title);
            // A high surrogate at the cut is left out with its pair.
            string emoji = new string('a', 255) + "😀" + new string('b', 50);
            // The emoji takes characters 255 and 256, so a cut at 256 would split the pair; the
            // title stops after 255 characters instead.
            Assert.Equal(new string('a', 255) + "…", NoteIndex.FromText(emoji, DateTime.Now, 0).Title);
        }

        [Fact]
        public void TheIndexIsNotWrittenInIncognito()
        {
            InitConfig.SetConfigValue("incognito", "true");
            var index = NoteIndex.Load();
            index.Set(Path.Combine(Root, "a.rtf"), NoteIndex.FromText("x", DateTime.Now, 1));
            // With incognito set, Save writes no index file at all.
            index.Save();
            Assert.False(File.Exists(Path.Combine(Root, "index.json")));
            InitConfig.SetConfigValue("incognito", null);
            // Clearing incognito and saving the same in-memory index now writes the file, so the
            // entry set earlier was kept in memory.
            index.Save();
            Assert.True(File.Exists(Path.Combine(Root, "index.json")));
        }

        [Fact]
        public void PicturesAreExtractedFromPngAndMetafileGroups()
        {
            using (var source = new Bitmap(2, 1))
            using (var stream = new MemoryStream())
            {
                source.SetPixel(0, 0, Color.Red);
                source.SetPixel(1, 0, Color.Blue);
                source.Save(stream, ImageFormat.Png);
                // The \*\blipuid group comes before the picture data, so Extract has to step past
                // it to reach the PNG hex.
                string rtf = @"{\rtf1{\pict{\*\blipuid 0123456789abcdef0123456789abcdef}\pngblip\picw2\pich1 " + Hex(stream.ToArray()) + "}}";
                using (var image = NoteImages.Extract(rtf))
                {
                    // Both pixels of the 2x1 bitmap come back with their colours, which shows the
                    // hex was decoded byte for byte.
                    Assert.Equal(Color.Red.ToArgb(), image.GetPixel(0, 0).ToArgb());
                    Assert.Equal(Color.Blue.ToArgb(), image.GetPixel(1, 0).ToArgb());
                }
            }
            // A metafile record around a 2x2 24-bit DIB; rows are bottom-up and padded to 4 bytes.
            var dib = new MemoryStream();
            var writer = new BinaryWriter(dib);
            writer.Write(new byte[] { 1, 0, 9, 0, 0, 3, 7, 7 });
            // These are the fields of a standard 40-byte BITMAPINFOHEADER: width 2, height 2, one
            // plane and 24 bits per pixel.
            writer.Write(40); writer.Write(2); writer.Write(2); writer.Write((short)1); writer.Write((short)24);
            // No compression, and an image size of 16 bytes, which is two rows of 8 bytes each (6
            // bytes of pixels plus 2 bytes of padding).
            writer.Write(0); writer.Write(16); writer.Write(0); writer.Write(0); writer.Write(0); writer.Write(0);
            // Pixels are stored as BGR. The bottom row is two green-only pixels, which come out as
            // Lime. The top row is blue (255,0,0) followed by white.
            writer.Write(new byte[] { 0, 255, 0, 0, 255, 0, 0, 0, 255, 0, 0, 255, 255, 255, 0, 0 });
            using (var image = NoteImages.Extract(@"{\rtf1{\pict\wmetafile8\picw2\pich2 " + Hex(dib.ToArray()) + "}}"))
            {
                // The top row of the image is the second stored row, so (0,0) is blue and (1,0) is
                // white, while (0,1) reads from the first stored row.
                Assert.Equal(Color.Blue.ToArgb(), image.GetPixel(0, 0).ToArgb());
                Assert.Equal(Color.White.ToArgb(), image.GetPixel(1, 0).ToArgb());
                Assert.Equal(Color.Lime.ToArgb(), image.GetPixel(0, 1).ToArgb());
            }
        }

        /// <summary>
        /// Writes each byte as two lowercase hex digits, the form \pict data takes in RTF.
        /// </summary>
        private static string Hex(byte[] bytes)
        {
            var text = new StringBuilder();
            foreach (byte b in bytes) text.Append(b.ToString("x2"));
            return text.ToString();
        }
    }
}
