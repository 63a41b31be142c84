/*
 * Drives a DVB-C2 capable receiver port through the DTAPINET wrapper and feeds its statistics and
 * measurements to view models, three chart controls and a UDP output on a local NIC. The
 * constructor scans the hardware functions and keeps those that have both C2 and advanced-receive
 * capability and pass a license test. Open attaches to one of them, calls DemodInit to tune and
 * open four streams, and starts three worker threads. Driver callbacks push TS data into a
 * circular FIFO, which UdpThread drains, and copy plot data into arrays under _graphUpdateMutex,
 * which GuiThread turns into chart points. Capture runs CollectStatisticData about once a second,
 * and calls on the demodulator are wrapped in _demodMutex.
 */
using DTAPINET;
using DVBDECWRAPPER;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Threading;
using System.Windows;
using System.Windows.Threading;

namespace C2Xpert
{
    public class DemodHandler
    {
        /// <summary>
        /// Capacity of the CircBuf between NewPacketCallback, which fills it, and UdpThread, which
        /// drains it to the NIC.
        /// </summary>
        private const int UDPFIFOSIZE = 8388560;

        // stream id's
        private const int PLP_TS_STREAM_ID = 1;
        /// <summary>
        /// Stream ids go into DtStreamSelPars.m_Id when a stream is opened. CloseStream,
        /// GetTsRateBps and NewPacketCallback use them to pick out one stream.
        /// </summary>
        private const int CONSTEL_STREAM_ID = 2;
        /// <summary>
        /// This stream id carries MER data or combined-response data.
        /// MerTransferGraphSettingChangedHandler reopens it with the other type when the graph
        /// selection changes.
        /// </summary>
        private const int MER_TF_STREAM_ID = 3;
        private const int IR_STREAM_ID = 4;

        // receive control
        private const int RXCTRL_IDLE = 0;
        private const int RXCTRL_RCV = 1;
        /// <summary>
        /// Mode passed to dtaRx.Detach in Close.
        /// </summary>
        private const int DETACH_MODE = 1;

        // demodulator settings
        private const int MODTYPE_DVBC2 = 52;
        /// <summary>
        /// Written to m_CommonPlpId when IsMergeCommonPlp is set; otherwise -1 is written instead.
        /// </summary>
        private const int MERGE_COMMON_PLP = -2;
        /// <summary>
        /// Used as m_DSliceId for every TS stream opened here.
        /// </summary>
        private const int AUTO_DSLICE = -2;
        /// <summary>
        /// Passed to ClearFlags after a retune or a PLP change, before reception restarts.
        /// </summary>
        private const int CLEAR_ALL_FLAGS = -1;

        // statistics
        private const int STATS_COUNT = 11;
        /// <summary>
        /// Number of leading entries of statArr that CollectStatisticData fills and passes to
        /// GetStatistics; it must match the indices 0 to 10 used there.
        /// </summary>
        private const int STAT_RX_LVL = 5;
        private const int STAT_RX_C2_CN = 263;
        private const int STAT_RX_EST_MER = 262;
        private const int STAT_RX_DVBC2_L1P2DATA = 768;
        private const int STAT_RX_DVBC2_L1PLPDATA = 769;
        private const int STAT_RX_C2_LDPC_STATS = 772;
        private const int STAT_RX_C2_MA_DATA = 773;
        private const int STAT_RX_RELOCK_COUNTER = 10;
        private const int STAT_RX_IN_RELOCK = 512;
        private const int STAT_RX_PRE_BER = 270;
        private const int STAT_RX_PLP_BER = 278;

        // plp types
        private const int C2_PLP_TYPE_COMMON = 0;
        private const int C2_PLP_TYPE_GROUPED = 1;
        private const int C2_PLP_TYPE_NORMAL = 2;

        //keep the last few values from estimate MER values in buffers
        List<float> _ldpcHisAvg;
        /// <summary>
        /// These lists are rolling windows of LDPC iteration values, one entry per valid statistics
        /// pass. They are trimmed to at most 59 entries and cleared on a PLP change.
        /// </summary>
        List<float> _ldpcHisMin;
        List<float> _ldpcHisMax;
        List<Int32> _blocksHisAvg;
        List<Int32> _blocksHisMin;
        List<Int32> _blocksHisMax;

        /// <summary>
        /// Up to 1000 LDPC counter snapshots. The first entry is the baseline that the post-BCH
        /// frame error rate is measured from.
        /// </summary>
        List<DtDemodLdpcStats> _ldpcStatsHistory;
        /// <summary>
        /// Licensed demod functions, in the same order as the entries added to AdaptorList, so the
        /// funIdx given to Open indexes both.
        /// </summary>
        List<DtHwFuncDesc> _hwDemodFuncs;
        
        private DvbDec _dvbDec;
        private CircBuf _udpFifo;
        /// <summary>
        /// PLP id of the common PLP the demodulator was last reinitialised for while merging. -1
        /// means none; ClearUI resets it.
        /// </summary>
        private int _lastCommonPlpId;
        private int _constlSubcarrier;                    //constellation graph subcarrier
        /// <summary>
        /// Data slice id whose PLP list was last built. A differing current id triggers a rebuild,
        /// and the initial -1 forces the first one.
        /// </summary>
        private int _previousDSliceIndex;
        
        private bool _isUdpEnabled;
        private bool _isConstlPerSubcarrier;                //constellation graph active subcarrier or all collected data
        
        /// <summary>
        /// _demodMutex serialises calls on the licensed demodulator object. _graphUpdateMutex
        /// guards the three point arrays and their update flags, which driver callbacks and
        /// GuiThread share.
        /// </summary>
        private object _demodMutex;
        private object _graphUpdateMutex;
        private bool _clearGraphData;   // Clear plot data on next write QamPoints(), when true
        
        private Thread _captureThread;
        /// <summary>
        /// _prevRelockCnt is the last relock count read from the driver. _resetRelockCnt is the
        /// baseline subtracted from it for display; ResetCounters copies the first into the second.
        /// </summary>
        private Int32 _prevRelockCnt;
        private Int32 _resetRelockCnt;
        private Thread _udpThread;
        private Thread _guiThread;
        
        private DemodDataViewModel _demodData;
        private PlpListViewModel _plpList;
        private DSliceListViewModel _dsliceList;
        
        /// <summary>
        /// Each worker thread waits on one of these. Its loop ends when WaitAny returns index 1,
        /// and Close sets ExitThreadEvent on all three.
        /// </summary>
        private SyncEvents _syncEventsCapture;
        private SyncEvents _syncEventsUdp;
        private SyncEvents _syncEventsGraph;
       
        /// <summary>
        /// Handles UDP output through a local NIC: attach, start/stop, bitrate, FIFO size/load and
        /// writes.
        /// </summary>
        private NicOutpHandler _dtapiPlusHandler;
        private int _bandwidth;
        C2XpertWindow _window;

        //graph data
        DtComplexFloat[] _merTransferPoints;
        bool _merTransferPointsUpdate;
        DtComplexFloat[] _irPoints;
        bool _irPointsUpdate;
        DtComplexFloat[] _qamPoints;
        bool _qamPointsUpdate;
        /// <summary>
        /// Time of the last LDPC graph sample. DateTime.MinValue makes the next valid statistics
        /// pass add a sample at once.
        /// </summary>
        DateTime _lastGraphUpdate;
        /// <summary>
        /// _lastTime and _lastCpu are the baseline for the CPU load computation. _lastTime also
        /// paces Capture to about one collection per second.
        /// </summary>
        DateTime _lastTime;
        double _lastCpu;

