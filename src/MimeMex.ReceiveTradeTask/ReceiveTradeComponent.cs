/*
 * Receives trade packets from scales over UDP, decodes them, stores them and sends each scale a
 * reply; it also lets callers read back and delete stored trades. Start calls Init, which loads
 * plug-in modules through MEF, reads the scale list and builds the local endpoint. Start then runs
 * MainLoop on one thread and LoadLoop on another. Each valid datagram goes through
 * ProcessesReceivedPackage: CRC check, scale-number lookup in _scaleList, decoding by a scale
 * module, a duplicate check against _savedDataList, a file backup, a save through the first
 * database module and a reply. Stop clears Running and closes the socket, which ends both loops.
 */
using MT.Common.AgentParams;
using MT.Framework.Configuration;
using MT.Framework.LogManager;
using MimeMex.ReceiveTradeTask.Interface;
using MimeMex.ReceiveTradeTask.Interface.DBComponent;
using MimeMex.ReceiveTradeTask.Interface.ScaleComponent;
using MimeMex.ReceiveTradeTask.Settings;
using MTStdDataExchange.DataInput;
using MTStdDataExchange.DataOutput;
using MTStdDataExchange.Entity;
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.ComponentModel.Composition.Hosting;
using System.ComponentModel.Composition.Primitives;
using System.IO;

namespace MimeMex.ReceiveTradeTask
{
    /// <summary>
    /// Implements IPartImportsSatisfiedNotification so that MEF calls OnImportsSatisfied right
    /// after LoadComponents fills the two module arrays through SatisfyImportsOnce.
    /// </summary>
    internal class ReceiveTradeComponent : IPartImportsSatisfiedNotification
    {
        /// <summary>
        /// 任务异常事件
        /// </summary>
        public event ReceiveTradeEventHandler.TaskErrorEvent OnTaskError;

        /// <summary>
        ///  任务执行事件
        /// </summary>
        public event ReceiveTradeEventHandler.TaskExecutingEvent OnTaskExecuting;

        /// <summary>
        ///  数据处理完成事件
        /// </summary>
        public event ReceiveTradeEventHandler.DataCompleteEvent OnDataComplete;

        /// <summary>
        /// 数据处理异常事件
        /// </summary>
        public event ReceiveTradeEventHandler.DataErrorEvent OnDataError;

        /// <summary>
        /// 启动事件
        /// </summary>
        public event ReceiveTradeEventHandler.StartEvent OnStart;

        /// <summary>
        /// 停止事件
        /// </summary>
        public event ReceiveTradeEventHandler.StopEvent OnStop;

        /// <summary>
        /// 异常事件
        /// </summary>
        public event ReceiveTradeEventHandler.ErrorEvent OnError;

        /// <summary>
        ///  数据处理完成事件
        /// </summary>
        private void RaiseEventDataComplete(ReceiveTradeRunParams e)
        {
            MTLogger.WriteLog("Receive Trade Component Data Complete", LogLevel.Information);
            // The delegate is copied to a local first, so an unsubscribe on another thread between
            // the null check and the call cannot cause a null reference. The other Raise methods
            // follow the same pattern.
            var handler = this.OnDataComplete;

            if (handler == null)
            {
                return;
            }

            handler(e);
        }

        /// <summary>
        /// 启动事件
        /// </summary>
        private void RaiseEventStart()
        {
            MTLogger.WriteLog("Receive Trade Component Start", LogLevel.Information);
            var handler = this.OnStart;

            if (handler == null)
            {
                return;
            }

            handler();
        }

        /// <summary>
        /// 异常事件
        /// </summary>
        private void RaiseEventError(ReceiveTradeRunParams e)
        {
            // Error-type events log the wrapped exception at error level before notifying
            // subscribers, so failures are recorded even when nobody listens.
            MTLogger.WriteLog("Receive Trade Component Error", e.ErrorException, LogLevel.Error);
            var handler = this.OnError;

            if (handler == null)
            {
                return;
            }

            handler(e);
        }

        /// <summary>
        /// 任务执行事件
        /// </summary>
        private void RaiseEventTaskExecuting(ReceiveTradeRunParams e)
        {
            MTLogger.WriteLog("Receive Trade Component Task Executing", LogLevel.Information);
            var handler = this.OnTaskExecuting;

            if (handler == null)
            {
                return;
            }

            handler(e);
        }

        /// <summary>
        /// 任务异常事件
        /// </summary>
        private void RaiseEventTaskError(ReceiveTradeRunParams e)
        {
            MTLogger.WriteLog("Receive Trade Component Task Error", e.ErrorException, LogLevel.Error);
            var handler = this.OnTaskError;

            if (handler == null)
            {
                return;
            }

            handler(e);
        }

        /// <summary>
        /// 停止事件
        /// </summary>
        private void RaiseEventStop()
        {
            MTLogger.WriteLog("Receive Trade Component Stop", LogLevel.Information);
            var handler = this.OnStop;

            if (handler == null)
            {
                return;
            }

            handler();
        }

        /// <summary>
        /// 数据处理异常事件
        /// </summary>
        private void RaiseEventDataError(ReceiveTradeRunParams e)
        {
            MTLogger.WriteLog("Receive Trade Component Data Error", e.ErrorException, LogLevel.Error);
            var handler = this.OnDataError;

            if (handler == null)
            {
                return;
            }

            handler(e);
        }

        /// <summary>
        /// 运行状态
        /// </summary>
        public bool Running { get; private set; }

