using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using Xunit;

// Every test changes the working directory, so none may run beside another.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace T7Jukebox.Tests
{
    /// <summary>
    /// Runs each test in a new temporary working directory with a test key in bnk.key, and makes
    /// small banks: BKHD, DIDX, DATA at 16-aligned offsets, then a HIRC with a prefetch sound
    /// object for the first entry and one other object, which holds 0x01 before an ID with no entry.
    /// </summary>
    public abstract class BankTestBase : IDisposable
    {
        /// <summary>From the HIRC tag: its header 8, the object count 4, type and length 5, body 13.</summary>
        protected const int SizePointer = 30;
        protected static readonly (int ID, byte[] Data)[] Entries = { (201, Bytes(10, 1)), (202, Bytes(20, 2)), (203, Bytes(7, 3)) };
        private static readonly byte[] Key = Enumerable.Range(1, 16).Select(i => (byte)i).ToArray();
        private readonly string previousDirectory = Directory.GetCurrentDirectory();
        private readonly string workDirectory = Directory.CreateTempSubdirectory().FullName;

        protected BankTestBase()
        {
            Directory.SetCurrentDirectory(workDirectory);
            File.WriteAllText("bnk.key", Convert.ToHexString(Key));
        }

        public void Dispose()
        {
            Directory.SetCurrentDirectory(previousDirectory);
            Directory.Delete(workDirectory, true);
        }

        protected static byte[] Bytes(int length, byte value) => Enumerable.Repeat(value, length).ToArray();

        protected static byte[] MakeBank(int bkhdLength, params (int ID, byte[] Data)[] entries)
        {
            MemoryStream stream = new MemoryStream();
            BinaryWriter writer = new BinaryWriter(stream);
            writer.Write("BKHD"u8);
            writer.Write(bkhdLength);
            writer.Write(new byte[bkhdLength]);
            writer.Write("DIDX"u8);
            writer.Write(entries.Length * 12);
            int[] offsets = new int[entries.Length];
            for (int i = 0; i < entries.Length; i++)
            {
                offsets[i] = i == 0 ? 0 : (offsets[i - 1] + entries[i - 1].Data.Length + 15) / 16 * 16;
                writer.Write(entries[i].ID);
                writer.Write(offsets[i]);
                writer.Write(entries[i].Data.Length);
            }
            writer.Write("DATA"u8);
            writer.Write(offsets[^1] + entries[^1].Data.Length);
            long dataStart = stream.Position;
            for (int i = 0; i < entries.Length; i++)
            {
                stream.Position = dataStart + offsets[i];
                writer.Write(entries[i].Data);
            }
            writer.Write("HIRC"u8);
            writer.Write(4 + 22 + 18);
            writer.Write(2);
            writer.Write((byte)2);
            writer.Write(17);
            writer.Write(100);
            writer.Write(0);
            writer.Write((byte)1);
            writer.Write(entries[0].ID);
            writer.Write(entries[0].Data.Length);
            writer.Write((byte)3);
            writer.Write(13);
            writer.Write(101);
            writer.Write(0);
            writer.Write((byte)1);
            writer.Write(999);
            return stream.ToArray();
        }

        /// <summary>AES-ECB under the test key over the multiple-of-16 prefix; the tail stays raw.</summary>
        protected static byte[] Cipher(byte[] data, bool encrypt)
        {
            using Aes aes = Aes.Create();
            aes.Key = Key;
            int whole = data.Length - data.Length % 16;
            byte[] prefix = encrypt ? aes.EncryptEcb(data.AsSpan(0, whole), PaddingMode.None) : aes.DecryptEcb(data.AsSpan(0, whole), PaddingMode.None);
            return prefix.Concat(data.Skip(whole)).ToArray();
        }
    }
}