        /// <summary>
        /// Creates the view models, FIFO, sync events and decoder wrapper and hooks three
        /// setting-changed events. It then scans up to 100 hardware functions and lists each one
        /// that has both C2 and advanced receive flags and passes TestC2License.
        /// </summary>
        public DemodHandler(Dispatcher disp, C2XpertWindow window)
        {
            _ldpcHisAvg = new List<float>();
            _ldpcHisMin = new List<float>();
            _ldpcHisMax = new List<float>();

            _blocksHisAvg = new List<Int32>();
            _blocksHisMin = new List<int>();
            _blocksHisMax = new List<int>();

            _ldpcStatsHistory = new List<DtDemodLdpcStats>();
            _hwDemodFuncs = new List<DtHwFuncDesc>();

            // -1 marks "no common PLP used yet" and "no data slice seen yet", so the first real
            // values differ from them.
            _lastCommonPlpId = -1;
            _previousDSliceIndex = -1;

            _demodMutex = new object();
            _graphUpdateMutex = new object();
            // Empty arrays let GuiThread's loops run before any callback has delivered data.
            _merTransferPoints = new DtComplexFloat[0];
            _irPoints = new DtComplexFloat[0];
            _qamPoints = new DtComplexFloat[0];

            _lastGraphUpdate = DateTime.MinValue;

            // Starting point for the first CPU load sample in CollectStatisticData.
            _lastTime = DateTime.Now;
            var proc = Process.GetCurrentProcess();
            _lastCpu = proc.TotalProcessorTime.TotalMilliseconds;

            _window = window;
            _plpList = new PlpListViewModel(disp);
            _demodData = new DemodDataViewModel();
            _dsliceList = new DSliceListViewModel(disp);
            _udpFifo = new CircBuf(UDPFIFOSIZE);
            _demodData.MergeCommonPlpSettingChanged += MergeCommonPlpSettingChangedEventHandler;
            _demodData.AntennaPowerSettingChanged += AntennaPowerSettingChangedEventHandler;
            _demodData.MerTransferGraphSettingChanged += MerTransferGraphSettingChangedHandler;

            _syncEventsUdp = new SyncEvents();
            _syncEventsGraph = new SyncEvents();
            _syncEventsCapture = new SyncEvents();
            _dtapiPlusHandler = new NicOutpHandler();
            _dvbDec = new DvbDec();

            //Add detected DTA devices and ports with demodulator functionality to adapater list

            //Get list of functions on any C2 capable RxDemod
            DtHwFuncDesc[] funcList = new DtHwFuncDesc[100];
            int funcNum = 0;
            // funcNum receives the number of entries DtapiHwFuncScan filled in funcList.
            DTAPINET.DtGlobal.DtapiHwFuncScan(100, ref funcNum, funcList);
            _hwDemodFuncs.Clear();
            // Labels start at 1, giving entries like "1: ..." and "2: ...", while _hwDemodFuncs is
            // indexed from 0.
            int adaptNumber = 1;
            for (int i = 0; i < funcNum; i++)
            {
                // Both capability bits must be set; a function with only one of them is skipped.
                if (((funcList[i].m_Flags & DTAPI.CAP_RX_DVBC2) == DTAPI.CAP_RX_DVBC2) &&
                    ((funcList[i].m_Flags & DTAPI.CAP_RX_ADV) == DTAPI.CAP_RX_ADV))
                {
                    //Check License
                    if (_dvbDec.TestC2License(funcList[i].m_DvcDesc.m_Serial, null))
                    {
                        string adapterName = "";
                        DTAPINET.DtGlobal.DtapiDtHwFuncDesc2String(funcList[i], 0, ref adapterName, 256);
                        _demodData.AdaptorList.Add(adaptNumber.ToString(CultureInfo.InvariantCulture) + ": " + adapterName);
                        _hwDemodFuncs.Add(funcList[i]);
                        adaptNumber++;
                    }
                }
            }
        }

        public PlpListViewModel PlpList
        {
            get { return _plpList; }
        }

        public DSliceListViewModel DSliceList
        {
            get { return _dsliceList; }
        }

        public DemodDataViewModel DemodData
        {
            get { return _demodData; }
        }

        /// <summary>
        /// The setter makes the IP/port fields read-only while broadcasting. It holds _isUdpEnabled
        /// at false while the NIC output is started or stopped, so NewPacketCallback and UdpThread
        /// skip data during the switch, and then stores the new value.
        /// </summary>
        public bool IsUdpBroadcasting
        {
            get { return _isUdpEnabled; }
            set
            {
                _demodData.IsUdpFieldsWritable = !value;

                Console.WriteLine("udp selection changed");
                _isUdpEnabled = false;
                if (value == true)
                {
                    _dtapiPlusHandler.StartUdpLocalNic(_demodData.IPaddress, _demodData.Port);
                }
                else
                {
                    _dtapiPlusHandler.StopUdpLocalNic();
                }
                _isUdpEnabled = value;
            }
        }

        #region Public

        /// <summary>
        /// Stores the constellation options and asks GuiThread to discard the points it has
        /// collected. GuiThread handles _clearGraphData on its next pass, even when no new QAM
        /// points have arrived.
        /// </summary>
        public void ChangeConstellationMode(bool isPerSubcarrier, int subcarrier)
        {
            _constlSubcarrier = subcarrier;
            _isConstlPerSubcarrier = isPerSubcarrier;

            // clear any collected data after change of graph parameters
            _clearGraphData = true;
            _syncEventsGraph.NewItemEvent.Set();

            lock (_demodMutex)
            {
            }
        }

        /// <summary>
        /// Makes the relock display restart from zero. For example, if the driver count was 7, the
        /// baseline becomes 7; a later driver count of 9 then shows as 2. Clearing the LDPC history
        /// makes the next snapshot the new error-rate baseline.
        /// </summary>
        public void ResetCounters()
        {
            lock (_demodMutex)
            {
                _resetRelockCnt = _prevRelockCnt;

                _demodData.DemodResetCnt = 0;

                _ldpcStatsHistory.Clear();

                _demodData.PostBchFrameErrorRate = 0.0f;
            }
        }

        /// <summary>
        /// Switches decoding to another PLP. Under the demod lock it clears the PLP table, reopens
        /// the TS and constellation streams through ReInitDemodulator, and resets the LDPC graph
        /// and histories. The lock is re-entered inside ReInitDemodulator, which C# lock allows on
        /// the same thread. Setting _lastGraphUpdate to MinValue makes the next statistics pass add
        /// a graph sample at once.
        /// </summary>
        public void ChangePlpForDecoding(int plpId)
        {
            lock (_demodMutex)
            {
                PlpList.ClearAll();
                ReInitDemodulator(plpId);
                _demodData.LdpcGraphdata.Clear();
                _lastGraphUpdate = DateTime.MinValue;
                
                _ldpcHisAvg.Clear();
                _ldpcHisMin.Clear();
                _ldpcHisMax.Clear();

                _blocksHisAvg.Clear();
                _blocksHisMin.Clear();
                _blocksHisMax.Clear();

                _ldpcStatsHistory.Clear();
            }
            lock (_graphUpdateMutex)
            {
                // The arrays are emptied under the graph lock because driver callbacks may be
                // writing them at the same time. The raised flags make GuiThread push empty
                // charts.
                Array.Resize(ref _qamPoints, 0);
                Array.Resize(ref _irPoints, 0);
                Array.Resize(ref _merTransferPoints, 0);
                _merTransferPointsUpdate = true;
                _irPointsUpdate = true;
                _qamPointsUpdate = true;
                _clearGraphData = true;
            }
            // Wakes GuiThread after the lock is released, so it can take the lock for the update.
            _syncEventsGraph.NewItemEvent.Set();
        }

        /// <summary>
        /// Configures the licensed demodulator in a fixed order: idle, modulation type and
        /// bandwidth, tuning, three callbacks, four streams, start receiving, read the TS rate.
        /// Each failing call is only logged, and the sequence continues. The NIC bitrate is set
        /// after the lock is released.
        /// </summary>
        public void DemodInit(
            int plpId, 
            long rfFreq, 
            int bandwidth)
        {
            int bitrate = 0;
            lock (_demodMutex)
            {
                DtAdvDemod dtaRx = (DtAdvDemod)_dvbDec.GetC2LicensedObj();
                // Only 6 and 8 are accepted. Any other value logs a message and keeps 8.
                int bw = 8;
                switch (bandwidth)
                {
                    case 6:
                        bw = 6;
                        break;
                    case 8:
                        bw = 8;
                        break;
                    default:
                        Console.WriteLine("Invalid bandwidth");
                        break;
                }

                #region dtAPI
                //set RX control
                if (dtaRx.SetRxControl(RXCTRL_IDLE) != DTAPI_RESULT.DTAPI_OK)
                {
                    Console.WriteLine("SetRxControl failed");
                }

                //set demodulator parameters
                DtDemodPars demodParams = new DtDemodPars();
                demodParams.SetModType(MODTYPE_DVBC2);
                demodParams.DvbC2().m_Bandwidth = bw;

                if (dtaRx.SetDemodControl(demodParams) != DTAPI_RESULT.DTAPI_OK)
                {
                    Console.WriteLine("SetDemodControl failed");
                }

                //tune frequency
                if (dtaRx.SetTunerFrequency(rfFreq) != DTAPI_RESULT.DTAPI_OK)
                {
                    Console.WriteLine("SetTunerFrequency failed");
                }

                // register callback and open streams after frequency tune
                if (dtaRx.RegisterCallback(NewPacketCallback) != DTAPI_RESULT.DTAPI_OK)
                {
                    Console.WriteLine("RegisterCallback failed");
                }

                if (dtaRx.RegisterCallback(OutputRateChangedCallback) != DTAPI_RESULT.DTAPI_OK)
                {
                    Console.WriteLine("RegisterCallback failed");
                }

                if (dtaRx.RegisterCallback(NewPlotDataCallback) != DTAPI_RESULT.DTAPI_OK)
                {
                    Console.WriteLine("RegisterCallback failed");
                }
                
                // One DtStreamSelPars is reused for all four streams. Each OpenStream changes
                // m_Id, m_StreamType and the one parameter block that stream type uses.
                DtStreamSelPars strSelPars = new DtStreamSelPars();

                DtDvbC2StreamSelPars dvbC2StrSelPars = new DtDvbC2StreamSelPars();
                dvbC2StrSelPars.m_PlpId = plpId;
                // Merge choice for the common PLP, read from the view model at the time the stream
                // is opened.
                if (_demodData.IsMergeCommonPlp)
                {
                    dvbC2StrSelPars.m_CommonPlpId = MERGE_COMMON_PLP;
                }
                else
                {
                    dvbC2StrSelPars.m_CommonPlpId = -1;
                }
                dvbC2StrSelPars.m_DSliceId = AUTO_DSLICE;
                strSelPars.m_DvbC2 = dvbC2StrSelPars;

                strSelPars.m_Id = PLP_TS_STREAM_ID;
                strSelPars.m_StreamType = DtStreamType.STREAMTYPE_DEMOD_C2TS;
                if (dtaRx.OpenStream(strSelPars) != DTAPI_RESULT.DTAPI_OK)
                {
                    Console.WriteLine("OpenStream failed");
                }

                DtMerPars merPars = new DtMerPars();
                // The MER, impulse-response and constellation streams all use a period of 200.
                merPars.m_Period = 200;
                strSelPars.m_Mer = merPars;

                strSelPars.m_Id = MER_TF_STREAM_ID;
                strSelPars.m_StreamType = DtStreamType.STREAMTYPE_MEAS_MER;
                if (dtaRx.OpenStream(strSelPars) != DTAPI_RESULT.DTAPI_OK)
                {
                    Console.WriteLine("OpenStream failed");
                }

                DtImpRespPars impRespPars = new DtImpRespPars();
                impRespPars.m_Period = 200;
                impRespPars.m_Channel = 0;
                strSelPars.m_ImpResp = impRespPars;

                strSelPars.m_Id = IR_STREAM_ID;
                strSelPars.m_StreamType = DtStreamType.STREAMTYPE_MEAS_TRANS_FUNC;
                if (dtaRx.OpenStream(strSelPars) != DTAPI_RESULT.DTAPI_OK)
                {
                    Console.WriteLine("OpenStream failed");
                }

                DtConstelPars constSelPars = new DtConstelPars();
                constSelPars.m_Period = 200;
                // The first constellation stream takes up to 200 points at index 0.
                // DemodSetNewPlpId reopens it with 1000 points and the selected PLP's index.
                constSelPars.m_MaxNumPoints = 200;
                constSelPars.m_Index = 0;
                constSelPars.m_ConstellationType = 0;
                strSelPars.m_Constel = constSelPars;

                strSelPars.m_Id = CONSTEL_STREAM_ID;
                strSelPars.m_StreamType = DtStreamType.STREAMTYPE_MEAS_CONSTEL;
                if (dtaRx.OpenStream(strSelPars) != DTAPI_RESULT.DTAPI_OK)
                {
                    Console.WriteLine("OpenStream failed");
                }

                //start receiving
                if (dtaRx.SetRxControl(RXCTRL_RCV) != DTAPI_RESULT.DTAPI_OK)
                {
                    Console.WriteLine("SetRxControl failed");
                }

                // bitrate stays 0 if this call fails, and the NIC bitrate update below is then
                // skipped.
                DTAPI_RESULT res = dtaRx.GetTsRateBps(PLP_TS_STREAM_ID, ref bitrate);
                if (res != DTAPI_RESULT.DTAPI_OK)
                {
                    Console.WriteLine("GetTsRateBps failed");
                }
                #endregion
            }

            // this stream must be send onwards over the UDP port
            if (bitrate > 0)
            {
                // Adds 1% headroom: for example, 38,000,000 bps becomes 38,380,000 bps.
                _dtapiPlusHandler.SetUdpLocalNicBitrate((int)(bitrate * 1.01));
            }
        }