        /// <summary>
        /// 配置文件
        /// </summary>
        public string ConfigFile { get; private set; }

        /// <summary>
        /// 数据库组件
        /// </summary> 
        [ImportMany(typeof(IDBComponent), AllowRecomposition = true)]
        private Lazy<IDBComponent, Dictionary<string, object>>[] _dbModules { get; set; }

        /// <summary>
        /// Scale decoding modules, filtered in OnImportsSatisfied and chosen per packet in
        /// ProcessesReceivedPackage by matching the scale's ScaleType.
        /// </summary>
        [ImportMany(typeof(IScaleComponent), AllowRecomposition = true)]
        private Lazy<IScaleComponent, Dictionary<string, object>>[] _scaleModules { get; set; }

        private Socket _socket;                     //程序UDP通信端口   
        private Thread _workThread;             //程序接收逻辑操作线程
        private Thread _scalethread;          //衡器信息加载线程 
        private IPEndPoint _localPoint;       //本地绑定Local IP:Port

        /// <summary>
        /// Scales keyed by ScaleID and filled from ScaleList.xml. LoadScaleList replaces the whole
        /// dictionary rather than editing it, so the receive thread never sees a half-built list.
        /// </summary>
        private Dictionary<int, ScaleInfo> _scaleList;
        /// <summary>
        /// Maps each ScaleID to the FlowNo of the last trade saved for it, so a packet the scale
        /// sends again is not saved twice. It is recreated empty on every Init, so this memory does
        /// not survive a restart.
        /// </summary>
        private Dictionary<int, string> _savedDataList;

        private string _logHead;


        /// <summary>
        /// The constructor only records the config path and creates empty collections. Modules, the
        /// scale list and the endpoint are loaded later by Init, which Start calls.
        /// </summary>
        public ReceiveTradeComponent(string file)
        {
            this._logHead = "Receive Trade Component ";
            this.ConfigFile = file;
            this._scaleList = new Dictionary<int, ScaleInfo>();
            //no Components folder: no modules, not null
            this._dbModules = new Lazy<IDBComponent, Dictionary<string, object>>[0];
            this._scaleModules = new Lazy<IScaleComponent, Dictionary<string, object>>[0];
        }

        /// <summary> 
        ///  初始化模块                                                  
        /// </summary>
        public void Init()
        {
            // Init leaves the component stopped. Start sets Running to true only after Init
            // returns, because both worker loops exit as soon as Running is false.
            this.Running = false;

            // 加载模块
            this.LoadComponents();
            // Modules and the scale list load before the settings are read. A failure in
            // LoadScaleList is only logged and does not stop Init.
            this.LoadScaleList();

            try
            {
                this._savedDataList = new Dictionary<int, string>();
                // If reading settings or building the endpoint throws, the error goes to OnError
                // and Init returns normally, so Start still goes on to launch its threads.
                var setting = ConfigManager.ReadConfig<GeneralSettings>(this.ConfigFile);

                var localIPList = Common.GetIPList();

                // The configured NIC value is matched against each local adapter's MAC address.
                // SingleOrDefault throws if more than one adapter matches, and the catch below
                // reports that as a settings error.
                var localIP = localIPList.SingleOrDefault(o => o.MACAddress == setting.NIC);

                if (localIP == null)
                {
                    // If no adapter matches the configured MAC, the first local adapter is used.
                    localIP = localIPList.FirstOrDefault();
                }

                string ip = "0.0.0.0";

                if (localIP != null)
                {
                    ip = localIP.IPAddress;
                }

                IPAddress address;

                IPAddress.TryParse(ip, out address);

                // MainLoop binds the socket to this endpoint, so the address and port chosen here
                // decide where the scales must send.
                this._localPoint = new IPEndPoint(address, setting.UDPPort);
                MTLogger.WriteLog(this._logHead + "UDP Local IP :" + address.ToString(), LogLevel.Information);


            }
            catch (Exception ex)
            {
                this.RaiseEventError(new ReceiveTradeRunParams { ErrorException = new ReceiveTradeException(ex.Message, ErrorCodeEnum.InitSetingsError, ex) });
            }
        }

        /// <summary>
        /// 启动任务 
        /// </summary>
        /// <returns></returns>
        public bool Start()
        {
            try
            {
                // Init runs on every Start, so each restart reloads the modules and the scale list
                // and clears the duplicate memory.
                this.Init();
                this.Running = true;
                this._workThread = new Thread(this.MainLoop);
                this._workThread.Start();

                // A second thread refreshes the scale list every minute, so scales added to
                // ScaleList.xml are accepted without a restart.
                this._scalethread = new Thread(this.LoadLoop);
                this._scalethread.Start();

                this.RaiseEventStart();
                return true;
            }
            catch (Exception ex)
            {
                this.Running = false;
                this.RaiseEventError(new ReceiveTradeRunParams { ErrorException = new ReceiveTradeException(ex.Message, ErrorCodeEnum.InitSetingsError, ex) });
                return false;
            }
        }

        /// <summary> 
        /// 停止任务 
        /// </summary>
        public bool Stop()
        {
            try
            {
                // Running is cleared before the socket is closed. The ReceiveFrom call blocked in
                // MainLoop then throws, and MainLoop's catch stays silent because Running is
                // already false.
                this.Running = false;

                if (this._socket != null)
                {
                    this._socket.Close();
                }

                this.RaiseEventStop();

                return true;
            }
            catch (Exception ex)
            {
                this.Running = false;
                this.RaiseEventError(new ReceiveTradeRunParams { ErrorException = new ReceiveTradeException(ex.Message, ErrorCodeEnum.InitSetingsError, ex) });
                return false;
            }
        }

