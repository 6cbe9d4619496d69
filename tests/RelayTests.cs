/*
 * Exercises the Comm Relay Task over loopback. Scales register with UDP datagrams from their own
 * sockets, and back-office clients select a scale over TCP and get the single byte 6 back. Frames
 * then pass both ways between the TCP client and the scale, by UDP or over a TCP connection the
 * relay opens to the scale's listener. One relay instance is shared by the whole class through the
 * fixture, so each test uses its own scale numbers. The last test builds a UDPThread directly on
 * ports 3821 and 3822 to drive ClearOldScales without the fixture.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using MimeMex.CommRelayTask;
using MT.Common.AgentParams;
using MTStdDataExchange.Entity;
using ScaleSim;
using Xunit;

namespace CommonAgent.Tests
{
    /// <summary>The Comm Relay Task as the host starts it, on loopback.</summary>
    public sealed class RelayFixture : IDisposable
    {
        public readonly CommRelayTask Relay = new CommRelayTask();
        public readonly BlockingCollection<CommonAgentRunParams> Infos = new BlockingCollection<CommonAgentRunParams>();

        public RelayFixture()
        {
            this.Relay.OnInfo += (s, e) => this.Infos.Add(e);
            // The settings put UDP on 3810 and TCP on 3811, and both are waited for below.
            this.Relay.Init(Path.Combine(TestAgent.WriteSettings(), "CommRelayTask.xml"));
            this.Relay.Start();
            TestAgent.WaitUntilBound(TestAgent.RelayUdpPort, TestAgent.RelayTcpPort);
        }

        /// <summary>Sends the registration from the scale's socket; returns the info it raised.</summary>
        public CommonAgentRunParams Register(UdpClient scale, byte[] packet)
        {
            // The relay sees this socket's address and port as the scale's, which the expected
            // info text and the later forwarding rely on.
            scale.Send(packet, packet.Length, new IPEndPoint(IPAddress.Loopback, TestAgent.RelayUdpPort));
            CommonAgentRunParams info;
            // Each registration is expected to raise one info, taken here within 10 s.
            Assert.True(this.Infos.TryTake(out info, 10000), "no registration info");
            return info;
        }

        /// <summary>A back-office connection that has selected the scale: null when the relay closed it.</summary>
        public Socket Select(int scaleNo)
        {
            var client = new TcpClient();
            client.Connect(IPAddress.Loopback, TestAgent.RelayTcpPort);
            client.Client.ReceiveTimeout = 5000;
            // After connecting, the client sends one selection packet and reads up to 16 bytes in
            // a single Receive.
            client.Client.Send(Registration.Select(scaleNo));
            var answer = new byte[16];
            var length = client.Client.Receive(answer);
            // Zero bytes means the relay closed the connection, as it does for an unknown scale
            // number.
            if (length == 0) return null;
            // Anything but exactly the single byte 6 fails the test.
            Assert.Equal(new byte[] { 6 }, answer.Take(length));
            return client.Client;
        }

        public void Dispose()
        {
            this.Relay.Stop();
        }
    }

    public class RelayTests : IClassFixture<RelayFixture>
    {
        private static readonly byte[] Frame = Encoding.ASCII.GetBytes("\u0002READ PLU 1234");
        private static readonly byte[] Answer = Encoding.ASCII.GetBytes("\u0006PLU 1234 APPLES 10.00");
        private readonly RelayFixture _relay;

        public RelayTests(RelayFixture relay)
        {
            this._relay = relay;
        }

        private static byte[] Receive(Socket socket)
        {
            var buffer = new byte[2048];
            // One Receive call only: each message is expected to arrive whole in a single read of
            // at most 2048 bytes.
            return buffer.Take(socket.Receive(buffer)).ToArray();
        }

        [Fact]
        public void ScalesRegisterInLongAndShortFormAndAreReported()
        {
            // tcpScale is a UdpClient too; it registers in the short form, which the relay reports
            // with network type 0.
            using (var udpScale = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0)))
            using (var tcpScale = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0)))
            {
                var udpPort = ((IPEndPoint)udpScale.Client.LocalEndPoint).Port;
                var tcpPort = ((IPEndPoint)tcpScale.Client.LocalEndPoint).Port;

                var info = this._relay.Register(udpScale, Registration.Long(21, 600, 4321));
                // The last field is 1 for this long-form registration and 0 for the short one
                // below.
                Assert.Equal("Scale No = 21, IP = 127.0.0.1:" + udpPort + ",1", info.EventInfo.Single());
                info = this._relay.Register(tcpScale, Registration.Short(22, tcpPort));
                Assert.Equal("Scale No = 22, IP = 127.0.0.1:" + tcpPort + ",0", info.EventInfo.Single());

                // OtherInfo of the second registration carries the whole scale list keyed by scale
                // number, so both 21 and 22 are in it.
                var list = (Dictionary<int, MT_CMD_A050>)info.OtherInfo;
                // Long(21, 600, 4321) is expected to yield ScaleType RL00_X600 and MappingPort
                // 4321.
                Assert.Equal(ScaleTypeEnum.RL00_X600, list[21].ScaleType);
                Assert.Equal(4321, list[21].MappingPort);
                Assert.Equal("001122334415", list[21].MacAddress);
                Assert.Contains("SELLER21", list[21].OtherInfo);
                Assert.Equal(0, list[22].NetworkType);
                // A short-form scale is recorded with the relay's own TCP port as its server port.
                Assert.Equal(TestAgent.RelayTcpPort, list[22].ServerPort);
            }
        }

        [Fact]
        public void BackOfficeFrameReachesAUdpScaleAndItsAnswerComesBack()
        {
            using (var scale = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0)))
            {
                this._relay.Register(scale, Registration.Long(23, 600, 0));
                using (var client = this._relay.Select(23))
                {
                    client.Send(Frame);
                    var relay = new IPEndPoint(IPAddress.Any, 0);
                    scale.Client.ReceiveTimeout = 5000;
                    // The scale reads the relayed frame and learns in relay the endpoint it came
                    // from; answering there must bring the answer back to the TCP client.
                    Assert.Equal(Frame, scale.Receive(ref relay));
                    scale.Send(Answer, Answer.Length, relay);
                    Assert.Equal(Answer, Receive(client));
                }
            }
        }

        [Fact]
        public void BackOfficeFrameReachesATcpScaleAndItsAnswerComesBack()
        {
            var listener = new TcpListener(IPAddress.Loopback, 3820);
            listener.Start();
            try
            {
                // The registration socket uses port 3820 as well, so the short form announces the
                // port of the TCP listener; it is closed before selection.
                using (var register = new UdpClient(new IPEndPoint(IPAddress.Loopback, 3820)))
                {
                    this._relay.Register(register, Registration.Short(24, 3820));
                }
                // The scale socket is accepted only after Select returns: the relay connects to
                // the listener at or after selection, and the frames then travel on that
                // connection.
                using (var client = this._relay.Select(24))
                using (var scale = listener.AcceptSocket())
                {
                    client.Send(Frame);
                    scale.ReceiveTimeout = 5000;
                    Assert.Equal(Frame, Receive(scale));
                    scale.Send(Answer);
                    Assert.Equal(Answer, Receive(client));
                }
            }
            finally
            {
                listener.Stop();
            }
        }

        [Fact]
        public void SelectionOfAnUnknownScaleIsClosed()
        {
            // No scale 99 registers in this class, so the relay closes the connection and Select
            // returns null.
            Assert.Null(this._relay.Select(99));
        }

        [Fact]
        public void ClearDropsScalesNotHeardFromForFiveMinutes()
        {
            // Ports 3821 and 3822 differ from the fixture's 3810 and 3811, so this second listener
            // runs beside the shared relay; registrations go to 3822.
            var udpThread = new UDPThread(new IPEndPoint(IPAddress.Loopback, 3821), new IPEndPoint(IPAddress.Loopback, 3822));
            udpThread.Start();
            TestAgent.WaitUntilBound(3822);
            try
            {
                using (var scale = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0)))
                {
                    foreach (var scaleNo in new[] { 31, 32 })
                    {
                        var packet = Registration.Long(scaleNo, 600, 0);
                        scale.Send(packet, packet.Length, new IPEndPoint(IPAddress.Loopback, 3822));
                    }
                    // Registrations are handled on the thread's own loop, so this polls for up to
                    // 10 s until both scales appear.
                    var until = DateTime.Now.AddSeconds(10);
                    while (udpThread.ScaleList.Count < 2 && DateTime.Now < until) System.Threading.Thread.Sleep(20);
                }
                // Backdating scale 31 by six minutes makes it the only stale entry; scale 32 keeps
                // its fresh time and must survive.
                udpThread.ScaleList[31].LastTime = DateTime.Now.AddMinutes(-6);
                udpThread.ClearOldScales();
                Assert.Equal(new[] { 32 }, udpThread.ScaleList.Keys);
            }
            finally
            {
                udpThread.Stop();
            }
        }
    }
}
