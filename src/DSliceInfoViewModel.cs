/*
 * A plain data row for one data slice; DSliceListViewModel.AddDSlice replaces the whole row when
 * another row with the same Id arrives.
 */
namespace C2Xpert
{
    /// <summary>
    /// One row of the data-slice table.
    /// </summary>
    public class DSliceInfoViewModel
    {
        public int Id { get; set; }

        public int TunePos { get; set; }

        public int OffLeft { get; set; }

        public int OffRight { get; set; }

        public string ConstConfig { get; set; }

        public string FECheader { get; set; }

        public string LeftNotch { get; set; }

        public string TIDepth { get; set; }

        public string Type { get; set; }
    }
}