        /// <summary>
        /// Only switches the receiver to idle. The streams and callbacks are left as they are, and
        /// Close detaches the port afterwards.
        /// </summary>
        public void DemodUninit()
        {
            lock (_demodMutex)
            {
                DTAPI_RESULT result;

                DtAdvDemod dtaRx = (DtAdvDemod)_dvbDec.GetC2LicensedObj();
                result = dtaRx.SetRxControl(RXCTRL_IDLE);
                if (result != DTAPI_RESULT.DTAPI_OK)
                {
                    Console.WriteLine("SetRxControl failed");
                }
            }
        }

        /// <summary>
        /// Retunes without reopening streams: idle, new frequency, clear all flags, receive again.
        /// It then refreshes the NIC bitrate from the new TS rate with 1% headroom.
        /// </summary>
        public void DemodSetNewFreq(long rfFreq)
        {
            int bitrate = 0;
            lock (_demodMutex)
            {
                DTAPI_RESULT res;

                DtAdvDemod dtaRx = (DtAdvDemod)_dvbDec.GetC2LicensedObj();
                res = dtaRx.SetRxControl(RXCTRL_IDLE);
                if (res != DTAPI_RESULT.DTAPI_OK)
                {
                    Console.WriteLine("SetRxControl failed");
                }

                res = dtaRx.SetTunerFrequency(rfFreq);
                if (res != DTAPI_RESULT.DTAPI_OK)
                {
                    Console.WriteLine("SetTunerFrequency failed");
                }

                res = dtaRx.ClearFlags(CLEAR_ALL_FLAGS);
                if (res != DTAPI_RESULT.DTAPI_OK)
                {
                    Console.WriteLine("ClearFlags failed");
                }

                res = dtaRx.SetRxControl(RXCTRL_RCV);
                if (res != DTAPI_RESULT.DTAPI_OK)
                {
                    Console.WriteLine("SetRxControl failed");
                }

                res = dtaRx.GetTsRateBps(PLP_TS_STREAM_ID, ref bitrate);
                if (res != DTAPI_RESULT.DTAPI_OK)
                {
                    Console.WriteLine("GetTsRateBps failed");
                }
            }
            if (bitrate > 0)
            {
                _dtapiPlusHandler.SetUdpLocalNicBitrate((int)(bitrate * 1.01));
            }
        }
        #endregion

        /// <summary>
        /// Reopens only the TS and constellation streams for the new PLP; the MER/TF and
        /// impulse-response streams stay open. plpIndex is the PLP's flat position across all data
        /// slices, taken from PlpIdList, and is used as the constellation m_Index.
        /// </summary>
        public void DemodSetNewPlpId(int plpId, int plpIndex)
        {
            int bitrate = 0;
            lock (_demodMutex)
            {
                DTAPI_RESULT res;
                DtAdvDemod dtaRx = (DtAdvDemod)_dvbDec.GetC2LicensedObj();

                res = dtaRx.SetRxControl(RXCTRL_IDLE);
                if (res != DTAPI_RESULT.DTAPI_OK)
                {
                    Console.WriteLine("SetRxControl failed");
                }

                // The TS stream is closed before it is reopened with the new PLP id under the same
                // stream id.
                res = dtaRx.CloseStream(PLP_TS_STREAM_ID);
                if (res != DTAPI_RESULT.DTAPI_OK)
                {
                    Console.WriteLine("CloseStream failed");
                }
                DtStreamSelPars strSelPars =  new DtStreamSelPars();
                DtDvbC2StreamSelPars dvbC2StrSelPars = new DtDvbC2StreamSelPars();
                dvbC2StrSelPars.m_PlpId = plpId;

                if (_demodData.IsMergeCommonPlp)
                {
                    dvbC2StrSelPars.m_CommonPlpId = MERGE_COMMON_PLP;
                }
                else
                {
                    dvbC2StrSelPars.m_CommonPlpId = -1;
                }

                dvbC2StrSelPars.m_DSliceId = AUTO_DSLICE;
                strSelPars.m_DvbC2 = dvbC2StrSelPars;

                strSelPars.m_Id = PLP_TS_STREAM_ID;
                strSelPars.m_StreamType = DtStreamType.STREAMTYPE_DEMOD_C2TS;
                res = dtaRx.OpenStream(strSelPars);
                if (res != DTAPI_RESULT.DTAPI_OK)
                {
                    Console.WriteLine("OpenStream failed");
                }

                res = dtaRx.CloseStream(CONSTEL_STREAM_ID);
                if (res != DTAPI_RESULT.DTAPI_OK)
                {
                    Console.WriteLine("CloseStream failed");
                }

                DtConstelPars constSelPars = new DtConstelPars();
                constSelPars.m_Period = 200;
                constSelPars.m_MaxNumPoints = 1000;
                constSelPars.m_Index = plpIndex;
                constSelPars.m_ConstellationType = 0; //ALL plp's

                strSelPars.m_Constel = constSelPars;
                strSelPars.m_Id = CONSTEL_STREAM_ID;
                strSelPars.m_StreamType = DtStreamType.STREAMTYPE_MEAS_CONSTEL;
                res = dtaRx.OpenStream(strSelPars);
                if (res != DTAPI_RESULT.DTAPI_OK)
                {
                    Console.WriteLine("OpenStream failed");
                }

                // Flags are cleared before reception restarts, as in DemodSetNewFreq.
                res = dtaRx.ClearFlags(CLEAR_ALL_FLAGS);
                if (res != DTAPI_RESULT.DTAPI_OK)
                {
                    Console.WriteLine("ClearFlags failed");
                }

                res = dtaRx.SetRxControl(RXCTRL_RCV);
                if (res != DTAPI_RESULT.DTAPI_OK)
                {
                    Console.WriteLine("SetRxControl failed");
                }

                res = dtaRx.GetTsRateBps(PLP_TS_STREAM_ID, ref bitrate);
                if (res != DTAPI_RESULT.DTAPI_OK)
                {
                    Console.WriteLine("GetTsRateBps failed");
                }
            }
            if (bitrate > 0)
            {
                _dtapiPlusHandler.SetUdpLocalNicBitrate((int)(bitrate * 1.01));
            }
        }

