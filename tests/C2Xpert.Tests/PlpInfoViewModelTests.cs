/*
 * Checks the code-rate and modulation string tables of PlpInfoViewModel entry by entry.
 */
using C2Xpert;
using Xunit;

namespace C2Xpert.Tests
{
    /// <summary>
    /// The PLP table reads code rate and modulation through these tables (EN 302 769).
    /// </summary>
    public class PlpInfoViewModelTests
    {
        [Fact]
        public void TablesFollowTheL1FieldValues()
        {
            PlpInfoViewModel plp = new PlpInfoViewModel();

            Assert.Equal(new[] { "Reserved", "2/3", "3/4", "4/5", "5/6", "8/9", "Reserved", "Reserved" }, plp.CodStrC2FEC16K);
            Assert.Equal("9/10", plp.CodStrC2FEC64K[5]);
            // Indices 1 to 4 (2/3 to 5/6) match in both tables. Index 5 differs: 8/9 for 16K and
            // 9/10 for 64K.
            Assert.Equal(plp.CodStrC2FEC16K[1..5], plp.CodStrC2FEC64K[1..5]);
            Assert.Equal(new[] { "Reserved", "16-QAM", "64-QAM", "256-QAM", "1024-QAM", "4096-QAM", "Reserved", "Reserved" }, plp.ModStrC2);
        }
    }
}
