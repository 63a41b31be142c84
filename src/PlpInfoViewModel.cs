/*
 * A plain data row for one PLP; the table replaces the whole row when another row with the same Id
 * is added. The arrays turn a field value into text; for example, modulation value 3 gives
 * "256-QAM".
 */
namespace C2Xpert
{
    /// <summary>
    /// One row of the PLP table. The string tables are indexed by the L1 field values 0 to 7
    /// (EN 302 769).
    /// </summary>
    public class PlpInfoViewModel
    {
        /// <summary>
        /// The two code-rate tables differ only at index 5: "8/9" in the 16K table and "9/10" in
        /// the 64K table.
        /// </summary>
        public readonly string[] CodStrC2FEC16K = { "Reserved", "2/3", "3/4", "4/5", "5/6", "8/9", "Reserved", "Reserved" };
        public readonly string[] CodStrC2FEC64K = { "Reserved", "2/3", "3/4", "4/5", "5/6", "9/10", "Reserved", "Reserved" };
        /// <summary>
        /// The tables are instance fields, so each row carries its own copies; an index outside 0
        /// to 7 throws IndexOutOfRangeException.
        /// </summary>
        public readonly string[] ModStrC2 = { "Reserved", "16-QAM", "64-QAM", "256-QAM", "1024-QAM", "4096-QAM", "Reserved", "Reserved" };

        public int Id { get; set; }

        public int TSID { get; set; }

        public int OnwID { get; set; }

        public int GroupID { get; set; }

        public string NPD { get; set; }

        public string HEM { get; set; }

        public string CodRate { get; set; }

        public string Modulation { get; set; }

        public string Type { get; set; }

        public string ISSY { get; set; }

        public string FecType { get; set; }

        public string PSISIReproc { get; set; }

        public string Bundled { get; set; }
    }
}
