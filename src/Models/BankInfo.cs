/*
 * One row of the bank text table, holding a numeric ID and an output file name.
 */
namespace T7Jukebox.Models
{
    class BankInfo
    {
        public string Name { get; set; }
        public int ID { get; set; }
    }
}