        /// <summary>
        /// Reads the stored trades of one scale through the first database module. It keeps only
        /// the items that survive an XML write-and-read round trip, then reports the counts through
        /// OnTaskExecuting. For example, with 5 stored items where one fails to serialize, Succeed
        /// is 4, Failed is 1 and trades.Items holds the 4 good items.
        /// </summary>
        public bool Output(MTStdScaleInfo scale, MTStdCommand command, out MT_CMD_Data<MT_CMD_A046> trades)
        {
            var args = new ReceiveTradeRunParams();
            args.Status = StatusEnum.Initialize;
            args.Command = command;
            args.Scale = scale;

            // Without any database module, trades is null and false is returned after OnTaskError
            // fires.
            if (this._dbModules.Length == 0)
            {
                args.ErrorException = new ReceiveTradeException("Database Setting Error", ErrorCodeEnum.InitSetingsError);
                this.RaiseEventTaskError(args);
                trades = null;
                return false;
            }
            // This value is only a default; OutputData overwrites it through its out parameter.
            ReceiveTradeException ex = new ReceiveTradeException(ErrorCodeEnum.InitSetingsError.ToString(), ErrorCodeEnum.InitSetingsError);

            if (!(this._dbModules[0].Value.OutputData(scale, out trades, out ex)))
            {
                args.ErrorException = ex;
                this.RaiseEventTaskError(args);
                return false;
            }

            // After a successful OutputData the code expects trades and trades.Items to be
            // non-null.
            args.Total = trades.Items.Length;
            List<MT_CMD_A046> list = new List<MT_CMD_A046>();

            foreach (var item in trades.Items)
            {
                try
                {
                    // Each item is wrapped alone, so a serialization error removes only that item
                    // and not the whole batch.
                    MT_CMD_Data<MT_CMD_A046> data = new MT_CMD_Data<MT_CMD_A046>();
                    data.Items = new MT_CMD_A046[] { item };

                    string xml = "";
                    MTStdDataOutput.DataOutputTo(data, ref xml);

                    // The parsed result is thrown away; the call acts only as a check that the XML
                    // can be read back.
                    MTStdDataInput.DataInputFrom<MT_CMD_A046>(xml);
                    args.Succeed += 1;
                    list.Add(item);
                }
                catch (Exception ex1)
                {
                    MTLogger.WriteLog(this._logHead + " Output Trade Data Error = " + item.ScaleNo + "-" + item.TicketNo, ex1, LogLevel.Error);
                    args.Failed += 1;
                }
            }
            // The filtered list replaces the items the caller receives, so rejected trades never
            // leave this method.
            trades.Items = list.ToArray();
            this.RaiseEventTaskExecuting(args);
            return true;
        }

        /// <summary>
        /// Deletes stored trades of one scale through the first database module and reports the
        /// count. On success, Succeed and Total both equal the number of items passed in.
        /// </summary>
        public bool Delete(MTStdScaleInfo scale, MTStdCommand command, MT_CMD_Data<MT_CMD_A046> trades)
        {
            var args = new ReceiveTradeRunParams();
            args.Status = StatusEnum.Initialize;
            args.Command = command;
            args.Scale = scale;


            // A null batch or null Items counts as a successful delete of zero items. This check
            // runs before the database check, so it succeeds even when no module is loaded.
            if (trades == null || trades.Items == null)
            {
                args.Succeed = 0;
                args.Total = 0;
                this.RaiseEventTaskExecuting(args);
                return true;
            }

            if (this._dbModules.Length == 0)
            {
                args.ErrorException = new ReceiveTradeException("Database Setting Error", ErrorCodeEnum.InitSetingsError);
                this.RaiseEventTaskError(args);
                return false;
            }

            ReceiveTradeException ex = new ReceiveTradeException(ErrorCodeEnum.InitSetingsError.ToString(), ErrorCodeEnum.InitSetingsError);

            if (!(this._dbModules[0].Value.DeleteData(scale, trades, out ex)))
            {
                args.ErrorException = ex;
                this.RaiseEventTaskError(args);
                return false;
            }

            args.Succeed = trades.Items.Length;
            args.Total = trades.Items.Length;
            this.RaiseEventTaskExecuting(args);

            return true;
        }


        //批量提取

