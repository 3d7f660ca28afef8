/*
 * Imports the entries of an unencrypted bank into per-folder files under BGM. The bank is parsed
 * with BNKHandler, and a .txt table with the same base name beside it maps each entry ID to a
 * name. For each entry, the bank's embedded bytes are written as <name>.stub and the loose
 * <ID>.wem beside the bank is copied as <name>.wem. These are the two extensions ConstructPak
 * appends to a BGM's Path.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using T7Jukebox.Models;

namespace T7Jukebox.Util
{
    public static class SoundbankImporter
    {
        public static void ImportSoundbank(string FilePath, string Directory)
        {
            // false means the source bank is read as plain bytes, not passed through decryption.
            BNKHandler bnkHandler = new BNKHandler(FilePath, false);
            bnkHandler.ReadSoundbank();
            string txtPath = Path.GetDirectoryName(FilePath) + Path.DirectorySeparatorChar + Path.GetFileNameWithoutExtension(FilePath) + ".txt";
            List<BankInfo> wwiseBankTable = GetWwiseBankTable(txtPath);
            foreach (Soundbank Bank in bnkHandler.Soundbanks)
            {
                byte[] streamBytes = bnkHandler.ReadData(Bank.Offset, Bank.Size);
                // Every entry needs a loose <ID>.wem beside the bank; a missing one throws here,
                // before the table lookup.
                byte[] fileBytes = File.ReadAllBytes(Path.GetDirectoryName(FilePath) + Path.DirectorySeparatorChar + Bank.ID + ".wem");
                BankInfo bI = wwiseBankTable.FirstOrDefault(S => S.ID == Bank.ID);
                // An ID absent from the table stops the import, but files already written for
                // earlier entries remain.
                if (bI == null)
                    throw new IOException("Invalid Wwise soundbank list. Please make sure that all individual .WEM sounds, the .BNK file, and a .TXT file containing all sound IDs and names are in the same directory.");

                // Separators in the folder name become hyphens, so "Stage/Music" becomes the
                // folder "BGM/Stage-Music".
                string escapedName = Directory.Replace('/', '-').Replace('\\', '-');
                string bankDirectory = CombineWithin("BGM", escapedName);
                System.IO.Directory.CreateDirectory(bankDirectory);
                File.WriteAllBytes(CombineWithin(bankDirectory, bI.Name + ".wem"), fileBytes);
                File.WriteAllBytes(CombineWithin(bankDirectory, bI.Name + ".stub"), streamBytes);
            }
        }

        /// <summary>
        /// Resolves name under baseFolder and throws unless the full path starts with baseFolder's
        /// full path plus a separator, compared case-insensitively. Adding the separator to both
        /// sides stops "BGM2" from matching "BGM". A name like "..\x" or a rooted path fails.
        /// </summary>
        private static string CombineWithin(string baseFolder, string name)
        {
            char[] separators = { Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar };
            string basePath = Path.GetFullPath(baseFolder).TrimEnd(separators) + Path.DirectorySeparatorChar;
            string fullPath = Path.GetFullPath(Path.Combine(baseFolder, name));
            if (!(fullPath.TrimEnd(separators) + Path.DirectorySeparatorChar).StartsWith(basePath, StringComparison.OrdinalIgnoreCase))
                throw new IOException("Invalid name in Wwise soundbank list: " + name);
            return fullPath;
        }
        /// <summary>
        /// Skips the first line and blank lines, stops at the first line starting "Streamed Audio",
        /// and takes tab column 1 as the ID and column 2 as the name. "x\t123\tTheme" gives ID 123
        /// and name "Theme". A non-numeric ID or fewer than three columns throws.
        /// </summary>
        private static List<BankInfo> GetWwiseBankTable(string TextFile)
        {
            string content = File.ReadAllText(TextFile);
            List<BankInfo> Infos = new List<BankInfo>();
            // Splitting on '\n' leaves '\r' at line ends, which the Trim calls below remove.
            foreach (string tableDump in content.TrimEnd().Split('\n').Skip(1).ToArray())
            {
                if (tableDump.Trim('\r').Length == 0)
                    continue;
                if (tableDump.StartsWith("Streamed Audio"))
                    break;
                BankInfo BI = new BankInfo();
                string[] split = tableDump.Split('\t');
                BI.ID = int.Parse(split[1].Trim('\r'));
                BI.Name = split[2].Trim();
                Infos.Add(BI);
            }
            return Infos;
        }
    }
}
