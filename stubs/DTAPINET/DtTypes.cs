// Stand-in for DTAPINET's parameter, statistic and measurement types (a device's API, not rebuilt
// here): the fields src/DemodHandler.cs reads and writes. Statistics keep their default values.
namespace DTAPINET
{
    public enum DtStreamType
    {
        STREAMTYPE_DEMOD_C2TS,
        STREAMTYPE_MEAS_MER,
        STREAMTYPE_MEAS_TRANS_FUNC,
        STREAMTYPE_MEAS_COMB_RESP,
        STREAMTYPE_MEAS_CONSTEL,
    }

    public class DtDvbC2Pars
    {
        public int m_Bandwidth;
    }

    public class DtDemodPars
    {
        private int _modType;
        private readonly DtDvbC2Pars _dvbC2 = new DtDvbC2Pars();

        public void SetModType(int modType)
        {
            _modType = modType;
        }

        public DtDvbC2Pars DvbC2()
        {
            return _dvbC2;
        }
    }

    public struct DtDvbC2StreamSelPars
    {
        public int m_PlpId;
        public int m_CommonPlpId;
        public int m_DSliceId;
    }

    public struct DtMerPars
    {
        public int m_Period;
    }

    public struct DtImpRespPars
    {
        public int m_Period;
        public int m_Channel;
    }

    public struct DtTransFuncPars
    {
        public int m_Period;
        public int m_Channel;
    }

    public struct DtConstelPars
    {
        public int m_Period;
        public int m_MaxNumPoints;
        public int m_Index;
        public int m_ConstellationType;
    }

    public struct DtStreamSelPars
    {
        public int m_Id;
        public DtStreamType m_StreamType;
        public DtDvbC2StreamSelPars m_DvbC2;
        public DtMerPars m_Mer;
        public DtImpRespPars m_ImpResp;
        public DtTransFuncPars m_TransFunc;
        public DtConstelPars m_Constel;
    }

    public struct DtComplexFloat
    {
        public float m_Re;
        public float m_Im;
    }

    public class DtMeasurement
    {
        public DtStreamType m_MeasurementType;
        public DtComplexFloat[] m_pMeasurement;
        public int m_NumValues;
    }

    public struct DtDemodLdpcStats
    {
        public long m_FecBlocksCount;
        public long m_UncorrFecBlocksCount;
        public long m_FecBlocksCount1;
        public long m_FecBlocksItCount;
        public int m_FecBlocksItMin;
        public int m_FecBlocksItMax;
    }

    public struct DtDemodMaLayerData
    {
        public bool m_Npd;
        public bool m_Hem;
        public int m_Issy;
    }

    public struct DtDvbC2DemodL1Part2Plp
    {
        public int m_Id;
        public int m_Bundled;
        public int m_Type;
        public int m_GroupId;
        public int m_CodeRate;
        public int m_Modulation;
        public int m_PsiSiReproc;
        public int m_TsId;
        public int m_OnwId;
    }

    public struct DtDvbC2DemodL1Part2DSlice
    {
        public int m_Id;
        public int m_TunePosition;
        public int m_OffsetLeft;
        public int m_OffsetRight;
        public int m_TiDepth;
        public int m_Type;
        public int m_FecHdrType;
        public int m_ConstConfig;
        public int m_LeftNotch;
        public int m_NumPlps;
        public DtDvbC2DemodL1Part2Plp[] m_Plps;
    }

    public class DtDvbC2DemodL1Part2Data
    {
        public int m_NetworkId;
        public int m_C2SystemId;
        public long m_StartFrequency;
        public int m_C2Bandwidth;
        public int m_GuardInterval;
        public int m_C2Version;
        public bool m_EarlyWarningSystem;
        public int m_NumDSlices;
        public DtDvbC2DemodL1Part2DSlice[] m_DSlices = new DtDvbC2DemodL1Part2DSlice[0];
    }

    public struct DtDvbC2DemodL1PlpSigDataPlp
    {
        public int m_Id;
        public int m_FecType;
        public int m_Modulation;
        public int m_CodeRate;
    }

    public class DtDvbC2DemodL1PlpSigData
    {
        public int m_NumPlps;
        public DtDvbC2DemodL1PlpSigDataPlp[] m_Plps = new DtDvbC2DemodL1PlpSigDataPlp[0];
    }

    public class DtStatistic
    {
        private int _statisticId;
        public int[] m_IdXtra = new int[4];

        /// <summary>
        /// The id is stored, but no GetValue overload reads it, so every statistic behaves the same
        /// whatever id is set; the real class returns the value of the statistic with that id.
        /// </summary>
        public void SetId(int statisticId)
        {
            _statisticId = statisticId;
        }

        public DTAPI_RESULT GetValue(ref int value)
        {
            return DTAPI_RESULT.DTAPI_OK;
        }

        public DTAPI_RESULT GetValue(ref bool value)
        {
            return DTAPI_RESULT.DTAPI_OK;
        }

        public DTAPI_RESULT GetValue(ref double value)
        {
            return DTAPI_RESULT.DTAPI_OK;
        }

        public DTAPI_RESULT GetValue(ref DtDemodLdpcStats value)
        {
            return DTAPI_RESULT.DTAPI_OK;
        }

        public DTAPI_RESULT GetValue(ref DtDemodMaLayerData value)
        {
            return DTAPI_RESULT.DTAPI_OK;
        }

        /// <summary>
        /// The object is left as passed: unless the caller filled it, m_NumDSlices stays 0 and
        /// m_DSlices stays an empty array, so a loop over the data slices runs zero times.
        /// </summary>
        public DTAPI_RESULT GetValue(DtDvbC2DemodL1Part2Data value)
        {
            return DTAPI_RESULT.DTAPI_OK;
        }

        public DTAPI_RESULT GetValue(DtDvbC2DemodL1PlpSigData value)
        {
            return DTAPI_RESULT.DTAPI_OK;
        }
    }
}