        public bool Output(List<MTStdScaleInfo> scales, Dictionary<string, MTStdCommand> commands, out Dictionary<string, MT_CMD_Data<MT_CMD_A046>> trades)
        {
            var args = new ReceiveTradeRunParams();
            args.Status = StatusEnum.Initialize;

            if (this._dbModules.Length == 0)
            {
                args.ErrorException = new ReceiveTradeException("Database Setting Error", ErrorCodeEnum.InitSetingsError);
                this.RaiseEventTaskError(args);
                trades = null;
                return false;
            }

            ReceiveTradeException ex = new ReceiveTradeException(ErrorCodeEnum.InitSetingsError.ToString(), ErrorCodeEnum.InitSetingsError);

            if (!(this._dbModules[0].Value.OutputData(scales, out trades, out ex)))
            {
                args.Status = StatusEnum.Initialize;
                args.ErrorException = ex;
                this.RaiseEventTaskError(args);
                return false;
            }

            // One args object is reused for every scale. Its counters are reset per scale, and
            // OnTaskExecuting fires once per scale with that scale's totals.
            foreach (var item in scales)
            {
                if (commands.ContainsKey(item.DeviceID) && trades.ContainsKey(item.DeviceID))
                {
                    var command = commands[item.DeviceID];

                    args.Status = StatusEnum.Initialize;
                    args.Command = command;
                    args.Scale = item;

                    args.Failed = 0;
                    args.Succeed = 0;
                    // Total is taken before filtering. Example: 10 items with 2 failing give Total
                    // 10, Succeed 8, Failed 2.
                    args.Total = trades[item.DeviceID].Items.Length;
                    List<MT_CMD_A046> list = new List<MT_CMD_A046>();

                    foreach (var item1 in trades[item.DeviceID].Items)
                    {
                        try
                        {
                            MT_CMD_Data<MT_CMD_A046> data = new MT_CMD_Data<MT_CMD_A046>();
                            data.Items = new MT_CMD_A046[] { item1 };

                            string xml = "";
                            MTStdDataOutput.DataOutputTo(data, ref xml);

                            MTStdDataInput.DataInputFrom<MT_CMD_A046>(xml);
                            args.Succeed += 1;
                            list.Add(item1);
                        }
                        catch (Exception ex1)
                        {
                            MTLogger.WriteLog(this._logHead + " Output Trade Data Error = " + item1.ScaleNo + "-" + item1.TicketNo, ex1, LogLevel.Error);
                            args.Failed += 1;
                        }
                    }
                    trades[item.DeviceID].Items = list.ToArray();

                    this.RaiseEventTaskExecuting(args);
                }
            }

            return true;
        }


        /// <summary>
        /// Batch form of Delete. It calls DeleteData once per scale. A failing scale raises
        /// OnTaskError and the loop moves to the next scale, so the method returns true even when
        /// some deletes failed.
        /// </summary>
        public bool Delete(List<MTStdScaleInfo> scales, Dictionary<string, MTStdCommand> commands, Dictionary<string, MT_CMD_Data<MT_CMD_A046>> trades)
        {
            var args = new ReceiveTradeRunParams();
            args.Status = StatusEnum.Initialize;

            if (this._dbModules.Length == 0)
            {
                args.ErrorException = new ReceiveTradeException("Database Setting Error", ErrorCodeEnum.InitSetingsError);
                this.RaiseEventTaskError(args);
                trades = null;
                return false;
            }

            foreach (var item in scales)
            {
                // Scales without an entry in both commands and trades are skipped without any
                // event.
                if (commands.ContainsKey(item.DeviceID) && trades.ContainsKey(item.DeviceID))
                {
                    var command = commands[item.DeviceID];
                    args.Command = command;
                    args.Scale = item;

                    // A null entry for a scale is reported as a successful delete of zero items,
                    // as in the single-scale form.
                    if (trades[item.DeviceID] == null || trades[item.DeviceID].Items == null)
                    {
                        args.Succeed = 0;
                        args.Total = 0;
                        this.RaiseEventTaskExecuting(args);
                        continue;
                    }

                    if (this._dbModules.Length == 0)
                    {
                        args.ErrorException = new ReceiveTradeException("Database Setting Error", ErrorCodeEnum.InitSetingsError);
                        this.RaiseEventTaskError(args);
                        continue;
                    }

                    ReceiveTradeException ex = new ReceiveTradeException(ErrorCodeEnum.InitSetingsError.ToString(), ErrorCodeEnum.InitSetingsError);

                    if (!(this._dbModules[0].Value.DeleteData(item, trades[item.DeviceID], out ex)))
                    {
                        args.ErrorException = ex;
                        this.RaiseEventTaskError(args);
                        continue;
                    }

                    // The counts come from the items passed in, not from anything DeleteData
                    // reports.
                    args.Succeed = trades[item.DeviceID].Items.Length;
                    args.Total = trades[item.DeviceID].Items.Length;

                    this.RaiseEventTaskExecuting(args);
                }
            }

            return true;
        }


        /// <summary>
        /// UDP数据侦听主逻辑
        /// </summary>
        private void MainLoop()
        {
            // The socket is created on the worker thread. If binding fails, OnError fires and
            // Running is cleared, so the loop below never runs and LoadLoop stops after its
            // current sleep.
            try
            {
                this._socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
                // Asks for 100 MB (104,857,600 bytes) socket buffers, so bursts of datagrams can
                // queue while one packet is being processed.
                this._socket.ReceiveBufferSize = 1024 * 1024 * 100;
                this._socket.SendBufferSize = 1024 * 1024 * 100;
                this._socket.Bind(this._localPoint);
            }
            catch (Exception ex)
            {
                if (this.Running)
                {
                    this.RaiseEventError(new ReceiveTradeRunParams { ErrorException = new ReceiveTradeException(ex.Message, ErrorCodeEnum.InitSetingsError, ex) });
                    this.Running = false;
                }
            }


            // One 1024-byte buffer is reused for every datagram; only the first recvCount bytes
            // belong to the current packet.
            var recvbuff = new byte[1024];

            var remoteIP = new IPEndPoint(IPAddress.Any, 0);

            // ReceiveFrom overwrites endPoint with each sender's address. ProcessesReceivedPackage
            // uses that address to send the reply back to the same scale.
            EndPoint endPoint = remoteIP;
            int recvCount = 0;

            while (this.Running)
            {
                try
                {
                    recvCount = this._socket.ReceiveFrom(recvbuff, ref endPoint);

                    if (recvCount > 0)
                    {
                        //接收到数据                     
                        MTLogger.WriteLog(this._logHead + "UDP Reveive Data From " + ((IPEndPoint)endPoint).Address.ToString(), LogLevel.Debug);

                        string str = "";

                        for (int i = 0; i < recvCount; i++)
                        {
                            // Each byte becomes two hex digits plus a space, so bytes 0x02 and
                            // 0x1A are logged as "02 1A ".
                            str += recvbuff[i].ToString("X2") + " ";
                        }
                        MTLogger.WriteLog(this._logHead + "UDP Received Data = " + str, LogLevel.Debug);

                        //处理数据包
                        this.ProcessesReceivedPackage(recvbuff, recvCount, endPoint);

                    }
                    else
                    {
                        // A zero-length datagram only causes a 100 ms pause before the next
                        // receive.
                        Thread.Sleep(100);
                    }
                    recvCount = 0;
                }
                catch (Exception ex)
                {
                    // While running, a receive or processing error is reported and the loop
                    // continues with the next datagram. After Stop the error is expected and
                    // ignored.
                    if (this.Running)
                    {
                        this.RaiseEventError(new ReceiveTradeRunParams { ErrorException = new ReceiveTradeException(ex.Message, ErrorCodeEnum.InitSetingsError, ex) });
                    }
                }
            }
        }

