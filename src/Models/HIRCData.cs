/*
 * Plain holder for a type code, a length and raw bytes.
 */
namespace T7Jukebox.Models
{
    public class HIRCData
    {
        public int SettingType { get; set; }
        public int SettingLength { get; set; }
        public byte[] SettingData { get; set; }
    }
}
