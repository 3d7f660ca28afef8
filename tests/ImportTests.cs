/*
 * Runs the importer against a bank, per-entry .wem files and a tab-separated name table written
 * into the temporary directory. Each .wem holds its own 4-byte ID, so a misrouted copy shows up.
 * Each output pair is checked: the .wem copied under the table's name and the bank entry's bytes
 * saved as the .stub. The refusal test covers a table missing an entry's row and a name that would
 * leave the output folder.
 */
using System;
using System.IO;
using System.Linq;
using T7Jukebox.Util;
using Xunit;

namespace T7Jukebox.Tests
{
    public class ImportTests : BankTestBase
    {
        /// <summary>
        /// Table rows pair Entries in order with the given names, so passing fewer than three names
        /// leaves the last entries without a row.
        /// </summary>
        private static void WriteBankFiles(params string[] names)
        {
            File.WriteAllBytes("music.bnk", MakeBank(28, Entries));
            foreach ((int ID, byte[] Data) entry in Entries)
                File.WriteAllBytes(entry.ID + ".wem", BitConverter.GetBytes(entry.ID));
            // The "Streamed Audio" header would not parse as a row, so reading past it fails.
            File.WriteAllText("music.txt", "In Memory Audio\tID\tName\r\n"
                + string.Concat(names.Select((name, i) => $"\t{Entries[i].ID}\t{name}\t\r\n"))
                + "\r\nStreamed Audio\tID\tName\r\n\t301\tStreamed\r\n");
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void ImportWritesWemAndStubPerEntry(bool lineFeedOnly)
        {
            string[] names = { "Jungle", "Arena", "Temple" };
            WriteBankFiles(names);
            // A table saved with LF line endings still has its blank line skipped.
            if (lineFeedOnly)
                File.WriteAllText("music.txt", File.ReadAllText("music.txt").Replace("\r\n", "\n"));
            // Folder Classic/Set lands in BGM/Classic-Set, with the separator flattened to a dash.
            SoundbankImporter.ImportSoundbank(Path.GetFullPath("music.bnk"), "Classic/Set");

            for (int i = 0; i < names.Length; i++)
            {
                Assert.Equal(BitConverter.GetBytes(Entries[i].ID), File.ReadAllBytes($"BGM/Classic-Set/{names[i]}.wem"));
                Assert.Equal(Entries[i].Data, File.ReadAllBytes($"BGM/Classic-Set/{names[i]}.stub"));
            }
        }

        [Fact]
        public void ImportRefusesTableWithoutAnIdAndNameOutsideItsFolder()
        {
            WriteBankFiles("Jungle", "Arena");
            // Entry 203 has no row in the table, so the import fails with IOException.
            Assert.Throws<IOException>(() => SoundbankImporter.ImportSoundbank(Path.GetFullPath("music.bnk"), "Classic"));

            // Rewriting the files in place gives every entry a row, but the third name climbs out
            // of the folder.
            WriteBankFiles("Jungle", "Arena", "../x");
            Assert.Throws<IOException>(() => SoundbankImporter.ImportSoundbank(Path.GetFullPath("music.bnk"), "Classic"));
            // The name ../x under folder Classic would resolve to BGM/x.wem, and that file must
            // not exist after the refusal.
            Assert.False(File.Exists("BGM/x.wem"));
        }
    }
}