        /// <summary>
        /// 处理接收的数据包 
        /// recvbuff 数据包数据，
        /// recvCount 收到的数据字节数，
        /// endPoint 远程主机端口地址与端口号
        /// </summary>
        public void ProcessesReceivedPackage(byte[] recvbuff, int recvCount, EndPoint endPoint)
        {
            // The lock keeps packet processing one at a time, including updates to _savedDataList
            // and the reply send, even if this public method is also called from outside MainLoop.
            lock (this)
            {
                try
                {
                    // Only packets starting with byte 0x02 are handled; any other first byte is
                    // dropped without an event.
                    if (recvbuff[0] == 0x02)
                    {
                        var args = new ReceiveTradeRunParams();
                        args.ScalePoint = endPoint;
                        args.Status = StatusEnum.Transmitting;
                        // Each packet counts as one transaction. Succeed is set to 1 only after
                        // the reply has been sent.
                        args.Total = 1;

                        if (!(this.ProcessCRC(recvbuff, recvCount)))
                        {
                            args.ErrorException = new ReceiveTradeException(_logHead + "CRC Error", ErrorCodeEnum.UdpCRCError);
                            this.RaiseEventDataError(args);
                            return;
                        }

                        int scaleNo = Int32.MinValue;
                        ScaleHeader head = new ScaleHeader();

                        // Header parsing also decides the frame variant (head.Remarks), which
                        // controls where the payload starts below.
                        if (!(this.ProcessScaleNo(recvbuff, recvCount, ref scaleNo, ref head)))
                        {
                            args.ErrorException = new ReceiveTradeException(_logHead + "Get Scale No Error", ErrorCodeEnum.UdpCRCError);
                            this.RaiseEventDataError(args);
                            return;
                        }

                        ScaleInfo scale;
                        // A scale number missing from ScaleList.xml is rejected. Since LoadLoop
                        // reloads that file every minute, a new scale starts being accepted within
                        // about a minute.
                        if (!(this._scaleList.TryGetValue(scaleNo, out scale)))
                        {
                            args.ErrorException = new ReceiveTradeException(_logHead + "Scale No Error, Scale No = " + scaleNo, ErrorCodeEnum.UdpCRCError);
                            this.RaiseEventDataError(args);
                            return;
                        }

                        args.Scale = scale;

                        //处理衡器原始数据
                        byte[] buff = new byte[recvCount - 17];

                        if (head.Remarks == "I15_16")
                        {
                            buff = new byte[recvCount - 18];
                            for (int i = 0; i < buff.Length; i++)
                            {
                                buff[i] = recvbuff[i + 16];
                            }
                        }
                        else
                        {
                            for (int i = 0; i < buff.Length; i++)
                            {
                                buff[i] = recvbuff[i + 15];
                            }
                        }
                        // A module matches when its ScaleType contains the lowercased name of the
                        // scale's ScaleType. If several match, the first one both decodes the
                        // packet and builds the reply.
                        var scaleModules = this._scaleModules.Where(o => o.Value.ScaleType.Contains(args.Scale.ScaleType.ToString().ToLower())).ToArray();

                        if (scaleModules.Length == 0)
                        {
                            args.ErrorException = new ReceiveTradeException(_logHead + "ScaleType Error, ScaleType = " + args.Scale.ScaleType, ErrorCodeEnum.InitSetingsError);
                            this.RaiseEventDataError(args);
                            return;
                        }

                        var module = scaleModules[0];

                        MT_CMD_A046 data;
                        ReceiveTradeException ex;

                        if (!(module.Value.ProcessData(head, buff, buff.Length, args.Scale, args.ScalePoint, out data, out ex)))
                        {
                            args.ErrorException = ex;
                            this.RaiseEventDataError(args);
                            return;
                        }

                        // A packet counts as a repeat when its key FlowNo equals the last one
                        // saved for this scale. The key is the last Details entry, or else the
                        // last NoCashDetails entry, or else Total.
                        bool repeat = false;

                        if (this._savedDataList.ContainsKey(args.Scale.ScaleID))
                        {
                            if (data.Details != null && data.Details.Length > 0)
                            {
                                if (this._savedDataList[args.Scale.ScaleID] == data.Details[data.Details.Length - 1].FlowNo)
                                {
                                    repeat = true;
                                }
                            }
                            else if (data.NoCashDetails != null && data.NoCashDetails.Length > 0)
                            {
                                if (this._savedDataList[args.Scale.ScaleID] == data.NoCashDetails[data.NoCashDetails.Length - 1].FlowNo)
                                {
                                    repeat = true;
                                }
                            }
                            else
                            {
                                if (this._savedDataList[args.Scale.ScaleID] == data.Total.FlowNo)
                                {
                                    repeat = true;
                                }
                            }
                        }
                        else
                        {
                            // The first packet from a scale stores an empty marker, so it is never
                            // treated as a repeat.
                            this._savedDataList.Add(args.Scale.ScaleID, "");
                        }

                        // A repeat skips the backup and the save but still gets a reply, so a
                        // scale that resends after losing a reply is acknowledged without storing
                        // the trade twice.
                        if (!repeat)
                        {
                            if (this._dbModules.Length == 0)
                            {
                                args.ErrorException = new ReceiveTradeException(_logHead + "Database Setting Error", ErrorCodeEnum.InitSetingsError);
                                this.RaiseEventDataError(args);
                                return;
                            }

                            // The backup file is written before the database save. If the save
                            // then fails, the backup line stays, _savedDataList is not updated,
                            // and a resent packet is backed up and saved again.
                            if (!BackToFile(args, data, out ex))
                            {
                                args.ErrorException = ex;
                                this.RaiseEventDataError(args);
                                return;
                            }

                            if (!(this._dbModules[0].Value.SaveData(args.Scale, data, out ex)))
                            {
                                args.ErrorException = ex;
                                this.RaiseEventDataError(args);
                                return;
                            }

                            // The last saved FlowNo is recorded only after a successful save,
                            // using the same priority as the repeat check above so the two
                            // comparisons stay consistent.
                            if (data.Details != null && data.Details.Length > 0)
                            {
                                this._savedDataList[args.Scale.ScaleID] = data.Details[data.Details.Length - 1].FlowNo;
                            }
                            else if (data.NoCashDetails != null && data.NoCashDetails.Length > 0)
                            {
                                this._savedDataList[args.Scale.ScaleID] = data.NoCashDetails[data.NoCashDetails.Length - 1].FlowNo;
                            }
                            else
                            {
                                this._savedDataList[args.Scale.ScaleID] = data.Total.FlowNo;
                            }
                        }

                        //生成应答数据
                        byte[] sendData;

                        // The same module that decoded the packet builds the reply from the
                        // decoded data.
                        if (!(module.Value.GetSendData(head, data, out sendData, out ex)))
                        {
                            args.ErrorException = ex;
                            this.RaiseEventDataError(args);
                            return;
                        }

                        // SendData returns 0 when sending throws, so that case also counts as a
                        // send error.
                        if (this.SendData(sendData, sendData.Length, args.ScalePoint) <= 0)
                        {
                            args.ErrorException = new ReceiveTradeException(_logHead + "Send Data Error", ErrorCodeEnum.InitSetingsError);
                            this.RaiseEventDataError(args);
                            return;
                        }

                        args.Succeed = 1;

                        // FlowNo lists every detail's flow number, each followed by " -- ". Trades
                        // with no details use only the Total flow number.
                        if (data.Details != null && data.Details.Length > 0)
                        {
                            foreach (var item in data.Details)
                            {
                                args.FlowNo += item.FlowNo + " -- ";
                            }
                        }
                        else if (data.NoCashDetails != null && data.NoCashDetails.Length > 0)
                        {
                            foreach (var item in data.NoCashDetails)
                            {
                                args.FlowNo += item.FlowNo + " -- ";
                            }
                        }
                        else
                        {
                            args.FlowNo = data.Total.FlowNo + " -- ";
                        }

                        // Repeats are still reported through OnDataComplete, marked with " Repeat"
                        // so subscribers can tell them apart.
                        if (repeat)
                        {
                            args.FlowNo += " Repeat";
                        }

                        //抛出交易数据                       
                        this.RaiseEventDataComplete(args);
                    }
                }
                catch (Exception ex)
                {
                    // Any other exception, such as an index out of range from a short frame, is
                    // reported as a data error without scale or endpoint details.
                    this.RaiseEventDataError(new ReceiveTradeRunParams { ErrorException = new ReceiveTradeException(ex.Message, ErrorCodeEnum.InitSetingsError, ex) });
                }
            }
        }