        /// <summary>
        /// Attaches to one listed demod function and starts processing. It resets the exit events,
        /// clears the lists, checks the license, attaches the port, sets antenna power, runs
        /// DemodInit, attaches the NIC handler and starts three threads. Later methods reach the
        /// demodulator through GetC2LicensedObj rather than through the local dtaRx.
        /// </summary>
        public void Open(long freq, int funIdx, int bandwidth)                                                    
        {
            int[] version = new int[4];

            _bandwidth = bandwidth;

            // Close sets these events; resetting them lets the threads started below keep running.
            _syncEventsUdp.ExitThreadEvent.Reset();
            _syncEventsGraph.ExitThreadEvent.Reset();
            _syncEventsCapture.ExitThreadEvent.Reset();
            
            PlpList.ClearAll();
            DSliceList.ClearAll();

            // funIdx is a 0-based index into _hwDemodFuncs; AdaptorList entries for the same
            // functions are labelled from 1.
            long serial = _hwDemodFuncs[funIdx].m_DvcDesc.m_Serial;
            int port = _hwDemodFuncs[funIdx].m_Port;

            //Try open DTA hardware
            DtAdvDemod dtaRx = new DtAdvDemod();
            // Without a license it returns before attaching or starting any thread.
            if (_dvbDec.TestC2License(serial, dtaRx) == false)
            {
                Console.WriteLine("No valid license");
                return;
            }

            DtDevice dtaDevice = new DtDevice();
            dtaDevice.AttachToSerial(serial);
            // An attach failure is only logged, and the rest of Open still runs.
            if (dtaRx.AttachToPort(dtaDevice, port) != DTAPI_RESULT.DTAPI_OK)
            {
                Console.WriteLine("Attaching to demodulator failed");
            }

            //check if it is antenna device
            if (dtaDevice.TypeNumber() == 2135)
            {
                _demodData.IsAntennaVisible = Visibility.Visible;
                if (Properties.Settings.Default.AntennaPower == true)
                {
                    dtaRx.SetAntPower(1);
                }
                else
                {
                    dtaRx.SetAntPower(0);
                }
            }
            else
            {
                _demodData.IsAntennaVisible = Visibility.Hidden;
            }
            
            // Starts with the PLP id currently held in the view model.
            DemodInit(
                _demodData.CurrentPlpId, 
                freq,
                _bandwidth);

            DTAPINET.DtGlobal.DtapiGetDeviceDriverVersion(0, ref version[0], ref version[1], ref version[2], ref version[3]);
            Console.WriteLine("Using DTA1xx.sys version {0}.{1}.{2}.{3}", version[0], version[1], version[2], version[3]);

            DTAPINET.DtGlobal.DtapiGetVersion(ref version[0], ref version[1], ref version[2], ref version[3]);
            Console.WriteLine("Using dtAPI version {0}.{1}.{2}.{3}", version[0], version[1], version[2], version[3]);
            Console.WriteLine("firmware version {0}", dtaDevice.FirmwareVersion());

            // The NIC handler is attached before UDP output is started for an already-enabled
            // broadcast.
            _dtapiPlusHandler.Attach();

            if (IsUdpBroadcasting == true)
            {
                _dtapiPlusHandler.StartUdpLocalNic(_demodData.IPaddress, _demodData.Port);
            }
            
            //start UDP output thread
            _udpThread = new Thread(UdpThread);
            _udpThread.IsBackground = true;
            _udpThread.Start();  
            
            // start gui update thread
            _guiThread = new Thread(GuiThread);
            _guiThread.IsBackground = true;
            _guiThread.Start();

            //start statistics capture thread
            _captureThread = new Thread(Capture);
            _captureThread.Start();
            // The DtDevice object is detached at the end of Open. Close later detaches the
            // demodulator port itself.
            dtaDevice.Detach();
        }
        
        public void SetFrequency(long freq)
        {
            // freq is divided by 1000 for the log, so 474,000,000 is printed as 474000.
            Console.WriteLine("Tuning port 1, {0} kHhz", freq / 1000);                                                         
            DemodSetNewFreq(freq);
        }

        /// <summary>
        /// Signals all three threads to exit and waits up to 2 seconds for the capture thread only.
        /// It then idles and detaches the demodulator if one is attached, and detaches the NIC
        /// handler.
        /// </summary>
        public void Close()
        {
            _syncEventsCapture.ExitThreadEvent.Set();
            _syncEventsUdp.ExitThreadEvent.Set();
            _syncEventsGraph.ExitThreadEvent.Set();
            if (_captureThread != null)
            {
                _captureThread.Join(2000);
            }

            // uninitialize demod
            DtAdvDemod dtaRx = (DtAdvDemod)_dvbDec.GetC2LicensedObj();
            if (dtaRx != null && dtaRx.IsAttached())
            {
                DemodUninit();

                dtaRx.Detach(DETACH_MODE);
            }
            if (_dtapiPlusHandler != null)
            {
                _dtapiPlusHandler.Detach();
            }
        }

        /// <summary>
        /// Does nothing until CollectStatisticData has filled PlpIdList. It maps a PLP id to its
        /// flat index. For example, an entry (id 5, index 2) gives index 2, while an id that is not
        /// in the list is used as its own index, so id 9 gives 9.
        /// </summary>
        private void ReInitDemodulator(int plpId)
        {
            Console.WriteLine("plp: {0} ", _demodData.PlpIdList.Count);

            if (_demodData != null && _demodData.PlpIdList.Count != 0)
            {
                int plpIndex = plpId;

                PlpIdInfo plpIdInfo = _demodData.PlpIdList.Find(p => p.PlpId == plpId);
                if (plpIdInfo != null)
                {
                    plpIndex = plpIdInfo.PlpIdx;
                }
                // The lock may already be held by the caller, as in ChangePlpForDecoding;
                // re-entering it on the same thread does not block.
                lock (_demodMutex)
                {
                    Console.WriteLine("change plp Id into: {0} ", plpId);
                    DemodSetNewPlpId(plpId, plpIndex);
                }
            }
        }

