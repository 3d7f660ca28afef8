/*
 * One embedded bank entry: its ID, size, absolute and table-relative offsets, its bytes, and where
 * its size field sits in HIRC.
 */
namespace T7Jukebox.Models
{
    public class Soundbank
    {
        public int ID { get; set; }
        public int Size { get; set; }
        public int Offset { get; set; }
        public int RelativeOffset { get; set; }
        public int HIRCSizePointer { get; set; }
        public byte[] Data { get; set; }
    }
}