        /// <summary>
        /// Appends the trade as one JSON line to Backup\ReceiveTrade\&lt;ScaleID&gt;.txt under the
        /// application base folder, using the system default encoding. It creates the folder on
        /// first use and reports any I/O error through ex.
        /// </summary>
        private bool BackToFile(ReceiveTradeRunParams e, MT_CMD_A046 data, out ReceiveTradeException ex)
        {
            try
            {
                // A trailing backslash is added because the file name is joined to this path with
                // plain string concatenation.
                var savePath = Path.Combine(AppDomain.CurrentDomain.SetupInformation.ApplicationBase, "Backup", "ReceiveTrade") + "\\";

                if (!Directory.Exists(savePath))
                {
                    Directory.CreateDirectory(savePath);
                }

                using (var write = new StreamWriter(savePath + e.Scale.ScaleID.ToString() + ".txt", true, System.Text.Encoding.Default))
                {
                    string str = "";
                    MTStdDataOutputJson.DataOutputTo(data, ref str);
                    write.WriteLine(str);
                    write.Flush();
                    write.Close();
                }
                ex = null;
                return true;
            }
            catch (Exception ex1)
            {
                ex = new ReceiveTradeException(ex1.Message, ErrorCodeEnum.InitSetingsError, ex1);
                return false;
            }
        }

