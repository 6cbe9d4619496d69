/*
 * Hosts a relay task component that, when enabled in its configuration, binds a UDP worker and a
 * TCP listener to local addresses chosen by network-adapter MAC and runs both until stopped. Init
 * must come first: it records the configuration path and the Used flag, and later Start and Stop
 * calls return at once when Used is false. Start builds the UDP worker, then hands that same
 * worker to the TCP listener. It subscribes to both workers so their errors and messages are
 * re-raised through the base class events. Exceptions thrown during Start or Stop are reported as
 * runtime error events rather than rethrown.
 */
using System;
using System.Net;
using System.Collections.Generic;
using System.Linq;
using System.ComponentModel.Composition;
using MT.Common.AgentParams;
using MT.Common.AgentInterface.TaskComponent;
using MT.Framework.Configuration;
using MT.Framework.LogManager;
using MimeMex.CommRelayTask.Settings;

namespace MimeMex.CommRelayTask
{
    /// <summary>
    /// MEF export, so a composition host can discover this class as an ITaskComponent and read its
    /// module name, ID and type from the metadata.
    /// </summary>
    [Export(typeof(ITaskComponent))]
    [ExportMetadata("ModuleName", "Comm Relay Task")]
    [ExportMetadata("ModuleID", "85C17ADB-C0CB-4E1D-B890-E2934D0A0C44")]
    [ExportMetadata("ModuleType", 2)]
    /// <summary>
    /// 野放设备接入任务
    /// </summary>
    public class CommRelayTask : AbstractTaskComponent
    {

        #region '私有变量'
        /// <summary>
        /// Created in Start and shared with the TCP listener; it stays null if Start fails before
        /// reaching it, which is why Stop checks it.
        /// </summary>
        private UDPThread _udpThread;
        private TCPListenThread _tcpThread;
        #endregion

        #region '自有的构造函数'
        public CommRelayTask()
            : base()
        {

        }
        #endregion Constructors

        #region '重写父类的方法'

        public override void Init(string file)
        {
            this.ConfigFile = file;
            // Used is read before base.Init, so a disabled task skips the base initialisation
            // entirely.
            GeneralSettings setting = ConfigManager.ReadConfig<GeneralSettings>(this.ConfigFile);
            this.Used = setting.Used;

            if (!this.Used) return;
            base.Init(file);
            this.Running = false;
        }

        public override void Start()
        {

            if (!this.Used) return;
            try
            {
                // The configuration is read again on every Start, so changes to ports or adapters
                // take effect on the next start without another Init.
                GeneralSettings setting = ConfigManager.ReadConfig<GeneralSettings>(this.ConfigFile);
                IPEndPoint tcplocalEP = null;
                IPEndPoint udplocalEP = null;
                var iplist = Common.GetIPList();
                // Picks the adapter whose MAC matches the configured UDP NIC; SingleOrDefault
                // throws if two entries share that MAC, and the catch below turns that into an
                // error event.
                var ip = iplist.SingleOrDefault(o => o.MACAddress == setting.UDPNIC);
                if (ip == null)
                {
                    ip = iplist.FirstOrDefault();
                }
                string localip = "0.0.0.0";
                if (ip != null)
                {
                    localip = ip.IPAddress;
                }
                IPAddress ipAd;
                IPAddress.TryParse(localip, out ipAd);
                udplocalEP = new IPEndPoint(ipAd, setting.UDPPort);
                MTLogger.WriteLog("Comm Relay Component UDP Local IP :" + ipAd.ToString(), LogLevel.Debug);




                 // Same selection as for UDP but keyed on the TCP NIC setting, so the two
                 // endpoints can end up on different interfaces.
                 ip = iplist.SingleOrDefault(o => o.MACAddress == setting.TCPNIC);
                if (ip == null)
                {
                    ip= iplist.FirstOrDefault();
                }
                 localip = "0.0.0.0";
                if (ip != null)
                {
                    localip = ip.IPAddress;
                }
                IPAddress.TryParse(localip, out ipAd);
                tcplocalEP = new IPEndPoint(ipAd, setting.TCPPort);
                MTLogger.WriteLog("Comm Relay Component TCP Local IP :" + ipAd.ToString(), LogLevel.Debug);

               

                // The UDP worker receives the TCP endpoint as well as its own. It is started
                // before the TCP listener because the listener passes this instance to every
                // connection it accepts.
                _udpThread = new UDPThread(tcplocalEP, udplocalEP);
                _udpThread.OnError += new EventHandler.ErrorEvent(_udpThread_OnError);
                _udpThread.OnInfo += new EventHandler.InfoEvent(_udpThread_OnInfo);
                _udpThread.OnRegisterScale += new EventHandler.RegisterScale(_udpThread_OnRegisterScale);
                _udpThread.Start();
                _tcpThread = new TCPListenThread(tcplocalEP, setting.TCPMaxConn, _udpThread);
                _tcpThread.OnError += new EventHandler.ErrorEvent(_tcpThread_OnError);
                _tcpThread.OnInfo += new EventHandler.InfoEvent(_tcpThread_OnInfo);
                _tcpThread.Start();
                // Running and the start event are set only after both workers have started; a
                // throw anywhere above leaves Running false.
                this.Running = true;
                this.RaiseEventStart();
            }
            catch (Exception ex)
            {
                this.Running = false;
                // The exception message goes out both as the error text and wrapped in a
                // MimeMexException carrying the same runtime-error code.
                this.RaiseEventError(new CommonAgentRunParams()
                {
                    ErrorCode = ErrorCodeEnum.ERR_RUNTIMEERROR,
                    ErrorMessage = ex.Message
                }, new MimeMexException(ex.Message, ErrorCodeEnum.ERR_RUNTIMEERROR, ex));
            }
        }

