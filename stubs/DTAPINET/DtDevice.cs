// Stand-in for DTAPINET's device and demodulator objects (a device, not rebuilt here): every call
// returns DTAPI_OK and keeps what it is given; no stream data or callback is produced.
using System.Collections.Generic;

namespace DTAPINET
{
    public delegate void DtTsCallback(ref DtStreamSelPars streamSel, byte[] data, int length);
    public delegate void DtRateChangedCallback(ref DtStreamSelPars streamSel, int bitrate);
    public delegate void DtMeasurementCallback(ref DtStreamSelPars streamSel, DtMeasurement data);

    public class DtDevice
    {
        private long _serial = -1;

        /// <summary>
        /// Any serial is accepted, even one that no card has; the real call fails when it cannot
        /// find a device with that serial.
        /// </summary>
        public DTAPI_RESULT AttachToSerial(long serial)
        {
            _serial = serial;
            return DTAPI_RESULT.DTAPI_OK;
        }

        public DTAPI_RESULT Detach()
        {
            _serial = -1;
            return DTAPI_RESULT.DTAPI_OK;
        }

        public int TypeNumber()
        {
            return 0;
        }

        public int FirmwareVersion()
        {
            return 0;
        }
    }

    public class DtAdvDemod
    {
        private DtDevice _device;
        private int _port;
        private int _rxControl;
        private int _antPower;
        private long _frequency;
        private DtDemodPars _demodPars;
        private DtTsCallback _tsCallback;
        private DtRateChangedCallback _rateCallback;
        private DtMeasurementCallback _measurementCallback;
        private readonly Dictionary<int, DtStreamSelPars> _streams = new Dictionary<int, DtStreamSelPars>();

        public DTAPI_RESULT AttachToPort(DtDevice device, int port)
        {
            _device = device;
            _port = port;
            return DTAPI_RESULT.DTAPI_OK;
        }

        public bool IsAttached()
        {
            return _device != null;
        }

        public DTAPI_RESULT Detach(int detachMode)
        {
            _device = null;
            _streams.Clear();
            return DTAPI_RESULT.DTAPI_OK;
        }

        public DTAPI_RESULT SetRxControl(int rxControl)
        {
            _rxControl = rxControl;
            return DTAPI_RESULT.DTAPI_OK;
        }

        public DTAPI_RESULT SetDemodControl(DtDemodPars demodPars)
        {
            _demodPars = demodPars;
            return DTAPI_RESULT.DTAPI_OK;
        }

        public DTAPI_RESULT SetTunerFrequency(long frequency)
        {
            _frequency = frequency;
            return DTAPI_RESULT.DTAPI_OK;
        }

        public DTAPI_RESULT SetAntPower(int antPower)
        {
            _antPower = antPower;
            return DTAPI_RESULT.DTAPI_OK;
        }

        public DTAPI_RESULT ClearFlags(int flags)
        {
            return DTAPI_RESULT.DTAPI_OK;
        }

        public DTAPI_RESULT RegisterCallback(DtTsCallback callback)
        {
            _tsCallback = callback;
            return DTAPI_RESULT.DTAPI_OK;
        }

        public DTAPI_RESULT RegisterCallback(DtRateChangedCallback callback)
        {
            _rateCallback = callback;
            return DTAPI_RESULT.DTAPI_OK;
        }

        public DTAPI_RESULT RegisterCallback(DtMeasurementCallback callback)
        {
            _measurementCallback = callback;
            return DTAPI_RESULT.DTAPI_OK;
        }

        public DTAPI_RESULT OpenStream(DtStreamSelPars streamSel)
        {
            _streams[streamSel.m_Id] = streamSel;
            return DTAPI_RESULT.DTAPI_OK;
        }

        public DTAPI_RESULT CloseStream(int streamId)
        {
            _streams.Remove(streamId);
            return DTAPI_RESULT.DTAPI_OK;
        }

        /// <summary>
        /// The bitrate passed by ref is left as the caller set it, whereas the real call writes the
        /// measured transport-stream rate into it.
        /// </summary>
        public DTAPI_RESULT GetTsRateBps(int streamId, ref int bitrate)
        {
            return DTAPI_RESULT.DTAPI_OK;
        }

        public DTAPI_RESULT GetStatistics(int count, DtStatistic[] statistics)
        {
            return DTAPI_RESULT.DTAPI_OK;
        }
    }
}