        /// <summary>
        /// 检查 CRC校验
        /// </summary>
        /// <param name="recvData"></param>
        /// <param name="recvLen"></param>
        /// <returns></returns>
        private bool ProcessCRC(byte[] recvData, int recvLen)
        {
            // Frame layout used here: byte 0 is the start byte and bytes 1-2 hold a length mtlen,
            // read with BitConverter. The frame must be at least mtlen + 9 bytes long. Example:
            // mtlen 80 needs 89 bytes, and the CRC is then checked at indices 87 and 88.
            try
            {
                if (recvData.Length < recvLen)
                {
                    return false;
                }

                if (recvLen < 3)
                {
                    return false;
                }

                var mtlen = BitConverter.ToUInt16(recvData, 1);

                if (recvLen < mtlen + 9)
                {
                    return false;
                }

                // Common.CalcCRC16 is called with 1 and recvLen - 3 as its range arguments. The
                // result's bytes are compared in reverse order: crcbyte[1] against index mtlen + 7
                // and crcbyte[0] against index mtlen + 8.
                var crc16 = Common.CalcCRC16(recvData, 1, recvLen - 3);
                var crcbyte = BitConverter.GetBytes(crc16);

                if (crcbyte[0] != recvData[mtlen + 8] || crcbyte[1] != recvData[mtlen + 7])
                {
                    return false;
                }

                return true;

            }
            catch (Exception ex)
            {
                MTLogger.WriteLog(ex.Message, ex, LogLevel.Error);
                return false;
            }
        }

        /// <summary>
        /// 获取衡器编号  
        /// </summary> 
        private bool ProcessScaleNo(byte[] recvData, int recvLen, ref int scaleNo, ref ScaleHeader head)
        {
            // Parses the fixed header fields and finds the scale number. The frame length and the
            // table type in the Control word decide which offset holds the number. 93 bytes is the
            // minimum because the largest fixed read takes offsets 92 and 93 minus one, that is
            // two bytes from offset 92.
            scaleNo = Int32.MinValue;

            if (recvData.Length < recvLen)
            {
                return false;
            }

            try
            {
                if (recvLen < 93)
                {
                    return false;
                }

                head = new ScaleHeader();
                head.START = recvData[0];
                head.TotalLength = BitConverter.ToUInt16(recvData, 1);
                head.PageNum = BitConverter.ToUInt16(recvData, 3);
                head.Pagelength = BitConverter.ToUInt16(recvData, 5);
                head.Cmdrsp = recvData[7];
                head.Command = BitConverter.ToUInt16(recvData, 8);
                head.Control = BitConverter.ToUInt16(recvData, 10);
                head.DepartNo = BitConverter.ToUInt16(recvData, 12);
                head.DeviceNo = recvData[14];

                int scaletype = 0;

                // The table type is used only when the high nibble of the Control word is 0xB.
                // Example: 0xB650 gives protocol 0xB000 and (0x0650 >> 4) = 101, a type in the
                // 100-105 range.
                var tmptype = BitConverter.ToUInt16(recvData, 10);

                if (tmptype != 0)  //Cmd_A047
                {
                    int protocol = tmptype & 0xf000;

                    if (protocol == 0xb000)  //数据交换协议0xb000
                    {
                        scaletype = (tmptype & 0x0ff0) >> 4; //表类型                   
                    }
                }

                MTLogger.WriteLog(_logHead + "ScaleType = " + scaletype, LogLevel.Debug);


                // An even-length frame is treated as an I15_16 frame whatever its table type, with
                // the scale number at offset 92.
                if (recvLen % 2 == 0)  //I15-16数据
                {
                    head.Remarks = "I15_16";
                    scaleNo = BitConverter.ToUInt16(recvData, 92);
                    return true;
                }
                else
                {
                    //浇水表数据类型100-105
                    //关口武汉表数据类型110-115
                    //关口济南表数据类型120
                    //关口梅州表数据类型130
                    if ((scaletype >= 100 && scaletype <= 105) || (scaletype >= 110 && scaletype <= 115) || scaletype == 120 || scaletype == 130)   //水表数据类型
                    {
                        // These table types keep the scale number at offset 127, so the frame
                        // needs 129 bytes to read those two bytes.
                        if (recvLen < 129)
                        {
                            return false;
                        }

                        scaleNo = BitConverter.ToUInt16(recvData, 127);
                    }
                    else
                    {
                        // All other odd-length frames keep the scale number at offset 91, which
                        // the 93-byte minimum already covers.
                        scaleNo = BitConverter.ToUInt16(recvData, 91);
                    }

                    return true;
                }
            }
            catch (Exception ex)
            {
                MTLogger.WriteLog(ex.Message, ex, LogLevel.Error);
                return false;
            }
        }

