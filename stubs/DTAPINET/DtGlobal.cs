// Stand-in for DTAPINET, the receiver card's API (a device, not rebuilt here). It holds only the
// members src/DemodHandler.cs calls. The scan reports one DVB-C2 receive function; every call
// returns DTAPI_OK and keeps what it is given; no signal is simulated. The real library replaces
// this folder.
using System;

namespace DTAPINET
{
    public enum DTAPI_RESULT
    {
        DTAPI_OK = 0,
    }

    public static class DTAPI
    {
        public const int CAP_RX_DVBC2 = 0x1;
        public const int CAP_RX_ADV = 0x2;
    }

    public struct DtDvcDesc
    {
        public long m_Serial;
    }

    public struct DtHwFuncDesc
    {
        public DtDvcDesc m_DvcDesc;
        public int m_Port;
        public int m_Flags;
    }

    public static class DtGlobal
    {
        private const long STANDIN_SERIAL = 4700000001;

        public static DTAPI_RESULT DtapiHwFuncScan(int numEntries, ref int numEntriesResult, DtHwFuncDesc[] hwFuncs)
        {
            numEntriesResult = Math.Min(1, numEntries);
            if (numEntriesResult == 1)
            {
                hwFuncs[0].m_DvcDesc.m_Serial = STANDIN_SERIAL;
                hwFuncs[0].m_Port = 1;
                hwFuncs[0].m_Flags = DTAPI.CAP_RX_DVBC2 | DTAPI.CAP_RX_ADV;
            }
            return DTAPI_RESULT.DTAPI_OK;
        }

        public static DTAPI_RESULT DtapiDtHwFuncDesc2String(DtHwFuncDesc hwFunc, int stringFormat, ref string name, int maxLength)
        {
            name = "Stand-in receiver " + hwFunc.m_DvcDesc.m_Serial + " port " + hwFunc.m_Port;
            return DTAPI_RESULT.DTAPI_OK;
        }

        public static DTAPI_RESULT DtapiGetDeviceDriverVersion(int deviceCategory, ref int major, ref int minor, ref int bugFix, ref int build)
        {
            return DTAPI_RESULT.DTAPI_OK;
        }

        public static DTAPI_RESULT DtapiGetVersion(ref int major, ref int minor, ref int bugFix, ref int build)
        {
            return DTAPI_RESULT.DTAPI_OK;
        }
    }
}
