/*
 * Listens on a UDP port for scales, keeping a registry of them and relaying their data. UDPLoop
 * classifies each datagram with UDPProcessData. A registration adds or replaces a ScaleList entry
 * by scale number. A data frame from a registered IP and port refreshes LastTime and raises
 * OnReceivedData, through which TCPThread instances forward replies to their clients. A second
 * thread runs ClearOldScales every 5 minutes to drop stale entries, _waitHandle keeps the two
 * threads from touching ScaleList at once, and SendData lets TCPThread send through the same bound
 * socket.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;
using System.Net;
using System.Net.Sockets;
using MT.Framework.LogManager;
using MTStdDataExchange.Entity;
using MTStdDataExchange.DataOutput;

namespace MimeMex.CommRelayTask
{
    internal class UDPThread
    {
        private Thread _udpThread;

        private Thread _clearThread;

        private IPEndPoint _udpPoint;

        /// <summary>
        /// Never bound here; its address and port are copied into each registration as ServerIP and
        /// ServerPort.
        /// </summary>
        private IPEndPoint _tcpPoint;

        private bool Running { get; set; }

        /// <summary>
        /// Created in UDPLoop, so a SendData call before then fails with a logged exception and
        /// returns 0.
        /// </summary>
        private Socket _socket;

        // AutoResetEvent: WaitOne takes the handle and resets it in one step.
        private AutoResetEvent _waitHandle;

        /// <summary>
        /// Maps scale number to registration and is read by TCPThread; ClearOldScales replaces the
        /// whole dictionary instead of editing it.
        /// </summary>
        public Dictionary<int, MT_CMD_A050> ScaleList { get; private set; }

        public event EventHandler.ErrorEvent OnError;

        public event EventHandler.ReceivedDataEvent OnReceivedData;

        public event EventHandler.InfoEvent OnInfo;

        /// <summary>
        /// Raised with each registration entry, and with null after every cleanup pass.
        /// </summary>
        public event EventHandler.RegisterScale OnRegisterScale;

        public UDPThread(IPEndPoint tcpPoint, IPEndPoint udpPoint)
        {
            this._udpPoint = udpPoint;
            this._tcpPoint = tcpPoint;
            this.Running = false;
            // Created signalled, so whichever thread waits first goes straight through.
            _waitHandle = new AutoResetEvent(true);
        }

        private void RaiseErrorEvent(Exception ex)
        {
            if (OnError == null)
            {
                return;
            }
            OnError(ex);
        }

        private void RaiseReceiveDataEvent(int scaleNo, byte[] recvData)
        {
            if (OnReceivedData == null)
            {
                return;
            }
            OnReceivedData(scaleNo, recvData);
        }

        private void RaiseInfoEvent(string msg)
        {
            if (OnInfo == null)
            {
                return;
            }
            OnInfo(msg);
        }

        private void RaiseRegisterScaleEvent(MT_CMD_A050 scaleinfo)
        {
            if (OnRegisterScale == null)
            {
                return;
            }
            OnRegisterScale(scaleinfo);
        }

        public void Start()
        {
            this.Running = true;

            ScaleList = new Dictionary<int, MT_CMD_A050>();
            this._udpThread = new Thread(new ParameterizedThreadStart(this.UDPLoop));
            this._udpThread.Start(_udpPoint);

            _clearThread = new Thread(new ThreadStart(this.ClearScaleList));
            _clearThread.Start();
        }

        /// <summary>
        /// Running is cleared first so the loops' catch blocks treat the aborts and the socket
        /// close as a stop and raise no OnError.
        /// </summary>
        public void Stop()
        {
            this.Running = false;

            ScaleList.Clear();
            if (_udpThread != null)
            {
                _udpThread.Abort();
            }
            if (_clearThread != null)
            {
                _clearThread.Abort();
            }
            if (_socket != null)
            {
                _socket.Close();
            }
        }

        /// <summary>
        /// A bind failure goes to OnError and no receiving starts; otherwise one datagram is
        /// handled per pass until Running clears or an error while running breaks out.
        /// </summary>
        private void UDPLoop(object obj)
        {
            IPEndPoint udpPoint = obj as IPEndPoint;
            if (udpPoint == null)
            {
                return;
            }

            this._socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
            // Both are 100 * 1024 * 1024 = 104,857,600 bytes.
            _socket.ReceiveBufferSize = 100 * 1024 * 1024;
            _socket.SendBufferSize = 100 * 1024 * 1024;

            try
            {
                _socket.Bind(udpPoint);
            }
            catch (Exception ex)
            {
                RaiseErrorEvent(ex);
                return;
            }

            byte[] recvBuff = new byte[2048];

            IPEndPoint remoteIP = new IPEndPoint(IPAddress.Any, 0);
            EndPoint conn = remoteIP;

            int recvLen = 0;

            try
            {
                while (Running)
                {
                    try
                    {
                        // conn receives the sender's endpoint, which is how data frames are tied
                        // to a scale.
                        recvLen = _socket.ReceiveFrom(recvBuff, ref conn);
                    }
                    catch (SocketException ex)
                    {
                        // A scale that went offline answers a relayed frame with a reset: keep receiving.
                        if (!Running || ex.SocketErrorCode != SocketError.ConnectionReset) throw;
                        MTLogger.WriteLog(ex.Message, ex);
                        continue;
                    }
                    if (recvLen > 0)
                    {
                        MTLogger.WriteLog("UDP Reveive Data From " + conn.ToString(), LogLevel.DEBUG);

                        string data = "";
                        for (int i = 0; i < recvLen; i++)
                        {
                            data += recvBuff[i].ToString("X2") + " ";
                        }
                        MTLogger.WriteLog("UDP Received Data = " + data, LogLevel.DEBUG);
                    }

                    object result = null;
                    try
                    {
                        // Held for the whole classification and dispatch, so ClearOldScales cannot
                        // swap ScaleList mid-datagram; finally releases it even after an
                        // exception.
                        this._waitHandle.WaitOne();
                        this._waitHandle.Reset();

                        switch (UDPProcessData(conn, recvBuff, recvLen, out result))
                        {
                            case 1:
                                {
                                    byte[] sendData = result as byte[];

                                    string scaleIP = ((IPEndPoint)conn).Address.ToString();
                                    int scalePort = ((IPEndPoint)conn).Port;

                                    // Data frames carry no scale number, so the sender is matched
                                    // by IP text and port. Frames from unregistered senders are
                                    // dropped, and if entries share an address the first one found
                                    // wins.
                                    var list = ScaleList.Values.Where(scaleinfo => scaleinfo.ScaleIP.ToString() == scaleIP && scaleinfo.ScalePort == scalePort);
                                    if (list.Count() > 0)
                                    {
                                        MT_CMD_A050 scaleinfo = list.FirstOrDefault();
                                        // This refresh is what keeps an actively sending scale
                                        // from being dropped by ClearOldScales.
                                        ScaleList[scaleinfo.ScaleNo].LastTime = DateTime.Now;
                                        RaiseReceiveDataEvent(scaleinfo.ScaleNo, sendData);
                                    }
                                }
                                break;
                            case 2:
                                {
                                    MT_CMD_A050 scaleinfo = result as MT_CMD_A050;
                                    if (scaleinfo != null)
                                    {
                                        // With the assignment below, the latest registration for a
                                        // number replaces the older one, including its IP and
                                        // port.
                                        if (!ScaleList.ContainsKey(scaleinfo.ScaleNo))
                                        {
                                            ScaleList.Add(scaleinfo.ScaleNo, scaleinfo);
                                        }

                                        ScaleList[scaleinfo.ScaleNo] = scaleinfo;
                                    }

                                    RaiseRegisterScaleEvent(scaleinfo);
                                }
                                break;
                            default:
                                MTLogger.WriteLog("UDP Reveive Data Process Error " + conn.ToString(), LogLevel.DEBUG);
                                break;
                        }
                    }
                    catch (Exception ex)
                    {
                        // While running, an error is reported through OnError and break ends the
                        // loop; after Stop it is swallowed and the while test ends it.
                        if (Running)
                        {
                            MTLogger.WriteLog(ex.Message, ex);
                            RaiseErrorEvent(ex);
                            break;
                        }
                    }
                    finally
                    {
                        this._waitHandle.Set();
                    }

                    recvLen = 0;
                }
            }
            catch (Exception ex)
            {
                if (Running)
                {
                    MTLogger.WriteLog(ex.Message, ex);
                    RaiseErrorEvent(ex);
                }
            }

            _socket.Close();
        }

        /// <summary>
        /// With 5 minutes between passes, a scale can stay listed nearly 10 minutes after its last
        /// frame; the second Running check skips a pass after Stop.
        /// </summary>
        private void ClearScaleList()
        {
            while (Running)
            {
                Thread.Sleep(5 * 60 * 1000);

                if (Running)
                {
                    ClearOldScales();
                }
            }
        }

        /// <summary>
        /// Drops the scales not heard from in the last 5 minutes.
        /// </summary>
        internal void ClearOldScales()
        {
            try
            {
                this._waitHandle.WaitOne();
                this._waitHandle.Reset();

                MTLogger.WriteLog("Comm Relay Task Clear Scale List", LogLevel.INFO);

                // Keeping entries in a new dictionary avoids removing from ScaleList while
                // enumerating its keys, which Dictionary does not allow.
                Dictionary<int, MT_CMD_A050> cacheScaleList = new Dictionary<int, MT_CMD_A050>();
                foreach (int scaleNo in ScaleList.Keys)
                {
                    // The comparison is strictly later: in a pass at time T, an entry last heard
                    // at T-4 minutes stays and one at T-6 minutes is dropped.
                    if (ScaleList[scaleNo].LastTime > DateTime.Now.AddMinutes(-5))
                    {
                        cacheScaleList.Add(scaleNo, ScaleList[scaleNo]);
                    }
                }

                ScaleList.Clear();

                ScaleList = cacheScaleList;

                // Raised with null once per pass, even when nothing was removed.
                RaiseRegisterScaleEvent(null);
            }
            catch (Exception ex)
            {
                // Errors end the pass after logging; finally still releases _waitHandle so UDPLoop
                // is not left blocked.
                MTLogger.WriteLog(ex.Message, ex, LogLevel.ERROR);
            }
            finally
            {
                this._waitHandle.Set();
            }
        }

        /// <summary>
        /// Sends through the bound receive socket, so the datagram's source is the port UDPLoop
        /// listens on. Returns the bytes sent, or 0 after a logged failure. TCPThread threads call
        /// it without taking _waitHandle.
        /// </summary>
        public int SendData(byte[] buff, int len, EndPoint remoteEP)
        {
            int sendLen = 0;
            try
            {
                MTLogger.WriteLog("UDP Send Data To " + ((IPEndPoint)remoteEP).Address.ToString(), LogLevel.DEBUG);

                string data = "";
                for (int i = 0; i < len; i++)
                {
                    data += buff[i].ToString("X2") + " ";
                }
                MTLogger.WriteLog("UDP Send Data " + data, LogLevel.DEBUG);

                sendLen = _socket.SendTo(buff, len, SocketFlags.None, remoteEP);
            }
            catch (Exception ex)
            {
                MTLogger.WriteLog(ex.Message, ex);
            }
            return sendLen;
        }

        /// <summary>
        /// Classifies by length: under 10 bytes is data, 10 to 14 a short registration, and 15 or
        /// more a full registration when bytes 8-9 read 888, data otherwise. Data results are
        /// copies trimmed to recvlength; any exception gives -1 and a null result.
        /// </summary>
        public int UDPProcessData(EndPoint ip, byte[] recvData, int recvlength, out object result)
        {
            try
            {
                if (recvlength < 15)
                {
                    if (recvlength >= 10)
                    {
                        MT_CMD_A050 scaleinfo = new MT_CMD_A050();

                        scaleinfo.LastTime = DateTime.Now;
                        scaleinfo.ScaleIP = ((IPEndPoint)ip).Address.ToString();
                        scaleinfo.ScalePort = ((IPEndPoint)ip).Port;
                        // In the short form, scale number, mapping port and system ID are signed
                        // 16-bit values at offsets 2, 4 and 6 in machine byte order. On a
                        // little-endian host, 07 00 at offset 2 gives scale 7.
                        scaleinfo.ScaleNo = BitConverter.ToInt16(recvData, 2);
                        scaleinfo.MappingPort = BitConverter.ToInt16(recvData, 4);
                        scaleinfo.SystemID = BitConverter.ToInt16(recvData, 6);
                        // The short form carries no network type, so these scales get 0, which
                        // makes TCPThread connect to them over TCP.
                        scaleinfo.NetworkType = 0;
                        scaleinfo.ServerIP = _tcpPoint.Address.ToString();
                        scaleinfo.ServerPort = _tcpPoint.Port;
                        scaleinfo.OtherInfo = "";

                        result = scaleinfo;
                        return 2;
                    }
                    else
                    {
                        byte[] sendData = new byte[recvlength];
                        Array.Copy(recvData, sendData, recvlength);

                        result = sendData;
                        return 1;
                    }
                }

                // Read as unsigned 16-bit; 888 selects the full registration layout below.
                int num = BitConverter.ToUInt16(recvData, 8);
                if (num == 888)
                {
                    MT_CMD_A050 scaleinfo = new MT_CMD_A050();

                    scaleinfo.LastTime = DateTime.Now;
                    scaleinfo.ScaleIP = ((IPEndPoint)ip).Address.ToString();
                    scaleinfo.ScalePort = ((IPEndPoint)ip).Port;
                    scaleinfo.ScaleNo = BitConverter.ToUInt16(recvData, 15);

                    int sbType = BitConverter.ToUInt16(recvData, 17);
                    ScaleTypeEnum sbTypeEnum;
                    if (Enum.TryParse<ScaleTypeEnum>(sbType.ToString(), out sbTypeEnum))
                    {
                        scaleinfo.ScaleType = sbTypeEnum;
                    }
                    else
                    {
                        scaleinfo.ScaleType = ScaleTypeEnum.OTHER;
                    }

                    scaleinfo.MappingPort = BitConverter.ToUInt16(recvData, 19);
                    // Bytes 21-26 become 12 hex digits without separators, so 00 1A 2B 3C 4D 5E
                    // gives 001A2B3C4D5E.
                    scaleinfo.MacAddress = recvData[21].ToString("X2") + recvData[22].ToString("X2") + recvData[23].ToString("X2") + recvData[24].ToString("X2") + recvData[25].ToString("X2") + recvData[26].ToString("X2");
                    // Here SystemID is 32-bit at offsets 27-30, unlike the 16-bit short form, and
                    // byte 31 is the network type TCPThread checks.
                    scaleinfo.SystemID = BitConverter.ToInt32(recvData, 27);
                    scaleinfo.NetworkType = recvData[31];
                    scaleinfo.ServerIP = _tcpPoint.Address.ToString();
                    scaleinfo.ServerPort = _tcpPoint.Port;
                    scaleinfo.OtherInfo = "";

                    // Anything past byte 31 is read as 13 bytes of text from offset 32 in the
                    // system default encoding, with NUL padding trimmed, and stored as JSON in
                    // OtherInfo.
                    if (recvlength > 32)
                    {
                        MT_CMD_A050_XinDaLu extInfo = new MT_CMD_A050_XinDaLu();
                        extInfo.SellerID = Encoding.Default.GetString(recvData, 32, 13).Trim('\0');

                        string json = "";
                        MTStdDataOutputJson.DataOutputTo(extInfo, ref json);
                        scaleinfo.OtherInfo = json;
                    }

                    result = scaleinfo;
                    return 2;
                }
                else
                {
                    // Frames of 15 bytes or more without 888 at bytes 8-9 are relayed as data.
                    byte[] sendData = new byte[recvlength];
                    Array.Copy(recvData, sendData, recvlength);

                    result = sendData;
                    return 1;
                }
            }
            catch (Exception)
            {
                result = null;
                return -1;
            }
        }
    }
}