        /// <summary>
        /// 发送数据
        /// </summary> 
        private int SendData(byte[] buff, int len, EndPoint remoteEP)
        {
            // Returns the number of bytes SendTo reports as sent, or 0 if anything throws. The
            // error is only logged, and callers treat 0 as a failure.
            int recvLen = 0;

            try
            {
                MTLogger.WriteLog(this._logHead + "UDP Send Data To" + ((IPEndPoint)remoteEP).Address.ToString(), LogLevel.Debug);

                string str = "";

                for (int i = 0; i < len; i++)
                {
                    str += buff[i].ToString("X2") + " ";
                }
                MTLogger.WriteLog(_logHead + "UDP Send Data =" + str, LogLevel.Debug);

                recvLen = this._socket.SendTo(buff, len, SocketFlags.None, remoteEP);
            }
            catch (Exception ex)
            {
                MTLogger.WriteLog(ex.Message, ex, LogLevel.Error);
            }

            return recvLen;
        }

        /// <summary>
        /// 加载模块
        /// </summary> 
        private void LoadComponents()
        {
            // Builds a MEF catalog from the Components folder and from each of its subfolders at
            // any depth. Subfolders are listed explicitly because each DirectoryCatalog scans only
            // its own folder. If the folder is missing, nothing is composed and the empty arrays
            // from the constructor remain.
            var compPath = Path.Combine(AppDomain.CurrentDomain.SetupInformation.ApplicationBase, "Components");

            if (Directory.Exists(compPath))
            {
                var childPath = Directory.GetDirectories(compPath, "*", SearchOption.AllDirectories);

                List<ComposablePartCatalog> catalogs = new List<ComposablePartCatalog>();

                catalogs.Add(new DirectoryCatalog(compPath));

                foreach (var item in childPath)
                {
                    catalogs.Add(new DirectoryCatalog(item));
                }

                // The assembly that defines EventAggregator is added, and a single shared
                // IEventAggregator instance is exported, so every loaded module can import the
                // same aggregator.
                catalogs.Add(new AssemblyCatalog(typeof(EventAggregator).Assembly));
                AggregateCatalog catalog = new AggregateCatalog(catalogs.ToArray());
                CompositionContainer container = new CompositionContainer(catalog);
                container.ComposeExportedValue<IEventAggregator>(new EventAggregator());
                // SatisfyImportsOnce fills _dbModules and _scaleModules, then MEF calls
                // OnImportsSatisfied on this object.
                container.SatisfyImportsOnce(this);
            }
        }

        /// <summary>
        /// 加载衡器信息列表
        /// </summary>
        private void LoadScaleList()
        {
            try
            {
                var compPath = Path.Combine(AppDomain.CurrentDomain.SetupInformation.ApplicationBase, "Components");
                var scaleList = new Dictionary<int, ScaleInfo>();
                // The file is read from the Components folder. A null result or null Items is
                // turned into an empty list, which clears all scales.
                var list = MTCommonDataInput.ScaleInfoInput<ScaleInfo>(compPath + "\\ScaleList.xml");

                if (list == null || list.Items == null)
                {
                    list = new MT_SCALE_ALL<ScaleInfo>();
                    list.Items = new ScaleInfo[] { };
                }

                foreach (var item in list.Items)
                {
                    // When ScaleIDs are duplicated, the first entry in the file wins.
                    if (!scaleList.ContainsKey(item.ScaleID))
                    {
                        scaleList.Add(item.ScaleID, item);
                    }
                }

                // The finished dictionary is swapped in with one reference assignment. If reading
                // fails, the catch leaves the previous list in place.
                this._scaleList = scaleList;

                MTLogger.WriteLog(this._logHead + "Scale Count = " + this._scaleList.Count, LogLevel.Debug);

            }
            catch (Exception ex)
            {
                MTLogger.WriteLog(this._logHead + "Scale List Error", ex, LogLevel.Error);

            }
        }


        private void LoadLoop()
        {
            while (this.Running)
            {
                // The list is reloaded once per minute (60000 ms). Running is checked again after
                // the sleep, so a stopped component does not reload, although this thread can take
                // up to a minute to end after Stop.
                Thread.Sleep(60000);

                if (this.Running)
                {
                    this.LoadScaleList();
                }
            }
        }


        /// <summary>
        /// Cleans up the imported modules: it removes duplicates using ModuleComparer and keeps
        /// only modules with ModuleType and ModuleID metadata. It then calls Init on each one with
        /// the config file, ignoring errors, and keeps only database modules whose Used is true.
        /// The other methods always use _dbModules[0], so the first remaining module handles all
        /// storage.
        /// </summary>
        public void OnImportsSatisfied()
        {
            this._dbModules = this._dbModules.Distinct(new ModuleComparer<IDBComponent>()).ToArray();

            this._scaleModules = this._scaleModules.Distinct(new ModuleComparer<IScaleComponent>()).ToArray();

            this._dbModules = this._dbModules.Where(o => o.Metadata["ModuleType"] != null && o.Metadata["ModuleID"] != null).ToArray();
            this._scaleModules = this._scaleModules.Where(o => o.Metadata["ModuleType"] != null && o.Metadata["ModuleID"] != null).ToArray();

            Array.ForEach(this._dbModules, (o) =>
            {
                // Reading Value creates the module instance. A module whose Init throws is still
                // kept, and database modules are then filtered only by Used.
                try { o.Value.Init(ConfigFile); }
                catch (Exception) { }
            });

            Array.ForEach(this._scaleModules, (o) =>
            {
                try { o.Value.Init(ConfigFile); }
                catch (Exception) { }
            });

            // Scale modules are not filtered by Used; all scale modules that survive the metadata
            // filter stay available for matching.
            this._dbModules = this._dbModules.Where(o => o.Value.Used).ToArray();
        }
    }
}
