/*
 * Relays one client connection to a scale that UDPThread has registered. TCPLoop reads frames from
 * the client. A frame whose first byte is not 2 registers a scale number, which must be in
 * UDPThread.ScaleList; it sets _scale and the client is answered with the single byte 6. Frames
 * starting with 2 are forwarded to that scale: over a private TCP connection that waits for one
 * reply when NetworkType is 0, and otherwise through UDPThread's socket, with replies returning
 * through the OnReceivedData handler subscribed in the constructor. An unknown scale, failed
 * connect, unparsable frame or closed connection ends the session.
 */
using System;
using System.Linq;
using System.Threading;
using System.Net;
using System.Net.Sockets;
using MT.Framework.LogManager;
using MTStdDataExchange.Entity;

namespace MimeMex.CommRelayTask
{
    internal class TCPThread
    {
        /// <summary>
        /// Milliseconds for send and receive on the scale connection, so a silent NetworkType 0
        /// scale fails a forward after 3 seconds.
        /// </summary>
        private const int Timeout = 3000;

        private UDPThread _udpThread;

        /// <summary>
        /// Client connection; every failure path in TCPLoop closes it and clears Running.
        /// </summary>
        private Socket _socket;

        private Thread _workThread;

        /// <summary>
        /// Set by a registration frame; until then, data frames and UDP replies are dropped.
        /// </summary>
        private MT_CMD_A050 _scale;

        /// <summary>
        /// Connection to a NetworkType 0 scale, replaced on each registration and closed when
        /// TCPLoop exits.
        /// </summary>
        private Socket _scaleSocket;

        public bool Running { get; set; }

        public event EventHandler.ReceivedDataEvent OnReceivedData;

        /// <summary>
        /// The UDP subscription lasts from here until TCPLoop removes it on exit.
        /// </summary>
        public TCPThread(UDPThread udpThread, Socket socket)
        {
            this._socket = socket;
            this._udpThread = udpThread;
            this._udpThread.OnReceivedData += new EventHandler.ReceivedDataEvent(this._udpThread_OnReceivedData);
        }

        private void RaiseReceiveDataEvent(int scaleNo, byte[] recvData)
        {
            if (OnReceivedData == null)
            {
                return;
            }
            OnReceivedData(scaleNo, recvData);
        }

        /// <summary>
        /// Called on UDPThread's receive thread for frames from any registered scale while that
        /// thread holds _waitHandle, so a slow Send here delays UDP handling; only this
        /// connection's scale is forwarded.
        /// </summary>
        private void _udpThread_OnReceivedData(int scaleNo, byte[] recvData)
        {
            if (_scale == null)
            {
                return;
            }

            if (_scale.ScaleNo != scaleNo)
            {
                return;
            }

            // Errors are swallowed here because, if they escaped into UDPThread's loop, its catch
            // would end UDP reception.
            try
            {
                _socket.Send(recvData, recvData.Length, SocketFlags.None);

                MTLogger.WriteLog("TCP Thread UDP Scale Send Data", LogLevel.DEBUG);
            }
            catch(Exception ex)
            {
                MTLogger.WriteLog("TCPThread UDP Scale SendData Error", ex, LogLevel.ERROR);
            }
        }

