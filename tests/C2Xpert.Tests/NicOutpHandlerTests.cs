/*
 * Checks that NicOutpHandler sends a transport stream over UDP to a loopback receiver as datagrams
 * of whole 188-byte packets and nothing else. The stream is fed in two writes that split a packet.
 * The test then checks that stopping ends the output and leaves the FIFO empty, and it detaches in
 * all cases.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using C2Xpert;
using Xunit;

namespace C2Xpert.Tests
{
    public class NicOutpHandlerTests
    {
        private const int TS_PACKET_SIZE = 188;

        [Fact]
        public void SendsWholePacketsUntilStopped()
        {
            // Port 0 lets the system choose a free port, which is then read back for the handler.
            using (UdpClient receiver = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0)))
            {
                // With this timeout, a datagram that never arrives makes Receive throw, so the
                // test fails instead of hanging.
                receiver.Client.ReceiveTimeout = 5000;
                int port = ((IPEndPoint)receiver.Client.LocalEndPoint).Port;
                byte[] ts = new byte[10 * TS_PACKET_SIZE];
                // The fixed seed makes the payload the same on every run.
                new Random(1).NextBytes(ts);

                NicOutpHandler handler = new NicOutpHandler();
                // Started before Attach, as the UDP check box may do before reception starts.
                handler.StartUdpLocalNic("127.0.0.1", port);
                handler.Attach();
                handler.StartUdpLocalNic("127.0.0.1", port);
                try
                {
                    // The first write ends inside a packet; its rest comes with the second.
                    handler.WriteUdpLocalNic(ts, 1000);
                    handler.WriteUdpLocalNic(ts[1000..], ts.Length - 1000);

                    List<byte> received = new List<byte>();
                    IPEndPoint remote = null;
                    while (received.Count < ts.Length)
                    {
                        byte[] datagram = receiver.Receive(ref remote);
                        Assert.Equal(0, datagram.Length % TS_PACKET_SIZE);
                        // Each datagram holds 1 to 7 packets, so at most 1316 bytes.
                        Assert.InRange(datagram.Length, TS_PACKET_SIZE, 7 * TS_PACKET_SIZE);
                        received.AddRange(datagram);
                    }
                    Assert.Equal(ts, received.ToArray());

                    handler.StopUdpLocalNic();
                    handler.WriteUdpLocalNic(ts, TS_PACKET_SIZE);
                    receiver.Client.ReceiveTimeout = 500;
                    // After the stop, a written packet must produce no datagram within 500 ms, so
                    // Receive times out and throws.
                    Assert.Throws<SocketException>(() => receiver.Receive(ref remote));
                    Assert.Equal(0, handler.GetFifoLoad());
                }
                finally
                {
                    handler.Detach();
                }
            }
        }
    }
}