        /// <summary>
        /// Runs about once a second on the capture thread. It computes CPU load, reads eleven
        /// statistics in one GetStatistics call under the demod lock, and converts them for the
        /// view models. It then rebuilds the data-slice and PLP tables from the L1 data. If
        /// GetStatistics fails, the method returns before any statistic is updated.
        /// </summary>
        private void CollectStatisticData()
        {
            DTAPI_RESULT res;

            //for PLP constellation
            int plpIdxForConstel = _demodData.CurrentPlpId;

            Process proc = Process.GetCurrentProcess();
            // CPU load is process CPU time over wall time, divided by the core count. For example,
            // 250 ms of CPU in 1000 ms on 4 cores gives 0.0625, shown as 6.25.
            double totalMsPassed = (DateTime.Now - _lastTime).TotalMilliseconds;
            _lastTime = DateTime.Now;
            double newCpu = proc.TotalProcessorTime.TotalMilliseconds;
            double cpuUsage = (newCpu - _lastCpu) / totalMsPassed / Environment.ProcessorCount;
            _demodData.CpuLoad = (float)(cpuUsage * 100);
            _lastCpu = newCpu;

            // The array has 20 slots, but only the first STATS_COUNT are filled and requested.
            DtStatistic[] statArr = new DtStatistic[20];
            statArr[0] = new DtStatistic(); statArr[0].SetId(STAT_RX_LVL);
            statArr[1] = new DtStatistic(); statArr[1].SetId(STAT_RX_C2_CN);
            // Per-PLP statistics get the current PLP id in m_IdXtra[0].
            statArr[2] = new DtStatistic(); statArr[2].SetId(STAT_RX_EST_MER); statArr[2].m_IdXtra[0] = plpIdxForConstel;
            statArr[3] = new DtStatistic(); statArr[3].SetId(STAT_RX_DVBC2_L1P2DATA);
            statArr[4] = new DtStatistic(); statArr[4].SetId(STAT_RX_DVBC2_L1PLPDATA);
            statArr[5] = new DtStatistic(); statArr[5].SetId(STAT_RX_C2_LDPC_STATS); statArr[5].m_IdXtra[0] = plpIdxForConstel;
            statArr[6] = new DtStatistic(); statArr[6].SetId(STAT_RX_C2_MA_DATA); statArr[6].m_IdXtra[0] = plpIdxForConstel;
            statArr[7] = new DtStatistic(); statArr[7].SetId(STAT_RX_RELOCK_COUNTER);
            statArr[8] = new DtStatistic(); statArr[8].SetId(STAT_RX_IN_RELOCK);
            statArr[9] = new DtStatistic(); statArr[9].SetId(STAT_RX_PRE_BER);  statArr[9].m_IdXtra[0] = plpIdxForConstel;
            statArr[10] = new DtStatistic(); statArr[10].SetId(STAT_RX_PLP_BER); statArr[10].m_IdXtra[0] = plpIdxForConstel;

            #region dtAPI_stats
            lock (_demodMutex)
            {
                DtAdvDemod dtaRx = (DtAdvDemod)_dvbDec.GetC2LicensedObj();
                res = dtaRx.GetStatistics(STATS_COUNT, statArr);
            }
            #endregion

            if (res != DTAPI_RESULT.DTAPI_OK)
            {
                Console.WriteLine("GetStatistics Error: {0} ", res);
                return;
            }
            Int32 rfLvl = -1;
            res = statArr[0].GetValue(ref rfLvl);
            //prepare for antenna level conversion
            float rflvl2 = ((float)(rfLvl - 488) / 10);
            _demodData.RFLevel = (res == DTAPI_RESULT.DTAPI_OK) ? rflvl2 : -100;
            Int32 cn = 0;
            res = statArr[1].GetValue(ref cn);
            // C/N and MER arrive in tenths: 325 becomes 32.5. A failed read shows 0.
            _demodData.CN = (res == DTAPI_RESULT.DTAPI_OK) ? (float)cn / 10 : 0;
            Int32 merSig = 0;
            res = statArr[2].GetValue(ref merSig);
            _demodData.MER = (res == DTAPI_RESULT.DTAPI_OK) ? (float)merSig / 10 : 0;

            //system L1 data is needed also in plp part
            DtDvbC2DemodL1Part2Data l1Part2Data = new DtDvbC2DemodL1Part2Data();
            res = statArr[3].GetValue(l1Part2Data);
            bool l1DataValid = (res == DTAPI_RESULT.DTAPI_OK);

            //plp data signaling
            DtDvbC2DemodL1PlpSigData l1plpdata = new DtDvbC2DemodL1PlpSigData();
            res = statArr[4].GetValue(l1plpdata);
            bool l1PlpDataValid = (res == DTAPI_RESULT.DTAPI_OK);

            DtDemodLdpcStats ldpcStats = new DtDemodLdpcStats();
            res = statArr[5].GetValue(ref ldpcStats);
            bool ldpcStatsValid = (res == DTAPI_RESULT.DTAPI_OK);

            DtDemodMaLayerData maData = new DtDemodMaLayerData();
            res = statArr[6].GetValue(ref maData);
            bool maDataValid = (res == DTAPI_RESULT.DTAPI_OK);

            int relockCnt = 0;
            res = statArr[7].GetValue(ref relockCnt);
            bool relockCntValid = (res == DTAPI_RESULT.DTAPI_OK);

            bool inRelock = false;
            res = statArr[8].GetValue(ref inRelock);
            // inRelock is true only when the read succeeded and the driver reported true.
            inRelock = inRelock && (res == DTAPI_RESULT.DTAPI_OK);

            double preBer = 0;
            res = statArr[9].GetValue(ref preBer);
            if (res == DTAPI_RESULT.DTAPI_OK)
            {
                // A failed read is shown as -1.
                _demodData.PreBitErrorRate = (float)preBer;
            }
            else
            {
                _demodData.PreBitErrorRate = -1;
            }

            double postBer = 0;
            res = statArr[10].GetValue(ref postBer);

            #region LDPC Stats

            if (ldpcStatsValid)
            {
                // The rate is measured against the oldest of at most 1000 snapshots. For example,
                // a baseline of 10,000 blocks with 4 uncorrectable and a current 20,000 with 9
                // gives 5 / 10,000 = 0.0005. The first snapshot after a clear compares with itself
                // and shows 0.
                _ldpcStatsHistory.Add(ldpcStats);

                if (_ldpcStatsHistory.Count > 1000)
                {
                    _ldpcStatsHistory.RemoveAt(0);
                }

                Int64 fecBlocksCount = ldpcStats.m_FecBlocksCount - _ldpcStatsHistory[0].m_FecBlocksCount;
                Int64 uncorrFecBlocksCount = ldpcStats.m_UncorrFecBlocksCount - _ldpcStatsHistory[0].m_UncorrFecBlocksCount;
                //check for clear performance counters or counter reset
                if (fecBlocksCount < 0 || uncorrFecBlocksCount < 0)
                {
                    _ldpcStatsHistory.Clear();
                    _demodData.PostBchFrameErrorRate = -1;
                }
                else if (fecBlocksCount != 0)
                {
                    _demodData.PostBchFrameErrorRate = (float)((double)uncorrFecBlocksCount / fecBlocksCount);
                }
                else
                {
                    _demodData.PostBchFrameErrorRate = 0.0f;
                }
            }
            else
            {
                //stat invalid, clear history and ui counter
                _ldpcStatsHistory.Clear();
                _demodData.PostBchFrameErrorRate = -1;
            }
            #endregion LDPC Stats

            if (ldpcStatsValid)
            {
                float newLdpcAvg = 0;
                // Average iterations per block is the iteration total divided by
                // m_FecBlocksCount1, and 0 when that count is 0.
                if (ldpcStats.m_FecBlocksCount1 > 0)
                {
                    newLdpcAvg = (float)ldpcStats.m_FecBlocksItCount / ldpcStats.m_FecBlocksCount1;
                }

                _demodData.LDPCAvg = newLdpcAvg;
                _demodData.LDPCMin = ldpcStats.m_FecBlocksItMin;
                _demodData.LDPCMax = ldpcStats.m_FecBlocksItMax;

                // Values of -1 are kept out of the history, so they do not distort the averages.
                if ((_demodData.LDPCAvg != -1) && (_demodData.LDPCMin != -1) && (_demodData.LDPCMax != -1))
                {
                    _ldpcHisAvg.Add(_demodData.LDPCAvg);
                    _ldpcHisMax.Add(_demodData.LDPCMax);
                    _ldpcHisMin.Add(_demodData.LDPCMin);

                    // The new entry is added first, and the oldest is dropped once the count
                    // reaches 60, so at most 59 values are kept.
                    if (_ldpcHisAvg.Count == 60)
                    {
                        _ldpcHisAvg.RemoveAt(0);
                        _ldpcHisMax.RemoveAt(0);
                        _ldpcHisMin.RemoveAt(0);
                    }
                }
                //
                // Glue averages together, take the maximum for maximum
                //
                float accAvg = 0;
                float maxMax = 0;
                // Starts high so the first real minimum replaces it; the maximum starts at 0.
                float minMin = 1000;
                foreach (float avg in _ldpcHisAvg)
                {
                    accAvg += avg;
                }

                foreach (float ldpcmax in _ldpcHisMax)
                {
                    maxMax = (ldpcmax > maxMax) ? ldpcmax : maxMax;
                }

                foreach (float ldpcmin in _ldpcHisMin)
                {
                    minMin = (ldpcmin < minMin) ? ldpcmin : minMin;
                }

                if (_ldpcHisAvg.Count != 0)
                {
                    _demodData.LDPCHisAvg = accAvg / _ldpcHisAvg.Count;
                    _demodData.LDPCHisMax = maxMax;
                    _demodData.LDPCHisMin = minMin;

                    // Adds one graph point per 60 seconds, or at once after _lastGraphUpdate was
                    // reset. The list is trimmed to at most 119 points.
                    if ((_lastGraphUpdate == DateTime.MinValue) ||
                        (DateTime.Now - _lastGraphUpdate) >= TimeSpan.FromSeconds(60))
                    {
                        var item = new WPFTicker.GraphDataItem();
                        item.DataValue = _demodData.LDPCHisAvg;
                        item.DataValueMax = _demodData.LDPCHisMax;
                        item.TimeSampled = DateTime.Now;
                        
                        _demodData.LdpcGraphdata.Add(item);
                        while (_demodData.LdpcGraphdata.Count >= 120)
                        {
                            _demodData.LdpcGraphdata.RemoveAt(0);
                        }

                        _lastGraphUpdate = DateTime.Now;
                    }
                }

            }
            else
            {
                // -1 is the "no data" value for the LDPC fields while the LDPC statistic is
                // invalid; MER is zeroed as well.
                _demodData.MER = 0;
                _demodData.LDPCAvg = -1;
                _demodData.LDPCMin = -1;
                _demodData.LDPCMax = -1;
                _demodData.LDPCHisAvg = -1;
                _demodData.LDPCHisMax = -1;
                _demodData.LDPCHisMin = -1;
            }
            
            // If the driver count falls below the baseline, the baseline follows it, so the
            // display does not go negative. For example, a baseline of 7 and a driver count of 3
            // give a baseline of 3 and a display of 0.
            if (relockCntValid)
            {
                if (relockCnt < _resetRelockCnt)
                {
                    _resetRelockCnt = relockCnt;
                }

                // Count number of relock acquisitions
                _demodData.DemodResetCnt = relockCnt - _resetRelockCnt;
                _prevRelockCnt = relockCnt;
            }
           
            //L1 part2 on demap data
            int numberOfDSlicesConfigured = 0;
            _demodData.NetworkId = -1;
            _demodData.SysId = -1;
            _demodData.C2StartFreq = -1;
            _demodData.NumDataSymbols = -1;
            _demodData.C2Bandwidth = -1;
            _demodData.NumberOfDSlices = -1;
            _demodData.GuardInterval = "N/A";
            _demodData.NumberOfPLPs = -1;
            _demodData.C2VersionRaw = -1;
            _demodData.EarlyWarning = "N/A";

            if (l1DataValid)
            {
                _demodData.NetworkId = l1Part2Data.m_NetworkId;
                _demodData.SysId = l1Part2Data.m_C2SystemId;
                _demodData.C2StartFreq = (float)l1Part2Data.m_StartFrequency / 1000;
                _demodData.NumDataSymbols = 448;
                _demodData.C2Bandwidth = l1Part2Data.m_C2Bandwidth;
                _demodData.NumberOfDSlices = l1Part2Data.m_NumDSlices;
                numberOfDSlicesConfigured = l1Part2Data.m_NumDSlices;
                // A value of 1 is shown as "1/64", and any other value as "1/128".
                _demodData.GuardInterval = l1Part2Data.m_GuardInterval == 1 ? "1/64" : "1/128";
                _demodData.C2VersionRaw = l1Part2Data.m_C2Version;
                if (l1Part2Data.m_C2Version == 1)//Only applicable if we want to display EAS Info in 2nd Edition errata 1
                {
                    _demodData.EarlyWarning = l1Part2Data.m_EarlyWarningSystem ? "Yes" : "No";
                }
            }
            else
            {
                Console.WriteLine("no L1 data available");
            }

            PlpInfoViewModel plpInfoViewModel = null;
            DSliceInfoViewModel dsliceInfoViewModel = null;
            DtDvbC2DemodL1Part2DSlice currentDslice = new DtDvbC2DemodL1Part2DSlice();
            int currentDsliceFirstPlpIndex = 0;
            int currentPlpIndex = 0;
            // Registers every data-slice id and finds the selected slice. Its first flat PLP index
            // is the sum of m_NumPlps over the slices before it: with slices of 3, 2 and 4 PLPs
            // and the third one selected, the index is 5.
            for (int i = 0; i < numberOfDSlicesConfigured; i++)
            {
                // While the selection list is empty, the first slice's id becomes the current one.
                if (_dsliceList.DSliceSelectionList.Count == 0)
                {
                    // Display DataSlice (Id) with lowest index (address), as the selected DSlice
                    _demodData.CurrentDSLiceIndex = l1Part2Data.m_DSlices[0].m_Id;
                }

                _dsliceList.AddDSLiceSelectionId(l1Part2Data.m_DSlices[i].m_Id);

                //Only read plp information from the selected dSlice
                if (l1Part2Data.m_DSlices[i].m_Id == _demodData.CurrentDSLiceIndex)
                {
                    currentDsliceFirstPlpIndex = currentPlpIndex;
                    currentDslice = l1Part2Data.m_DSlices[i];
                }

                currentPlpIndex += l1Part2Data.m_DSlices[i].m_NumPlps;
            }

            // Update dcslice info when valid
            if (numberOfDSlicesConfigured > 0 && _demodData.CurrentDSLiceIndex >= 0)
            {
                _demodData.NumberOfPLPs = currentDslice.m_NumPlps;
                Console.WriteLine("#ds {0}, index {1}", numberOfDSlicesConfigured, _demodData.CurrentDSLiceIndex);

                dsliceInfoViewModel = new DSliceInfoViewModel();
                dsliceInfoViewModel.Id = currentDslice.m_Id;
                dsliceInfoViewModel.TunePos = currentDslice.m_TunePosition;
                dsliceInfoViewModel.ConstConfig = currentDslice.m_ConstConfig == 1 ? "Yes" : "No";
                dsliceInfoViewModel.FECheader = currentDslice.m_FecHdrType.ToString();
                dsliceInfoViewModel.LeftNotch = currentDslice.m_LeftNotch == 1 ? "Yes" : "No";
                dsliceInfoViewModel.OffLeft = currentDslice.m_OffsetLeft;
                dsliceInfoViewModel.OffRight = currentDslice.m_OffsetRight;
                dsliceInfoViewModel.TIDepth = currentDslice.m_TiDepth.ToString();
                dsliceInfoViewModel.Type = (currentDslice.m_Type == 0) ? "Type 1" : "Type 2";

                // On a change of data slice, the tables are cleared and PlpIdList is rebuilt with
                // id, group, type and flat index. ReInitDemodulator and the merge logic below look
                // PLPs up in this list.
                if (_demodData.CurrentDSLiceIndex != _previousDSliceIndex)
                {
                    //Clear the PLP stuff for this new ds
                    _plpList.ClearPlpSelectionIds();
                    _plpList.ClearAll();
                    _dsliceList.ClearAll();
                    _previousDSliceIndex = _demodData.CurrentDSLiceIndex;
                    _demodData.PlpIdList.Clear();

                    //Fill the idList and index for usage in adjustfrequency
                    for (int j = 0; j < currentDslice.m_NumPlps; j++)
                    {
                        _demodData.PlpIdList.Add(new PlpIdInfo(
                            currentDslice.m_Plps[j].m_Id, 
                            currentDslice.m_Plps[j].m_GroupId, 
                            currentDslice.m_Plps[j].m_Type, 
                            (currentDsliceFirstPlpIndex + j)));
                    }
                }

                // The slice row is added on every pass, after any clear above.
                _dsliceList.AddDSlice(dsliceInfoViewModel);

                plpInfoViewModel = new PlpInfoViewModel();

                if (maDataValid)
                {
                    plpInfoViewModel.NPD = maData.m_Npd ? "Yes" : "No";
                    plpInfoViewModel.HEM = maData.m_Hem ? "Yes" : "No";
                }
                else
                {
                    plpInfoViewModel.NPD = "-";
                    plpInfoViewModel.HEM = "-";
                }

                if (currentDslice.m_NumPlps > 0)
                {
                    DtDvbC2DemodL1Part2Plp plpSelectedPlpInfo = new DtDvbC2DemodL1Part2Plp();

                    //Fill the plp list
                    for (int i = 0; i < currentDslice.m_NumPlps; i++)
                    {
                        // While the selection list is empty, the slice's first PLP becomes the
                        // current one.
                        if (_plpList.PlpSelectionList.Count == 0)
                        {
                            _demodData.CurrentPlpId = currentDslice.m_Plps[0].m_Id;  //If the first plp should initially be shown instead of the dropdown
                        }
                        _plpList.AddPlpSelectionId(currentDslice.m_Plps[i].m_Id);
                        if (currentDslice.m_Plps[i].m_Id == _demodData.CurrentPlpId)
                        {
                            plpSelectedPlpInfo = currentDslice.m_Plps[i];
                        }
                    }

                    plpInfoViewModel.Id = plpSelectedPlpInfo.m_Id;
                    DtDvbC2DemodL1PlpSigDataPlp plpSigData = new DtDvbC2DemodL1PlpSigDataPlp();
                    bool plpSigDataFound = false;

                    // The signalling entry is matched by PLP id. If none is found, the PLP row is
                    // not added on this pass.
                    if (l1PlpDataValid)
                    {
                        for (int i = 0; i < l1plpdata.m_NumPlps; i++)
                        {
                            if (plpSelectedPlpInfo.m_Id == l1plpdata.m_Plps[i].m_Id)
                            {
                                plpSigData = l1plpdata.m_Plps[i];
                                plpSigDataFound = true;
                                break;
                            }
                        }
                    }

                    //check for plp's, currenctly pointed active PLP is from type 1, while this plp is from type 0
                    if (inRelock)
                    {
                        PlpIdInfo selectedPlp = _demodData.PlpIdList.Find(p => p.PlpId == _demodData.CurrentPlpId);
                        PlpIdInfo commonPlpIdInfo = null;
                        if (selectedPlp != null)
                        {
                            commonPlpIdInfo = _demodData.PlpIdList.Find(c => c.GroupId == selectedPlp.GroupId && c.Type == C2_PLP_TYPE_COMMON);
                        }

                        // The merge option is shown only when the selected PLP is not common and
                        // its group contains a common PLP.
                        if (commonPlpIdInfo != null && selectedPlp.Type != C2_PLP_TYPE_COMMON)
                        {
                            _demodData.IsMergeOptionVisible = true;
                        }
                        else
                        {
                            _demodData.IsMergeOptionVisible = false;
                        }

                        // Reinitialises once per common PLP. _lastCommonPlpId stops this from
                        // repeating on every one-second pass while merging stays enabled.
                        if (commonPlpIdInfo != null && _demodData.IsMergeCommonPlp &&
                            commonPlpIdInfo.PlpId != _lastCommonPlpId)
                        {
                            _lastCommonPlpId = commonPlpIdInfo.PlpId;
                            
                            ReInitDemodulator(selectedPlp.PlpId); 
                        }
                    }
                    else
                    {
                        _demodData.IsMergeOptionVisible = false;
                    }

                    //fill the gui
                    if (plpSigDataFound)
                    {
                        // For slice type 0, the code rate and modulation indices come from the L1
                        // part 2 PLP entry; for other slice types they come from the PLP
                        // signalling data. An m_FecType of 1 selects the 64K table, any other
                        // value the 16K table, and -1 skips the field.
                        if (plpSigData.m_CodeRate != -1 && currentDslice.m_Type == 0)
                        {
                            //PLP codrate coding for type 0
                            if (plpSigData.m_FecType == 1) //FEC 64k
                            {
                                plpInfoViewModel.CodRate = plpInfoViewModel.CodStrC2FEC64K[plpSelectedPlpInfo.m_CodeRate];
                            }
                            else //FEC16k
                            {
                                plpInfoViewModel.CodRate = plpInfoViewModel.CodStrC2FEC16K[plpSelectedPlpInfo.m_CodeRate];
                            }
                        }
                        else if (plpSigData.m_CodeRate != -1)  //plp codrate coding , for type1 and type2
                        {
                            if (plpSigData.m_FecType == 1)
                            {
                                plpInfoViewModel.CodRate = plpInfoViewModel.CodStrC2FEC64K[plpSigData.m_CodeRate];
                            }
                            else
                            {
                                plpInfoViewModel.CodRate = plpInfoViewModel.CodStrC2FEC16K[plpSigData.m_CodeRate];
                            }
                        }

                        if (plpSigData.m_Modulation != -1 && currentDslice.m_Type == 0)
                        {
                            plpInfoViewModel.Modulation = plpInfoViewModel.ModStrC2[plpSelectedPlpInfo.m_Modulation];
                        }
                        else if (plpSigData.m_Modulation != -1)
                        {
                            plpInfoViewModel.Modulation = plpInfoViewModel.ModStrC2[plpSigData.m_Modulation];
                        }

                        // Known type values are given names; any other value is shown as its
                        // number.
                        if (plpSelectedPlpInfo.m_Type == C2_PLP_TYPE_COMMON)
                        {
                            plpInfoViewModel.Type = "Common";
                        }
                        else if (plpSelectedPlpInfo.m_Type == C2_PLP_TYPE_GROUPED)
                        {
                            plpInfoViewModel.Type = "Grouped";
                        }
                        else if (plpSelectedPlpInfo.m_Type == C2_PLP_TYPE_NORMAL)
                        {
                            plpInfoViewModel.Type = "Normal";
                        }
                        else
                        {
                            plpInfoViewModel.Type = plpSelectedPlpInfo.m_Type.ToString(CultureInfo.CurrentCulture);
                        }

                        if (maDataValid)
                        {
                            // ISSY 0, 1 and 2 are given names, other values are shown as numbers,
                            // and "-" is shown when the MA data is invalid.
                            if (maData.m_Issy == 0)
                                plpInfoViewModel.ISSY = "None";
                            else if (maData.m_Issy == 1)
                                plpInfoViewModel.ISSY = "Short";
                            else if (maData.m_Issy == 2)
                                plpInfoViewModel.ISSY = "Long";
                            else plpInfoViewModel.ISSY = maData.m_Issy.ToString(CultureInfo.CurrentCulture);
                        }
                        else
                        {
                            plpInfoViewModel.ISSY = "-";
                        }
                        plpInfoViewModel.FecType = (plpSigData.m_FecType == 1) ? "64K" : "16K";
                        plpInfoViewModel.PSISIReproc = (plpSelectedPlpInfo.m_PsiSiReproc == 1) ? "Yes" : "No";
                        plpInfoViewModel.Bundled = (plpSelectedPlpInfo.m_Bundled == 1) ? "Yes" : "No";
                        plpInfoViewModel.TSID = plpSelectedPlpInfo.m_TsId;
                        plpInfoViewModel.OnwID = plpSelectedPlpInfo.m_OnwId;
                        plpInfoViewModel.GroupID = plpSelectedPlpInfo.m_GroupId;

                        _plpList.AddPlp(plpInfoViewModel);
                    }
                }
                else
                {
                    //clear the tables and remove the graph data since there are no plps
                    ClearUI();
                }
            }
            else
            {
                // clear all tables, the graphs and the selection combo's, since there are no dslices
                ClearUI();
            }
        }