        /// <summary>
        /// Runs on Start's worker thread until Running clears or the client disconnects, then
        /// releases the scale connection and the UDP subscription.
        /// </summary>
        private void TCPLoop()
        {
            byte[] recvBuff = new byte[2048];

            IPEndPoint remoteIP = new IPEndPoint(IPAddress.Any, 0);
            EndPoint conn = remoteIP;

            int recvLen = 0;

            while (Running && this._socket.Connected)
            {
                try
                {
                    recvLen = this._socket.ReceiveFrom(recvBuff, ref conn);
                    if (recvLen > 0)
                    {
                        MTLogger.WriteLog("TCP Reveive Data From " + ((IPEndPoint)(_socket.RemoteEndPoint)).Address.ToString(), LogLevel.DEBUG);

                        object result = null;
                        // 1 means a data frame with a byte copy as result, 2 a registration with
                        // an MT_CMD_A050, and -1 a parse failure.
                        switch (TCPProcessData(conn, recvBuff, recvLen, out result))
                        {
                            case 1:
                                {
                                    byte[] buff = result as byte[];
                                    // Data sent before a successful registration is logged and
                                    // dropped, and the session continues.
                                    if (_scale == null)
                                    {
                                        MTLogger.WriteLog("TCP Thread Scale Info Error", LogLevel.INFO);
                                        break;
                                    }

                                    // A NetworkType 0 scale was connected during registration and
                                    // is written to directly; other values send a datagram to the
                                    // registered IP and port, and any reply comes back through
                                    // _udpThread_OnReceivedData.
                                    if (_scale.NetworkType == 0)
                                    {
                                        //TCP
                                        SendDataToScale(buff);
                                    }
                                    else
                                    {
                                        //UDP
                                        IPAddress ip = null;
                                        IPAddress.TryParse(_scale.ScaleIP, out ip);

                                        EndPoint remoteEP = new IPEndPoint(ip, _scale.ScalePort);
                                        _udpThread.SendData(buff, buff.Length, remoteEP);
                                    }
                                    break;
                                }
                            case 2:
                                {
                                    // Only ScaleNo is used from the frame; address, port and
                                    // network type come from UDPThread's entry, so a scale must
                                    // register over UDP first.
                                    MT_CMD_A050 scaleinfo = result as MT_CMD_A050;

                                    MT_CMD_A050 scale;
                                    if (!_udpThread.ScaleList.TryGetValue(scaleinfo.ScaleNo, out scale))
                                    {
                                        _socket.Close();

                                        MTLogger.WriteLog("TCP Thread Scale No Error = " + scaleinfo.ScaleNo, LogLevel.INFO);

                                        Running = false;
                                        // Back at the while test, which now fails since Running is
                                        // false.
                                        continue;
                                    }
                                    _scale = scale;

                                    MTLogger.WriteLog("TCP Thread Scale Info = " + _scale.ScaleNo + " " + _scale.ScaleIP.ToString() + ":" + _scale.ScalePort, LogLevel.INFO);

                                    if (_scale.NetworkType == 0)
                                    {
                                        //连接称重点
                                        try
                                        {
                                            // A repeated registration closes the earlier scale
                                            // connection before opening a new one.
                                            if (this._scaleSocket != null) this._scaleSocket.Close();
                                            this._scaleSocket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
                                            _scaleSocket.ReceiveTimeout = Timeout;
                                            _scaleSocket.SendTimeout = Timeout;

                                            IPAddress ip = null;
                                            IPAddress.TryParse(_scale.ScaleIP, out ip);

                                            IPEndPoint TcpConn = new IPEndPoint(ip, _scale.ScalePort);
                                            _scaleSocket.Connect(TcpConn);

                                            // Sent only once the scale connection is up; if this
                                            // Send or the connect throws, the catch refuses the
                                            // client.
                                            _socket.Send(new byte[] { 6 }, 1, SocketFlags.None);
                                        }
                                        catch (Exception)
                                        {
                                            _socket.Close();

                                            MTLogger.WriteLog("TCP Thread Scale Connect Error", LogLevel.INFO);

                                            Running = false;
                                            continue;
                                        }
                                    }
                                    else
                                    {
                                        _socket.Send(new byte[] { 6 }, 1, SocketFlags.None);
                                    }
                                }
                                break;
                            // Reached on -1: a frame that could not be parsed ends the session.
                            default:
                                MTLogger.WriteLog("TCP Reveive Data Process Error " + conn.ToString(), LogLevel.DEBUG);

                                _socket.Close();

                                Running = false;
                                break;
                        }
                    }
                    else
                    {
                        //连接关闭
                        MTLogger.WriteLog("TCP Thread Connection Closed", LogLevel.DEBUG);

                        _socket.Close();

                        Running = false;
                    }

                    recvLen = 0;
                }
                catch (Exception ex)
                {
                    // While running, the error closes the client, which ends the loop through
                    // Connected; after Stop it is ignored and Running ends the loop.
                    if (Running)
                    {
                        MTLogger.WriteLog(ex.Message, ex);
                        _socket.Close();
                    }
                }
            }

            // Needed because the loop can also end on a disconnect while Running is still true.
            Running = false;

            if (_scaleSocket != null)
            {
                _scaleSocket.Close();
            }

            // A new delegate for the same instance and method equals the one added in the
            // constructor, so this unsubscribes it.
            this._udpThread.OnReceivedData -= new EventHandler.ReceivedDataEvent(this._udpThread_OnReceivedData);

            MTLogger.WriteLog("TCP Thread Exited", LogLevel.DEBUG);
        }

