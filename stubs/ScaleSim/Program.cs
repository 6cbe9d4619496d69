// Stand-in for the agent's peers: scales (devices) and a back-office program that reaches them through the relay.
using System;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace ScaleSim
{
    internal static class Program
    {
        private const string Usage = @"ScaleSim trade <host> <port> <scaleNo> <kind> [flowNo] [badcrc]
    send one trade frame to the Receive Trade Task and print the acknowledgement; kinds: " + "{0}" + @"
ScaleSim register-udp <host> <relayUdpPort> <scaleNo> [scaleType]
    register a UDP scale on the relay (long form) and answer each frame the relay forwards
ScaleSim register-tcp <host> <relayUdpPort> <scaleNo> <tcpPort>
    register a TCP scale (short form, sent from UDP port tcpPort) and answer each frame on TCP port tcpPort
ScaleSim client <host> <relayTcpPort> <scaleNo> [text]
    select a scale on the relay's TCP port, send one frame and print what comes back";

        private static int Main(string[] args)
        {
            try
            {
                switch (args.Length > 3 ? args[0] : "")
                {
                    case "trade": return Trade(args[1], int.Parse(args[2]), int.Parse(args[3]), args[4],
                        args.Length > 5 ? uint.Parse(args[5]) : 1, args.Contains("badcrc"));
                    case "register-udp": return RegisterUdp(args[1], int.Parse(args[2]), int.Parse(args[3]), args.Length > 4 ? int.Parse(args[4]) : 600);
                    case "register-tcp": return RegisterTcp(args[1], int.Parse(args[2]), int.Parse(args[3]), int.Parse(args[4]));
                    case "client": return Client(args[1], int.Parse(args[2]), int.Parse(args[3]), args.Length > 4 ? args[4] : "HELLO SCALE");
                }
                Console.WriteLine(Usage, string.Join(", ", TradeFrame.Kinds));
                return 2;
            }
            catch (Exception ex)
            {
                Console.WriteLine("error: " + ex.Message);
                return 1;
            }
        }

        private static int Trade(string host, int port, int scaleNo, string kind, uint flowNo, bool badCrc)
        {
            var frame = TradeFrame.Build(kind, scaleNo, flowNo);
            if (badCrc) frame[frame.Length - 1] ^= 0xFF;
            using (var udp = new UdpClient(host, port))
            {
                udp.Client.ReceiveTimeout = 3000;
                udp.Send(frame, frame.Length);
                Console.WriteLine("sent {0} frame, scale {1}, flow {2}: {3} bytes", kind, scaleNo, flowNo, frame.Length);
                try
                {
                    var remote = new IPEndPoint(IPAddress.Any, 0);
                    var ack = udp.Receive(ref remote);
                    Console.WriteLine("acknowledgement: " + Hex(ack, ack.Length));
                    return 0;
                }
                catch (SocketException)
                {
                    Console.WriteLine("no acknowledgement");
                    return 1;
                }
            }
        }

        private static int RegisterUdp(string host, int relayPort, int scaleNo, int scaleType)
        {
            using (var udp = new UdpClient(host, relayPort))
            {
                var register = Registration.Long(scaleNo, scaleType, ((IPEndPoint)udp.Client.LocalEndPoint).Port);
                udp.Send(register, register.Length);
                Console.WriteLine("UDP scale {0} registered from {1}; answering frames", scaleNo, udp.Client.LocalEndPoint);
                while (true)
                {
                    var remote = new IPEndPoint(IPAddress.Any, 0);
                    var frame = udp.Receive(ref remote);
                    var answer = Answer(scaleNo, frame, frame.Length);
                    udp.Send(answer, answer.Length);
                }
            }
        }

        private static int RegisterTcp(string host, int relayPort, int scaleNo, int tcpPort)
        {
            var listener = new TcpListener(IPAddress.Any, tcpPort);
            listener.Start();
            using (var udp = new UdpClient(new IPEndPoint(IPAddress.Any, tcpPort)))
            {
                var register = Registration.Short(scaleNo, tcpPort);
                udp.Send(register, register.Length, host, relayPort);
            }
            Console.WriteLine("TCP scale {0} registered; answering frames on TCP port {1}", scaleNo, tcpPort);
            while (true)
            {
                using (var client = listener.AcceptSocket())
                {
                    var buffer = new byte[2048];
                    int length;
                    while ((length = client.Receive(buffer)) > 0)
                    {
                        var answer = Answer(scaleNo, buffer, length);
                        client.Send(answer);
                    }
                }
            }
        }

        /// <summary>
        /// The scale's answer: "ACK scale n:" and the frame's bytes after its first.
        /// </summary>
        private static byte[] Answer(int scaleNo, byte[] frame, int length)
        {
            Console.WriteLine("frame: " + Hex(frame, length));
            return Encoding.ASCII.GetBytes("ACK scale " + scaleNo + ":").Concat(frame.Skip(1).Take(length - 1)).ToArray();
        }

        private static int Client(string host, int relayPort, int scaleNo, string text)
        {
            using (var client = new TcpClient(host, relayPort))
            {
                var socket = client.Client;
                socket.ReceiveTimeout = 5000;
                var buffer = new byte[2048];
                socket.Send(Registration.Select(scaleNo));
                var length = socket.Receive(buffer);
                if (length != 1 || buffer[0] != 6)
                {
                    Console.WriteLine(length == 0 ? "connection closed by the relay" : "selection answer: " + Hex(buffer, length));
                    return 1;
                }
                Console.WriteLine("scale {0} selected", scaleNo);
                var frame = new byte[] { 2 }.Concat(Encoding.ASCII.GetBytes(text)).ToArray();
                socket.Send(frame);
                length = socket.Receive(buffer);
                Console.WriteLine(length == 0 ? "connection closed by the relay" : "answer: " + Encoding.ASCII.GetString(buffer, 0, length));
                return length == 0 ? 1 : 0;
            }
        }

        private static string Hex(byte[] data, int length)
        {
            return BitConverter.ToString(data, 0, length).Replace("-", " ");
        }
    }

    /// <summary>
    /// What scales and back-office programs send to the relay.
    /// </summary>
    public static class Registration
    {
        /// <summary>Long form: 888 at 8, scale number, type, mapping port, MAC (ends in the scale number), system ID, UDP, seller ID.</summary>
        public static byte[] Long(int scaleNo, int scaleType, int mappingPort)
        {
            var register = new byte[45];
            BitConverter.GetBytes((ushort)888).CopyTo(register, 8);
            BitConverter.GetBytes((ushort)scaleNo).CopyTo(register, 15);
            BitConverter.GetBytes((ushort)scaleType).CopyTo(register, 17);
            BitConverter.GetBytes((ushort)mappingPort).CopyTo(register, 19);
            new byte[] { 0x00, 0x11, 0x22, 0x33, 0x44, (byte)scaleNo }.CopyTo(register, 21);
            BitConverter.GetBytes(1).CopyTo(register, 27);
            register[31] = 1;
            Encoding.ASCII.GetBytes("SELLER" + scaleNo).CopyTo(register, 32);
            return register;
        }

        /// <summary>Short form (10 bytes): a TCP scale, listening on the port it sends from.</summary>
        public static byte[] Short(int scaleNo, int mappingPort)
        {
            var register = new byte[10];
            BitConverter.GetBytes((short)scaleNo).CopyTo(register, 2);
            BitConverter.GetBytes((short)mappingPort).CopyTo(register, 4);
            BitConverter.GetBytes((short)1).CopyTo(register, 6);
            return register;
        }

        /// <summary>A back-office program's selection of a scale (first byte not 2).</summary>
        public static byte[] Select(int scaleNo)
        {
            return new byte[] { 1, (byte)scaleNo, (byte)(scaleNo >> 8), 0, 0 };
        }
    }
}