        /// <summary>
        /// Empties the three point arrays, raises their flags and the clear request, and wakes
        /// GuiThread so the charts go blank. It also empties the PLP and slice tables and selection
        /// lists. Resetting _lastCommonPlpId lets the merge reinitialisation run again once data
        /// returns.
        /// </summary>
        private void ClearUI()
        {
            lock (_graphUpdateMutex)
            {
                Array.Resize(ref _qamPoints, 0);
                Array.Resize(ref _irPoints, 0);
                Array.Resize(ref _merTransferPoints, 0);
                _merTransferPointsUpdate = true;
                _irPointsUpdate = true;
                _qamPointsUpdate = true;

                _clearGraphData = true;
                _syncEventsGraph.NewItemEvent.Set();

                if (_plpList.Count != 0)
                {
                    _plpList.ClearAll();
                }
                _plpList.ClearPlpSelectionIds();
                _dsliceList.ClearDSliceSelectionIds();
                _dsliceList.ClearAll();

                _lastCommonPlpId = -1;
            }
        }

        /// <summary>
        /// Copies the first numValues points into the handler's own array under the graph lock, so
        /// GuiThread reads a copy that is separate from the callback's array. The thread is woken
        /// after the lock is released.
        /// </summary>
        private void WriteMerTransferPoints(DtComplexFloat[] points, int numValues)
        {
            lock (_graphUpdateMutex)
            {
                Array.Resize(ref _merTransferPoints, numValues);
                Array.Copy(points, _merTransferPoints, numValues);
                _merTransferPointsUpdate = true;
            }
            _syncEventsGraph.NewItemEvent.Set();
        }

