// Stand-in for DVBDECWRAPPER, the licence library (not here). It always refuses: no licence is
// found for any card, so no licensed demodulator object exists. The real library replaces this
// folder.
using DTAPINET;

namespace DVBDECWRAPPER
{
    public class DvbDec
    {
        public bool TestC2License(long serial, DtAdvDemod demod)
        {
            return false;
        }

        public object GetC2LicensedObj()
        {
            return null;
        }
    }
}