        //接收TCPThread的日志消息
        void _tcpThread_OnInfo(string msg)
        {
            this.RaiseEventInfo(new CommonAgentRunParams() { EventInfo = new List<string>() { msg } });
        }
        //接收TCPThread的异常消息
        void _tcpThread_OnError(Exception ex)
        {
            this.RaiseEventError(new CommonAgentRunParams()
            {
                ErrorCode = ErrorCodeEnum.ERR_RUNTIMEERROR,
                ErrorMessage = ex.Message
            }, new MimeMexException(ex.Message, ErrorCodeEnum.ERR_RUNTIMEERROR, ex));
        }

        void _udpThread_OnInfo(string msg)
        {
            this.RaiseEventInfo(new CommonAgentRunParams() { EventInfo = new List<string>() { msg } });
        }
        void _udpThread_OnError(Exception ex)
        {
            this.RaiseEventError(new CommonAgentRunParams()
            {
                ErrorCode = ErrorCodeEnum.ERR_RUNTIMEERROR,
                ErrorMessage = ex.Message
            }, new MimeMexException(ex.Message, ErrorCodeEnum.ERR_RUNTIMEERROR, ex));
        }
        /// <summary>
        /// A null payload signals that the scale list was cleared; otherwise the scale number,
        /// address, port and network type are formatted into one message, and the worker's current
        /// ScaleList is sent with it in OtherInfo.
        /// </summary>
        void _udpThread_OnRegisterScale(MTStdDataExchange.Entity.MT_CMD_A050 scaleinfo)
        {
            string msg = "";
            if (scaleinfo == null)
            {
                msg = "Clear Scale List";
            }
            else
            {
                msg = "Scale No = " + scaleinfo.ScaleNo.ToString() + ", IP = " + scaleinfo.ScaleIP.ToString() + ":" + scaleinfo.ScalePort.ToString() + "," + scaleinfo.NetworkType.ToString();

            }
            this.RaiseEventInfo(new CommonAgentRunParams() { EventInfo = new List<string>() { msg }, OtherInfo = _udpThread.ScaleList });
        }

        public override void Stop()
        {
            if (!this.Used) return;
            // Running is cleared before the workers are stopped, so the task counts as not running
            // even if a Stop call below throws.
            this.Running = false;
            try
            {

                // The null checks cover a Stop after a Start that was never called or failed
                // before creating a worker.
                if (_udpThread != null)
                    _udpThread.Stop();
                if (_tcpThread != null)
                    _tcpThread.Stop();
                this.RaiseEventStop();
            }
            catch (Exception ex)
            {
                this.Running = false;
                this.RaiseEventError(new CommonAgentRunParams()
                {
                    ErrorCode = ErrorCodeEnum.ERR_RUNTIMEERROR,
                    ErrorMessage = ex.Message
                }, new MimeMexException(ex.Message, ErrorCodeEnum.ERR_RUNTIMEERROR, ex));
            }
        }

        public override void Execute(CommonAgentIOParams e)
        {
        }
        #endregion '重写父类的方法'

    }
}
