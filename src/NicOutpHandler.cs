using System;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace C2Xpert
{
    /// <summary>
    /// UDP output of the decoded transport stream. Written bytes are queued; a sending thread takes
    /// whole TS packets from the queue, at most 7 in a datagram, paced at the set bitrate.
    /// </summary>
    public class NicOutpHandler
    {
        private const int TS_PACKET_SIZE = 188;
        private const int PACKETS_PER_DATAGRAM = 7;
        private const int FIFO_SIZE = 4 * 1024 * 1024;
        private const double MAX_PACING_LAG_MS = 100;

        private CircBuf _fifo;
        private AutoResetEvent _newDataEvent;
        private UdpClient _udpClient;
        private Thread _sendThread;
        private volatile bool _stopSendThread;
        private volatile bool _isSending;
        private volatile IPEndPoint _destination;
        private volatile int _bitrate;

        public NicOutpHandler()
        {
            _fifo = new CircBuf(FIFO_SIZE);
            _newDataEvent = new AutoResetEvent(false);
        }

        public void Attach()
        {
            if (_sendThread != null)
            {
                return;
            }
            _udpClient = new UdpClient();
            _stopSendThread = false;
            _sendThread = new Thread(SendThread);
            _sendThread.IsBackground = true;
            _sendThread.Start();
        }

        public void Detach()
        {
            if (_sendThread == null)
            {
                return;
            }
            _stopSendThread = true;
            _newDataEvent.Set();
            _sendThread.Join();
            _sendThread = null;
            _udpClient.Close();
            _udpClient = null;
        }

        public void StartUdpLocalNic(string ipAddress, int port)
        {
            IPAddress address;
            if (!IPAddress.TryParse(ipAddress, out address))
            {
                Console.WriteLine("Invalid IP address {0}", ipAddress);
                return;
            }
            _destination = new IPEndPoint(address, port);
            _isSending = true;
        }

        /// <summary>
        /// The sending thread drops what is queued while sending is stopped.
        /// </summary>
        public void StopUdpLocalNic()
        {
            _isSending = false;
            _newDataEvent.Set();
        }

        public void SetUdpLocalNicBitrate(int bitsPerSecond)
        {
            _bitrate = bitsPerSecond;
        }

        public void WriteUdpLocalNic(byte[] data, int length)
        {
            _fifo.Write(data, 0, length);
            _newDataEvent.Set();
        }

        public int GetFifoSize()
        {
            return FIFO_SIZE;
        }

        public int GetFifoLoad()
        {
            return FIFO_SIZE - _fifo.Free();
        }

        private void SendThread()
        {
            byte[] datagram = new byte[TS_PACKET_SIZE * PACKETS_PER_DATAGRAM];
            Stopwatch clock = Stopwatch.StartNew();
            double nextSendMs = 0;

            while (!_stopSendThread)
            {
                // The load is read before the sending state, so bytes written after a stop are
                // never sent.
                int load = GetFifoLoad();
                bool isSending = _isSending;
                int len = isSending ? Math.Min(load / TS_PACKET_SIZE, PACKETS_PER_DATAGRAM) * TS_PACKET_SIZE
                                    : Math.Min(load, datagram.Length);
                if (len == 0)
                {
                    _newDataEvent.WaitOne(10);
                    continue;
                }

                _fifo.Read(datagram, 0, len);
                if (!isSending)
                {
                    continue;
                }

                try
                {
                    _udpClient.Send(datagram, len, _destination);
                }
                catch (SocketException e)
                {
                    Console.WriteLine("UDP send failed: {0}", e.Message);
                }

                // Each datagram takes its share of time at the set bitrate. After an oversleep the
                // next datagrams go at once to catch up, unless the lag is larger than
                // MAX_PACING_LAG_MS.
                int bitrate = _bitrate;
                if (bitrate > 0)
                {
                    double nowMs = clock.Elapsed.TotalMilliseconds;
                    nextSendMs = Math.Max(nextSendMs, nowMs - MAX_PACING_LAG_MS) + (len * 8000.0 / bitrate);
                    int waitMs = (int)(nextSendMs - nowMs);
                    if (waitMs > 0)
                    {
                        Thread.Sleep(waitMs);
                    }
                }
            }
        }
    }
}