        /// <summary>
        /// Same pattern as WriteMerTransferPoints, for impulse-response data.
        /// </summary>
        private void WriteIrPoints(DtComplexFloat[] points, int numValues)
        {
            lock (_graphUpdateMutex)
            {
                Array.Resize(ref _irPoints, numValues);
                Array.Copy(points, _irPoints, numValues);
                _irPointsUpdate = true;
            }
            _syncEventsGraph.NewItemEvent.Set();
        }

        /// <summary>
        /// Same pattern for constellation points; GuiThread adds these to its running QAM point
        /// list.
        /// </summary>
        private void WriteQamPoints(DtComplexFloat[] points, int numValues)
        {
            lock (_graphUpdateMutex)
            {
                Array.Resize(ref _qamPoints, numValues);
                Array.Copy(points, _qamPoints, numValues);
                _qamPointsUpdate = true;
            }
            _syncEventsGraph.NewItemEvent.Set();
        }

        /// <summary>
        /// Wakes on any sync event and leaves when WaitAny returns index 1. Under the graph lock,
        /// each pass turns each updated array into chart points and clears its flag. Charts are
        /// updated outside the lock, each at most once per 500 ms.
        /// </summary>
        private void GuiThread()
        {
            List<Point> merTfData = new List<Point>();
            List<Point> irData = new List<Point>();
            List<Point> qamData = new List<Point>();
            bool merTransferPointsUpdate = false;
            bool irPointsUpdate = false;
            bool qamPointsUpdate = false;
            TimeSpan plotIntv = new TimeSpan(0, 0, 0, 0, 500);
            DateTime lastMerUpdate = new DateTime(0);
            DateTime lastIrUpdate = new DateTime(0);
            DateTime lastQamUpdate = new DateTime(0);

            while (WaitHandle.WaitAny(_syncEventsGraph.EventArray) != 1)
            {
                DateTime sampleTime = DateTime.Now;
                lock (_graphUpdateMutex)
                {
                    merTransferPointsUpdate = _merTransferPointsUpdate;
                    if (merTransferPointsUpdate)
                    {
                        _merTransferPointsUpdate = false;
                        merTfData.Clear();

                        // In comb-response mode, the largest Im value, never below 0, is
                        // subtracted, so the peak sits at 0. For example, -3, 5 and 2 become -8, 0
                        // and -3. If all values are negative, the maximum stays 0 and the data is
                        // unchanged.
                        double maxValImPart = 0;
                        if (_demodData.IsMerGraphSelected == false)
                        {
                            for (int cnt = 0; cnt < _merTransferPoints.Length; cnt++)
                            {
                                // remove offset
                                maxValImPart = Math.Max(_merTransferPoints[cnt].m_Im, maxValImPart);
                            }
                        }

                        for (int cnt = 0; cnt < _merTransferPoints.Length; cnt++)
                        {
                            Point dataPnt = new Point();

                            // The MER graph uses the point index as X; the comb response uses Re.
                            if (_demodData.IsMerGraphSelected)
                                dataPnt.X = cnt;
                            else
                                dataPnt.X = _merTransferPoints[cnt].m_Re;

                            // remove offset
                            dataPnt.Y = _merTransferPoints[cnt].m_Im - maxValImPart;

                            merTfData.Add(dataPnt);
                        }
                    }
                }

                lock (_graphUpdateMutex)
                {
                    irPointsUpdate = _irPointsUpdate;
                    if (irPointsUpdate)
                    {
                        _irPointsUpdate = false;
                        irData.Clear();

                        // Calculate maximum imp. part peak value to remove offset for ir data
                        double irMaxValImPart = 0;
                        for (int cnt = 0; cnt < _irPoints.Length; cnt++)
                        {
                            irMaxValImPart = Math.Max(_irPoints[cnt].m_Im, irMaxValImPart);
                        }

                        for (int cnt = 0; cnt < _irPoints.Length; cnt++)
                        {
                            // Only points with Re strictly between -10 and 10 are plotted.
                            if((_irPoints[cnt].m_Re < 10.0f) && (_irPoints[cnt].m_Re > -10.0f))
                            { 
                                Point dataPnt = new Point();
                                dataPnt.X = _irPoints[cnt].m_Re;
                                // remove offset
                                dataPnt.Y = _irPoints[cnt].m_Im - irMaxValImPart;
                                irData.Add(dataPnt);
                            }
                        }
                    }
                }

                lock (_graphUpdateMutex)
                {
                    // A clear request alone is enough to run this block. The clear resets
                    // lastQamUpdate so the emptied chart is pushed at once.
                    qamPointsUpdate = _qamPointsUpdate || _clearGraphData;
                    if (qamPointsUpdate)
                    {
                        _qamPointsUpdate = false;

                        if (_clearGraphData)
                        {
                            _clearGraphData = false;
                            qamData.Clear();
                            lastQamUpdate = new DateTime(0);
                        }
                        for (int cnt = 0; cnt < _qamPoints.Length; cnt++)
                        {
                            // Points outside ±1.5 on either axis are dropped. The rest are added
                            // to a running list, which drops its oldest point when it holds more
                            // than 4000, so it never exceeds 4001.
                            if ((_qamPoints[cnt].m_Re < 1.5) && (_qamPoints[cnt].m_Re > -1.5) &&
                                (_qamPoints[cnt].m_Im < 1.5) && (_qamPoints[cnt].m_Im > -1.5))
                            {
                                Point dataPnt = new Point();
                                dataPnt.X = _qamPoints[cnt].m_Re;
                                dataPnt.Y = _qamPoints[cnt].m_Im;

                                if (qamData.Count > 4000)
                                {
                                    qamData.RemoveAt(0);
                                }
                                qamData.Add(dataPnt);
                            }
                        }
                    }
                }
                // Chart updates happen outside the lock, so driver callbacks are not held up by
                // drawing.
                if (merTransferPointsUpdate && ((sampleTime - lastMerUpdate) > plotIntv))
                {
                    _window._merTransferChart.DataUpdate(merTfData);
                    lastMerUpdate = sampleTime;
                }

                if (irPointsUpdate && ((sampleTime - lastIrUpdate) > plotIntv))
                {
                    _window._irChart.DataUpdate(irData);
                    lastIrUpdate = sampleTime;
                }

                if (qamPointsUpdate && ((sampleTime - lastQamUpdate) > plotIntv))
                {
                    _window._qamChart.DataUpdate(qamData);
                    lastQamUpdate = sampleTime;
                }
            }
        }
        