        /// <summary>
        /// Non-2 frames are registrations, with an unsigned 16-bit scale number at bytes 1-2 and
        /// the type at bytes 3-4, in machine byte order. On a little-endian host, 01 05 00 03 00
        /// gives scale 5 and type value 3. An unparsable type becomes OTHER, and any exception
        /// gives -1 with a null result.
        /// </summary>
        public int TCPProcessData(EndPoint ip, byte[] recvData, int recvlength, out object result)
        {
            try
            {
                if (recvData[0] == 2)
                {
                    byte[] buff = new byte[recvlength];
                    Array.Copy(recvData, buff, recvlength);

                    result = buff;
                    return 1;
                }
                else
                {
                    MT_CMD_A050 scaleinfo = new MT_CMD_A050();

                    scaleinfo.ScaleIP = ((IPEndPoint)ip).Address.ToString();
                    scaleinfo.ScalePort = ((IPEndPoint)ip).Port;
                    scaleinfo.ScaleNo = BitConverter.ToUInt16(recvData, 1);

                    int sbType = BitConverter.ToUInt16(recvData, 3);
                    ScaleTypeEnum sbTypeEnum;
                    if (Enum.TryParse<ScaleTypeEnum>(sbType.ToString(), out sbTypeEnum))
                    {
                        scaleinfo.ScaleType = sbTypeEnum;
                    }
                    else
                    {
                        scaleinfo.ScaleType = ScaleTypeEnum.OTHER;
                    }

                    result = scaleinfo;
                    return 2;
                }
            }
            catch (Exception)
            {
                result = null;
                return -1;
            }
        }

        /// <summary>
        /// Blocks for one reply of up to 2048 bytes and passes it unchanged to the client; a
        /// timeout or other error is only logged and nothing is sent back. Does nothing without an
        /// open scale connection.
        /// </summary>
        private void SendDataToScale(byte[] sendData)
        {
            if (_scaleSocket == null || !_scaleSocket.Connected)
            {
                return;
            }

            try
            {
                int sendLen = _scaleSocket.Send(sendData, sendData.Length, SocketFlags.None);
                string data = "";
                for (int i = 0; i < sendLen; i++)
                {
                    data += sendData[i].ToString("X2") + " ";
                }
                MTLogger.WriteLog("TCP Thread Send Scale Data = " + data, LogLevel.DEBUG);

                byte[] recvBuff = new byte[2048];
                int recvLen = _scaleSocket.Receive(recvBuff);
                string data2 = "";
                for (int i = 0; i < recvLen; i++)
                {
                    data2 += recvBuff[i].ToString("X2") + " ";
                }
                MTLogger.WriteLog("TCP Thread Receive Scale Data = " + data2, LogLevel.DEBUG);

                _socket.Send(recvBuff, recvLen, SocketFlags.None);

                MTLogger.WriteLog("TCP Thread TCP Scale Send Data", LogLevel.DEBUG);
            }
            catch (Exception ex)
            {
                MTLogger.WriteLog(ex.Message, ex, LogLevel.INFO);
            }
        }

        /// <summary>
        /// Joins the worker, so Start returns only after the client session has ended.
        /// </summary>
        public void Start()
        {
            this.Running = true;

            this._workThread = new Thread(new ThreadStart(this.TCPLoop));
            this._workThread.Start();
            this._workThread.Join();
        }

        /// <summary>
        /// Clears Running and aborts the worker; since Start blocks its caller, Stop must come from
        /// another thread.
        /// </summary>
        public void Stop()
        {
            this.Running = false;
            if (this._workThread != null)
            {
                this._workThread.Abort();
            }
        }
    }
}
