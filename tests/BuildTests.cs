/*
 * Builds a pak end to end from an encrypted game bank and three stages, then opens the pak with a
 * small reader to check which files went in. The expected contents show the stage rules: an
 * embedded stage's stub replaces its entry inside the rewritten bank, a non-embedded stage gets
 * its .wem under both stage IDs, and a stage with no selected track adds nothing. A second test
 * pins the numbering of the step label.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using T7Jukebox.Models;
using T7Jukebox.Util;
using T7Jukebox.Util.Models;
using Xunit;

namespace T7Jukebox.Tests
{
    public class BuildTests : BankTestBase
    {
        /// <summary>
        /// Every packed file's name starts with this prefix, so the assertions compare full pak
        /// paths.
        /// </summary>
        private const string Folder = "TekkenGame/Content/WwiseAudio/Windows/";

        [Fact]
        public async Task ConstructPakPacksTheChosenTracks()
        {
            // The test output's u4pak.exe is placed in the temporary working directory beside the
            // inputs the build reads.
            File.Copy(Path.Combine(AppContext.BaseDirectory, "u4pak.exe"), "u4pak.exe");
            File.WriteAllBytes("game.bnk", Cipher(MakeBank(28, Entries), true));
            Directory.CreateDirectory("BGM/Classic");
            File.WriteAllBytes("BGM/Classic/Jungle.wem", Bytes(5, 7));
            File.WriteAllBytes("BGM/Classic/Jungle.stub", Bytes(40, 8));
            File.WriteAllBytes("BGM/Classic/Arena.wem", Bytes(6, 9));
            List<Stage> stages = new List<Stage>
            {
                new Stage { DefaultSoundbankID = 201, DefaultSoundbankID2 = 301, Embedded = true, SelectedBGM = new BGM { Path = "BGM/Classic/Jungle" } },
                new Stage { DefaultSoundbankID = 202, DefaultSoundbankID2 = 302, SelectedBGM = new BGM { Path = "BGM/Classic/Arena" } },
                new Stage { DefaultSoundbankID = 203, DefaultSoundbankID2 = 303 },
            };
            Progress progress = new Progress();
            using BNKHandler handler = new BNKHandler("game.bnk", true);
            handler.ReadSoundbank();

            await handler.ConstructPak(stages, progress);

            Dictionary<string, byte[]> pak = ReadPak("Jukebox_P.pak");
            // Jungle is embedded, so only 201.wem is packed and 301 is absent. Arena is not, so it
            // appears as both 202 and 302, and the third stage has no track and packs nothing.
            // Ordinal ordering keeps the check independent of the pak's own order.
            Assert.Equal(new[] { "201.wem", "202.wem", "302.wem", "AkBankBGM.bnk" }.Select(n => Folder + n), pak.Keys.Order(StringComparer.Ordinal));
            Assert.Equal(Bytes(5, 7), pak[Folder + "201.wem"]);
            Assert.Equal(Bytes(6, 9), pak[Folder + "202.wem"]);
            Assert.Equal(Bytes(6, 9), pak[Folder + "302.wem"]);
            File.WriteAllBytes("built.bnk", pak[Folder + "AkBankBGM.bnk"]);
            using BNKHandler built = new BNKHandler("built.bnk", true);
            built.ReadSoundbank();
            // The embedded stage's 40-byte stub, not its .wem, now fills entry 201 in the rebuilt
            // bank, which reads back only after decrypting.
            Assert.Equal(Bytes(40, 8), built.Soundbanks.Single(s => s.ID == 201).Data);
            // The build's staging folder under the game path is gone once the pak is written.
            Assert.False(Directory.Exists("TekkenGame"));
            // Five steps are registered and the counter ends on the last one, five of five.
            Assert.Equal((5, 5), (progress.CurrentStep, progress.MaxSteps));
        }

        [Fact]
        public void StepLabelCountsTheStepsGiven()
        {
            Progress progress = new Progress();
            foreach (string description in new[] { "a", "b", "c", "d" })
                progress.AddStep(description);
            // CurrentStep starts at one, so the first label shows step 1 with the first
            // description, and the total is the number of AddStep calls.
            Assert.Equal("(Step 1/4) a", progress.StepLabel);
            progress.Step();
            Assert.Equal("(Step 2/4) b", progress.StepLabel);
        }

        /// <summary>Reads a version 3 pak through its footer and index: name to data.</summary>
        private static Dictionary<string, byte[]> ReadPak(string path)
        {
            byte[] file = File.ReadAllBytes(path);
            using BinaryReader reader = new BinaryReader(new MemoryStream(file));
            // The footer is the last 44 bytes: magic, version, then the index offset read next.
            reader.BaseStream.Position = file.Length - 44;
            Assert.Equal((0x5A6F12E1u, 3), (reader.ReadUInt32(), reader.ReadInt32()));
            reader.BaseStream.Position = reader.ReadInt64();
            string ReadName() => Encoding.ASCII.GetString(reader.ReadBytes(reader.ReadInt32())).TrimEnd('\0');
            // All entries are mounted under this relative root.
            Assert.Equal("../../../", ReadName());
            Dictionary<string, byte[]> files = new Dictionary<string, byte[]>();
            for (int count = reader.ReadInt32(); count > 0; count--)
            {
                string name = ReadName();
                long offset = reader.ReadInt64();
                // Sizes are stored as 64-bit values, and the test files are small enough for int.
                int size = (int)reader.ReadInt64();
                // The remaining 37 bytes of each index record are not checked here.
                reader.ReadBytes(8 + 4 + 20 + 1 + 4);
                // Each file's data follows its own 53-byte record.
                files.Add(name, file.Skip((int)offset + 53).Take(size).ToArray());
            }
            return files;
        }
    }
}
