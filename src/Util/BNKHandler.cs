/*
 * Loads a sound bank into memory, parses its BKHD, DIDX, DATA and HIRC sections, and builds a new
 * bank and a pak from stages that have chosen music. The constructor fills BNKStream, decrypting
 * it if asked. ReadSoundbank must run next to fill Soundbanks, BKHDSection and HIRCSection, which
 * ConstructPak and WriteSoundbank rely on. ConstructPak stages files in a relative temporary tree,
 * calls WriteSoundbank for embedded stages, runs an external packer and deletes the tree,
 * advancing a Progress once per declared step. ReadData and ReadInt read from BNKStream's current
 * position, so parsing depends on call order.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using T7Jukebox.Models;
using T7Jukebox.Util.Models;

namespace T7Jukebox.Util
{
    public class BNKHandler : IDisposable
    {
        /// <summary>
        /// BKHD contents without the tag and length; WriteSoundbank writes a fresh tag and length
        /// before them.
        /// </summary>
        private byte[] BKHDSection;
        /// <summary>
        /// The whole HIRC section including its 8-byte header, copied unchanged into rebuilt banks
        /// before their size fields are patched.
        /// </summary>
        private byte[] HIRCSection;
        private MemoryStream BNKStream;
        /// <summary>
        /// Filled by ReadSoundbank in DIDX order; ConstructPak replaces the Data and Size of these
        /// same objects in place.
        /// </summary>
        public List<Soundbank> Soundbanks { get; set; }
        private string FileName;

        #region Methods
        public BNKHandler(string fileName, bool decrypt)
        {
            this.FileName = fileName;

            using (FileStream fileStream = File.Open(fileName, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                if (decrypt)
                {
                    // Only the leading multiple of 16 bytes is decrypted, and the tail is kept as
                    // read and appended afterwards. A 1000-byte file gives padding 8: the first
                    // 992 bytes are decrypted and the last 8 are copied raw.
                    int padding = (int)(fileStream.Length % 16);
                    fileStream.Seek(-padding, SeekOrigin.End);
                    byte[] paddingbyte = new byte[padding];
                    fileStream.Read(paddingbyte, 0, padding);
                    fileStream.Seek(0, SeekOrigin.Begin);
                    int remaining = (int)fileStream.Length - padding;
                    int offset = 0;
                    byte[] filebytes = new byte[remaining];
                    // Read may return fewer bytes than asked, so the loop repeats until the buffer
                    // is full or the stream ends.
                    while (remaining > 0)
                    {
                        int read = fileStream.Read(filebytes, offset, remaining);
                        if (read <= 0)
                            break;
                        offset += read;
                        remaining -= read;
                    }

                    byte[] result = BNKCrypto.DecryptSoundbank(filebytes);

                    byte[] final = new byte[result.Length + paddingbyte.Length];
                    result.CopyTo(final, 0);
                    paddingbyte.CopyTo(final, result.Length);
                    BNKStream = new MemoryStream(final);
                }
                else
                {
                    // Position is left at the end here, but ReadSoundbank seeks from the start.
                    BNKStream = new MemoryStream();
                    fileStream.CopyTo(BNKStream);
                }
            }
        }

        /// <summary>
        /// Parses from offset 0 and expects BKHD, DIDX, DATA, then HIRC, each with a 4-byte tag and
        /// a 4-byte length. It fills every entry's Data, records its HIRC size-field location, and
        /// keeps the BKHD contents and the HIRC section for WriteSoundbank, which emits only these
        /// four sections.
        /// </summary>
        public void ReadSoundbank()
        {
            //
            // Initialize list of soundbanks
            //
            Soundbanks = new List<Soundbank>();
            // Skipping Signature and Length
            BNKStream.Seek(4, SeekOrigin.Begin);
            // The length excludes the 8-byte header, so BKHDSection holds the contents only.
            int BKHDLength = ReadInt(4);
            BKHDSection = ReadData(BKHDLength); //Return BKHD and contents
            BNKStream.Seek(4, SeekOrigin.Current); // Skipping Signature
            int DIDXLength = ReadInt(4);
            int SoundbankCount = DIDXLength / 12;
            for (int i = 0; i < SoundbankCount; i++)
            {
                Soundbank S = new Soundbank();
                S.ID = ReadInt(4);
                S.RelativeOffset = ReadInt(4);
                // 24 is the three 8-byte headers before the DATA payload. With BKHDLength 28 and
                // DIDXLength 36 (three entries), a relative offset of 0 gives 8+28+8+36+8 = 88.
                S.Offset = S.RelativeOffset + BKHDLength + DIDXLength + 24;
                S.Size = ReadInt(4);
                Soundbanks.Add(S);
            }

            BNKStream.Seek(4, SeekOrigin.Current); // Skip DATA header
            // The DATA length is read only to move past it, since each entry is located by its own
            // offset.
            ReadInt(4);
            // Sorted by offset, so after the loop the stream sits at the end of the highest-placed
            // entry, which is taken as the HIRC start. With no entries it stays just after the
            // DATA header.
            foreach (Soundbank S in Soundbanks.OrderBy(S => S.Offset))
            {
                BNKStream.Seek(S.Offset, SeekOrigin.Begin);
                S.Data = ReadData(S.Size);
            }

            long HIRCPointerStart = BNKStream.Position; // Need this pointer so that you can use it again to read HIRC
            BNKStream.Seek(4, SeekOrigin.Current);

            // The HIRC length excludes the 8-byte tag and length header but counts the 4-byte
            // object count, which is skipped here and so taken off the counter.
            int HIRCLength = ReadInt(4);
            int counter = HIRCLength - 4;
            BNKStream.Seek(4, SeekOrigin.Current);
            List<int> DiscardThisPlease = new List<int>();
            List<Soundbank> ListOfSoundbanks = new List<Soundbank>();
            // Each object is a type byte, a 4-byte length and that many bytes, so the counter
            // falls by length + 5 per object until the declared section is used up.
            while (counter > 0)
            {
                int DataType = BNKStream.ReadByte();
                DiscardThisPlease.Add(DataType);
                int DataLength = ReadInt(4);
                counter -= (DataLength + 5);
                long returnpoint = BNKStream.Position;
                // Skips 8 bytes past the length and tests the next byte; when it is 0x01, the
                // following 4 bytes are read as an entry ID.
                BNKStream.Seek(8, SeekOrigin.Current);
                if (BNKStream.ReadByte() == 0x01)
                {
                    int itemID = ReadInt(4);
                    Soundbank CurrentBank = Soundbanks.FirstOrDefault(x => x.ID == itemID);
                    // Other objects can hold 0x01 there too; an ID with no embedded file is passed by.
                    if (CurrentBank != null)
                    {
                        // Records where the 4 bytes after the ID sit, relative to the HIRC tag,
                        // and WriteSoundbank overwrites them with the entry's Size. For the first
                        // object this is 12+1+4+8+1+4 = 30, so 0 never names a real location and
                        // marks entries without one.
                        CurrentBank.HIRCSizePointer = (int)BNKStream.Position - (int)HIRCPointerStart;
                        ListOfSoundbanks.Add(CurrentBank);
                    }
                }
                // Returns to just after the length and then jumps the full object length, so the
                // next object is reached whatever was read inside this one.
                BNKStream.Seek(returnpoint, SeekOrigin.Begin);
                BNKStream.Seek(DataLength, SeekOrigin.Current);
            }

            // Read HIRC Section
            HIRCSection = ReadData((int)HIRCPointerStart, HIRCLength + 8);
        }

        /// <summary>
        /// Reads from the current position; if the stream ends first, the remaining bytes stay
        /// zero, and the array is always length long.
        /// </summary>
        public byte[] ReadData(int length)
        {
            byte[] bytes = new byte[length];
            int offset = 0;
            while (length > 0)
            {
                int read = BNKStream.Read(bytes, offset, length);
                if (read <= 0)
                    break;
                offset += read;
                length -= read;
            }
            return bytes;
        }

        /// <summary>
        /// Seeks to an absolute position and leaves the stream after the last byte read, so later
        /// sequential reads continue from there.
        /// </summary>
        public byte[] ReadData(int offset, int length)
        {
            BNKStream.Seek(offset, SeekOrigin.Begin);
            return ReadData(length);
        }

        /// <summary>
        /// Decodes in platform byte order via BitConverter. A numberOfBytes below 4 makes ToInt32
        /// throw, and bytes past the fourth are read but ignored.
        /// </summary>
        public int ReadInt(int numberOfBytes)
        {
            return BitConverter.ToInt32(ReadData(numberOfBytes), 0);
        }

        /// <summary>
        /// Needs ReadSoundbank first when any embedded stage has custom music, because it edits
        /// Soundbanks and writes BKHDSection and HIRCSection. Paths are relative to the working
        /// directory: files are staged in a content tree, packed into Jukebox_P.pak, and the tree
        /// is then deleted.
        /// </summary>
        public async Task ConstructPak(List<Stage> stages, Progress progress)
        {
            // Separate stages with custom BGM and stages with default BGM
            IEnumerable<Stage> customStages = stages.Where(s => s.SelectedBGM != BGM.Default);

            IEnumerable<Stage> streamedStages = customStages.Where(s => !s.Embedded);
            IEnumerable<Stage> zeroLatencyStages = customStages.Where(s => s.Embedded);

            // Declares 3 steps, or 5 when embedded stages exist, matching the progress.Step calls
            // below one for one.
            progress.AddStep("Copying .wem files...");
            if(zeroLatencyStages.Any())
            {
                progress.AddStep("Building soundbank...");
                progress.AddStep("Copying zero latency sounds...");
            }
            progress.AddStep("Running u4pak...");
            progress.AddStep("Cleaning up...");

            string tempDirectory = Path.Combine("TekkenGame", "Content", "WwiseAudio", "Windows");
            
            // Copy .wem files to the soundbank path
            await Task.Run(() =>
            {
                Directory.CreateDirectory(tempDirectory);
                foreach (Stage s in streamedStages)
                {
                    // Path has no extension; the same .wem bytes are written under both sound IDs.
                    byte[] bytes = File.ReadAllBytes(s.SelectedBGM.Path + ".wem");
                    File.WriteAllBytes(Path.Combine(tempDirectory, s.DefaultSoundbankID + ".wem"), bytes);
                    File.WriteAllBytes(Path.Combine(tempDirectory, s.DefaultSoundbankID2 + ".wem"), bytes);
                }
                progress.Step();
            });

            if (zeroLatencyStages.Any())
            {
                // These are the entries whose ID is an embedded stage's primary ID. Their bytes
                // become that stage's .stub file and Size follows, so the rebuilt DIDX and HIRC
                // size fields carry the new length. The objects belong to the handler, so the
                // change stays on the instance.
                IEnumerable<Soundbank> existingSoundbanks = Soundbanks.Where(S => zeroLatencyStages.Select(ES => ES.DefaultSoundbankID).Contains(S.ID));
                IEnumerable<Soundbank> otherSoundbanks = Soundbanks.Except(existingSoundbanks);

                // Replace .WEM with new .WEM
                foreach (Soundbank S in existingSoundbanks)
                {
                    byte[] bytes = File.ReadAllBytes(zeroLatencyStages.FirstOrDefault(SB => SB.DefaultSoundbankID == S.ID).SelectedBGM.Path + ".stub");
                    S.Data = bytes;
                    S.Size = bytes.Length;
                }

                // Order soundbanks by ID prior to saving as bnk file
                IOrderedEnumerable<Soundbank> newSoundbankList = existingSoundbanks.Union(otherSoundbanks).OrderBy(S => S.ID);

                // The union holds each entry once, ordered by ID. It is a deferred query, so
                // WriteSoundbank re-evaluates it on every pass.
                await Task.Run(() =>
                {
                    WriteSoundbank(newSoundbankList, tempDirectory);
                    progress.Step();
                });

                await Task.Run(() =>
                {
                    foreach (Stage s in zeroLatencyStages)
                    {
                        // Embedded stages still get their full .wem copied, but only under the
                        // primary ID.
                        byte[] bytes = File.ReadAllBytes(s.SelectedBGM.Path + ".wem");
                        File.WriteAllBytes(Path.Combine(tempDirectory, s.DefaultSoundbankID + ".wem"), bytes);
                    }
                    progress.Step();
                });
            }

            // Run u4pak.exe to build pak.
            await Task.Run(() =>
            {
                using Process process = new Process();
                // Runs the packer hidden over the staged tree and waits; the result is checked by
                // whether Jukebox_P.pak exists rather than by exit code.
                process.StartInfo = new ProcessStartInfo
                {
                    WindowStyle = ProcessWindowStyle.Hidden,
                    FileName = "u4pak.exe",
                    Arguments = "pack Jukebox_P.pak TekkenGame"
                };

                process.Start();
                process.WaitForExit();

                if (!File.Exists("Jukebox_P.pak"))
                    throw new IOException("Unspecified error while generating Jukebox_P.pak.");

                progress.Step();
            });

            // Cleanup
            await Task.Run(() =>
            {
                // Removes the whole staged tree, including the rebuilt bank; an exception in an
                // earlier step ends the method before this runs.
                ClearDirectory("TekkenGame");
                progress.Step();
            });
        }
        /// <summary>
        /// Writes BKHD, DIDX, DATA and HIRC, patches the HIRC size fields, encrypts the
        /// block-aligned leading part and saves AkBankBGM.bnk under path. soundbanks is enumerated
        /// several times, so it must yield the same items in the same order each time.
        /// </summary>
        public void WriteSoundbank(IOrderedEnumerable<Soundbank> soundbanks, String path)
        {
            using(MemoryStream BNK = new MemoryStream())
            {
                BNK.Write(new byte[] { 0x42, 0x4B, 0x48, 0x44 }, 0, 4); //BKHD
                BNK.Write(BitConverter.GetBytes(BKHDSection.Length), 0, 4);
                BNK.Write(BKHDSection, 0, BKHDSection.Length);
                BNK.Write(new byte[] { 0x44, 0x49, 0x44, 0x58 }, 0, 4); //DIDX
                BNK.Write(BitConverter.GetBytes(soundbanks.Count() * 12), 0, 4);
                int totalPadding = 0;
                int baseOffset = 0;
                foreach (Soundbank S in soundbanks)
                {
                    // Offsets are relative to the DATA payload and rounded up to 16. Sizes 100
                    // then 50 give offsets 0 and 112 (12 pad bytes) and a DATA length of 162; no
                    // padding follows the last entry.
                    int padding = baseOffset % 16;

                    int DIDXpadding = padding == 0 ? 0 : 16 - padding;
                    totalPadding += DIDXpadding;
                    baseOffset += DIDXpadding;
                    BNK.Write(BitConverter.GetBytes(S.ID), 0, 4);
                    BNK.Write(BitConverter.GetBytes(baseOffset), 0, 4);
                    BNK.Write(BitConverter.GetBytes(S.Size), 0, 4);
                    baseOffset += S.Size;
                }
                BNK.Write(new byte[] { 0x44, 0x41, 0x54, 0x41 }, 0, 4); //DATA
                int DATALength = soundbanks.Sum(N => N.Size) + totalPadding;
                BNK.Write(BitConverter.GetBytes(DATALength), 0, 4);
                long DATAStart = BNK.Position;

                foreach (Soundbank S in soundbanks)
                {
                    // Entries are aligned relative to the DATA payload, as the table offsets above.
                    long padding = (BNK.Position - DATAStart) % 16;
                    byte[] dataPadding = new byte[padding == 0 ? 0 : 16 - (int)padding];
                    BNK.Write(dataPadding, 0, dataPadding.Length);
                    BNK.Write(S.Data, 0, S.Data.Length);
                }
                // The HIRC copy keeps its own length header, and only the recorded size fields are
                // replaced next.
                long HIRCPosition = BNK.Position;
                BNK.Write(HIRCSection, 0, HIRCSection.Length);

                foreach (Soundbank Bank in soundbanks)
                {
                    // 0 marks an entry for which ReadSoundbank found no size field.
                    if (Bank.HIRCSizePointer != 0)
                    {
                        BNK.Seek(HIRCPosition + Bank.HIRCSizePointer, SeekOrigin.Begin);
                        byte[] HIRCSettingSize = BitConverter.GetBytes(Bank.Size);
                        BNK.Write(HIRCSettingSize, 0, HIRCSettingSize.Length);
                    }
                }

                byte[] BNKBytes = BNK.ToArray();
                // Same split as the constructor's decrypt path: for a 1000-byte bank the first 992
                // bytes are encrypted and the last 8 are appended plain.
                int BNKpadding = (BNKBytes.Length % 16);
                int BNKLength = BNKBytes.Length - BNKpadding;
                byte[] BNKpaddingbytes = new byte[BNKpadding];
                byte[] BNKlengthbytes = new byte[BNKLength];
                Array.Copy(BNKBytes, BNKlengthbytes, BNKLength);
                Array.Copy(BNKBytes, BNKLength, BNKpaddingbytes, 0, BNKpadding);
                byte[] encryptedSoundbankBytes = BNKCrypto.EncryptSoundbank(BNKlengthbytes);
                byte[] encryptedSoundbankBytesWithPadding = new byte[encryptedSoundbankBytes.Length + BNKpadding];
                encryptedSoundbankBytes.CopyTo(encryptedSoundbankBytesWithPadding, 0);
                BNKpaddingbytes.CopyTo(encryptedSoundbankBytesWithPadding, encryptedSoundbankBytes.Length);

                File.WriteAllBytes(Path.Combine(path, "AkBankBGM.bnk"), encryptedSoundbankBytesWithPadding);
            }
        }

        /// <summary>
        /// Deletes the files, recurses into subfolders, then removes the emptied folder; a missing
        /// folder makes GetFiles throw.
        /// </summary>
        public void ClearDirectory(string Directory)
        {
            DirectoryInfo dir = new DirectoryInfo(Directory);
            foreach (FileInfo file in dir.GetFiles()) file.Delete();
            foreach (DirectoryInfo subDirectory in dir.GetDirectories()) ClearDirectory(subDirectory.FullName);
            dir.Delete();
        }
        /// <summary>
        /// Releases the in-memory copy; the source file was already closed by the constructor's
        /// using block.
        /// </summary>
        public void Dispose()
        {
            BNKStream.Close();
            BNKStream.Dispose();
        }
        #endregion
    }
}
