/*
 * Checks that BNKHandler reads a bank's DIDX entries, both plain and encrypted. It also checks
 * that writing a bank with one entry replaced re-lays DATA, patches the HIRC size and encrypts the
 * result. Every expectation is rebuilt with MakeBank, so input and expected bytes come from the
 * same builder.
 */
using System.IO;
using System.Linq;
using T7Jukebox.Util;
using Xunit;

namespace T7Jukebox.Tests
{
    public class BankTests : BankTestBase
    {
        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void ReadsEntriesAndHircSizePointer(bool decrypt)
        {
            byte[] bank = MakeBank(28, Entries);
            // The 28-byte BKHD makes the bank 195 bytes long, leaving 3 bytes past the last
            // 16-byte block, so the raw-tail path of the cipher is exercised.
            Assert.NotEqual(0, bank.Length % 16);
            File.WriteAllBytes("bank.bnk", decrypt ? Cipher(bank, true) : bank);
            using BNKHandler handler = new BNKHandler("bank.bnk", decrypt);
            handler.ReadSoundbank();

            Assert.Equal(Entries.Select(e => e.ID), handler.Soundbanks.Select(s => s.ID));
            Assert.Equal(Entries.Select(e => e.Data.Length), handler.Soundbanks.Select(s => s.Size));
            Assert.Equal(Entries.Select(e => e.Data), handler.Soundbanks.Select(s => s.Data));
            // Only entry 201 is referenced by the prefetch sound object, so only it gets a pointer
            // to the size field; the other object names ID 999, which matches no entry.
            Assert.Equal(new[] { SizePointer, 0, 0 }, handler.Soundbanks.Select(s => s.HIRCSizePointer));
        }

        // A BKHD of 28 with 3 entries puts the DATA payload at 88, off the 16-byte grid.
        [Fact]
        public void WritesEncryptedBankWithReplacedEntryAndPatchedHircSize()
        {
            File.WriteAllBytes("bank.bnk", MakeBank(28, Entries));
            using BNKHandler handler = new BNKHandler("bank.bnk", false);
            handler.ReadSoundbank();
            byte[] replaced = Bytes(33, 9);
            handler.Soundbanks[0].Data = replaced;
            handler.Soundbanks[0].Size = replaced.Length;
            handler.WriteSoundbank(handler.Soundbanks.OrderBy(s => s.ID), ".");

            byte[] written = File.ReadAllBytes("AkBankBGM.bnk");
            Assert.NotEqual("BKHD"u8.ToArray(), written.Take(4));
            // Replacing entry 201 with 33 bytes moves entry 202 from offset 16 to 48 and entry 203
            // from 48 to 80. MakeBank writes the first entry's length into the HIRC, so the
            // expected bank carries the new size there too.
            Assert.Equal(MakeBank(28, (201, replaced), Entries[1], Entries[2]), Cipher(written, false));
        }
    }
}