        /// <summary>
        /// Every 10 ms, or on a signal, moves buffered TS data to the NIC while the NIC FIFO has
        /// room. The room is the NIC FIFO's free space minus 1 MiB: with an 8 MiB FIFO holding 2
        /// MiB, up to 5 MiB is written. Each write is at most 1 MiB and never larger than what
        /// LoadFlat reports, and the loop stops below 4 bytes.
        /// </summary>
        private void UdpThread()
        {
            byte[] tempBuff = new byte[1024 * 1024];

            while (WaitHandle.WaitAny(_syncEventsUdp.EventArray, 10) != 1)
            {
                if (_isUdpEnabled)
                {
                    int udpFifoSize;
                    int udpFreeFifoSize;
                    int udpFifoLoad;
                    int len;

                    udpFifoSize = _dtapiPlusHandler.GetFifoSize();
                    udpFifoLoad = _dtapiPlusHandler.GetFifoLoad();
                    udpFreeFifoSize = udpFifoSize - udpFifoLoad;

                    //use smaller fifo to get more low latency, minus size of write chunks
                    udpFreeFifoSize -= (1024 * 1024);

                    // Warns when fewer than 1000 bytes are free; NewPacketCallback drops any
                    // packet that does not fit.
                    if (_udpFifo.Free() < 1000)
                    {
                        Console.WriteLine("UDP-Fifo Overflow");
                    }

                    int tsSize = _udpFifo.LoadFlat();
                    len = Math.Min(udpFreeFifoSize, tsSize);

                    while (len >= 4)
                    {
                        len = Math.Min(len, tempBuff.Length);
                        _udpFifo.Read(tempBuff, 0, len);
                        _dtapiPlusHandler.WriteUdpLocalNic(tempBuff, len);
                        udpFreeFifoSize -= len;
                        tsSize = _udpFifo.LoadFlat();
                        len = Math.Min(udpFreeFifoSize, tsSize);
                    }
                }
            }

            Console.WriteLine("UDP Thread stopped");
        }

        /// <summary>
        /// Resets the relock counters when the thread starts. It then polls every 10 ms and
        /// collects statistics once _lastTime, which CollectStatisticData updates, is more than a
        /// second old.
        /// </summary>
        private void Capture()
        {
            _resetRelockCnt = 0;
            _prevRelockCnt = 0;

            while (WaitHandle.WaitAny(_syncEventsCapture.EventArray, 10) != 1)
            {
                if (DateTime.Now > _lastTime.AddSeconds(1))
                {
                    CollectStatisticData();
                }
            }
        }

        /// <summary>
        /// Driver callback for TS rate changes; it applies the same 1% headroom used after tuning
        /// and PLP changes.
        /// </summary>
        void OutputRateChangedCallback(ref DtStreamSelPars streamSel, int bitrate)
        {
            Console.WriteLine("bitrate {0}", bitrate);
            _dtapiPlusHandler.SetUdpLocalNicBitrate((int)(bitrate * 1.01));
        }

        /// <summary>
        /// Only data from the TS stream is kept, and only while UDP output is enabled. A packet is
        /// written whole or dropped whole when the FIFO lacks room.
        /// </summary>
        void NewPacketCallback(ref DtStreamSelPars streamSel, byte [] data, int length)
        {
            if (streamSel.m_Id != PLP_TS_STREAM_ID)
            {
                return;
            }

            if (_isUdpEnabled == false)
            {
                return;
            }

            if (_udpFifo.Free() >= length)
            {
                _udpFifo.Write(data, 0, length);
            }
        }

        /// <summary>
        /// Routes measurement data by type. MER and combined-response data both go to the MER/TF
        /// graph, because MerTransferGraphSettingChangedHandler reopens that stream with either
        /// type; transfer-function data goes to the impulse-response graph.
        /// </summary>
        void NewPlotDataCallback(ref DtStreamSelPars streamSel, DtMeasurement data)
        {
            if (data.m_MeasurementType == DtStreamType.STREAMTYPE_MEAS_MER)
            {
                //MER&TF
                WriteMerTransferPoints(data.m_pMeasurement, data.m_NumValues);
            }

            if (data.m_MeasurementType == DtStreamType.STREAMTYPE_MEAS_TRANS_FUNC)
            {
                //Impulse Response
                WriteIrPoints(data.m_pMeasurement, data.m_NumValues);
            }

            if (data.m_MeasurementType == DtStreamType.STREAMTYPE_MEAS_COMB_RESP)
            {
                //MER&TF
                WriteMerTransferPoints(data.m_pMeasurement, data.m_NumValues);
            }

            if (data.m_MeasurementType == DtStreamType.STREAMTYPE_MEAS_CONSTEL)
            {
                //Constellation
                WriteQamPoints(data.m_pMeasurement, data.m_NumValues);
            }
        }

        /// <summary>
        /// Reopens the TS stream with the new merge setting. ReInitDemodulator does nothing until
        /// PlpIdList has entries.
        /// </summary>
        private void MergeCommonPlpSettingChangedEventHandler(object sender, EventArgs e)
        {
            // restart reception
            ReInitDemodulator(_demodData.CurrentPlpId);
        }

        /// <summary>
        /// Applies the new antenna power setting under the demod lock: 1 turns it on, 0 turns it
        /// off.
        /// </summary>
        private void AntennaPowerSettingChangedEventHandler(object sender, EventArgs e)
        {
            lock (_demodMutex)
            {
                DtAdvDemod dtaRx = (DtAdvDemod)_dvbDec.GetC2LicensedObj();
                if (_demodData.AntennaPower == true)
                {
                    dtaRx.SetAntPower(1);
                }
                else
                {
                    dtaRx.SetAntPower(0);
                }
            }
        }

        /// <summary>
        /// Closes the MER/TF stream and reopens it under the same id, as a MER stream when
        /// IsMerGraphSelected is set and as a combined-response stream otherwise. GuiThread reads
        /// the IsMerGraphSelected flag to choose the X values and the offset for these points.
        /// </summary>
        private void MerTransferGraphSettingChangedHandler(object sender, EventArgs e)
        {
            lock (_demodMutex)
            {
                DTAPI_RESULT res;
                DtAdvDemod dtaRx = (DtAdvDemod)_dvbDec.GetC2LicensedObj();

                res = dtaRx.CloseStream(MER_TF_STREAM_ID);
                if (res != DTAPI_RESULT.DTAPI_OK)
                {
                    Console.WriteLine("CloseStream failed");
                }

                DtStreamSelPars strSelPars = new DtStreamSelPars();
                if (_demodData.IsMerGraphSelected)
                {
                    DtMerPars merPars = new DtMerPars();
                    merPars.m_Period = 200;
                    strSelPars.m_Mer = merPars;

                    strSelPars.m_Id = MER_TF_STREAM_ID;
                    strSelPars.m_StreamType = DtStreamType.STREAMTYPE_MEAS_MER;
                }
                else
                {
                    DtTransFuncPars transFuncPars = new DtTransFuncPars();
                    transFuncPars.m_Period = 200;
                    transFuncPars.m_Channel = 0;
                    strSelPars.m_TransFunc = transFuncPars;

                    strSelPars.m_Id = MER_TF_STREAM_ID;
                    strSelPars.m_StreamType = DtStreamType.STREAMTYPE_MEAS_COMB_RESP;
                }
                if (dtaRx.OpenStream(strSelPars) != DTAPI_RESULT.DTAPI_OK)
                {
                    Console.WriteLine("OpenStream failed");
                }
            }
        }
    }
}
