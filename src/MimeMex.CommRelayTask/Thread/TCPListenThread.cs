/*
 * Accepts TCP connections on a background thread and hands each one to a thread-pool work item,
 * which wraps it in a TCPThread sharing the UDP worker given at construction. Start creates the
 * listening thread. The accept loop and every work item poll the Running flag, so Stop both ends
 * the loop and makes open connections close. Errors in the loop are logged, raised through OnError
 * and followed by Stop, unless Stop was already requested.
 */
using System;
using System.Threading;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Net.NetworkInformation;
using MT.Framework.LogManager;


namespace MimeMex.CommRelayTask
{
    internal class TCPListenThread
    {

        private Thread _workThread;
        private TcpListener _listener;
        private int _TCPMaxConn;
        private IPEndPoint _tcpPoint;
        private bool Running { get; set; }
        private UDPThread _udpThread;

        /// <summary>
        ///当前连接数
        /// </summary>
        private List<TCPThread> _lstCurrentThreads;

        /// <summary>
        ///发生异常时触发
        /// </summary>
        public event EventHandler.ErrorEvent OnError;
        /// <summary>
        ///发生提示信息时触发
        /// </summary>
        public event EventHandler.InfoEvent OnInfo;
        public TCPListenThread(IPEndPoint tcpPoint, int maxConn, UDPThread udpThread)
        {
            _lstCurrentThreads = new List<TCPThread>();
            _TCPMaxConn = maxConn;
            _tcpPoint = tcpPoint;
            _udpThread = udpThread;
            // The listener is only created here; it begins listening on the work thread in
            // TCPLoop.
            _listener = new TcpListener(_tcpPoint);

        }

        private void RaiseErrorEvent(Exception ex)
        {
            if (this.OnError != null)
                this.OnError(ex);
        }
        private void RaiseInfoEvent(string msg)
        {
            if (this.OnInfo != null)
                this.OnInfo(msg);
        }

        /// <summary>
        /// 开始监听
        /// </summary>
        public void Start()
        {
            this.Running = true;
            this._workThread = new Thread(new ThreadStart(this.TCPLoop));
            this._workThread.Start();
        }
        /// <summary>
        /// 终止监听
        /// </summary>
        public void Stop()
        {
            this.Running = false;

            // From the loop's own error handler the listener must still be stopped: that thread is not aborted.
            if (this._workThread != null && this._workThread != Thread.CurrentThread)
            {
                this._workThread.Abort();
            }
            if (_listener != null)
            {
                // Stopping the listener makes a pending AcceptTcpClient throw, and TCPLoop's catch
                // ignores that exception because Running is already false.
                _listener.Stop();
            }
        }
        private void TCPLoop()
        {
            try
            {
                _listener.Start();
                TcpClient client = null;
                //设置线程池数量为设置中的数量
                ThreadPool.SetMaxThreads(_TCPMaxConn, _TCPMaxConn);
                // The pool limit set just above is process-wide and applies to worker and I/O
                // threads alike. It bounds how many connections DoWork can serve at once, because
                // each work item blocks for the lifetime of its connection.
                while (this.Running)
                {
                    client = _listener.AcceptTcpClient();
                    MTLogger.WriteLog("TCP Reveive Connect From " + ((IPEndPoint)client.Client.RemoteEndPoint).Address.ToString()
                  , LogLevel.MsgDetail);
                    //获取一个线程池线程处理连接
                    ThreadPool.QueueUserWorkItem(new WaitCallback(DoWork), client);
                    // Pool limits and free workers are logged after each accept for diagnostics
                    // only; they do not affect control flow.
                    int workThreads, ioThreads;
                    ThreadPool.GetMaxThreads(out workThreads, out ioThreads);
                    MTLogger.WriteLog("MaxThread=" + workThreads.ToString()
                  , LogLevel.MsgDetail);
                    ThreadPool.GetAvailableThreads(out workThreads, out ioThreads);
                    MTLogger.WriteLog("AvailableThread=" + workThreads.ToString()
                  , LogLevel.MsgDetail);
                    Thread.Sleep(1);
                }
            }
            catch (Exception ex)
            {
                // When Running is already false, the exception comes from Stop closing the
                // listener, so it is dropped silently.
                if (this.Running)
                {
                    MTLogger.WriteLog(ex.Message, ex, LogLevel.Error);
                    RaiseErrorEvent(ex);
                    Stop();
                }
            }
        }

        private void DoWork(object state)
        {
            TcpClient client = state as TcpClient;
            if (client == null)
                return;
            

            // Each connection gets its own TCPThread bound to the shared UDP worker and the
            // accepted socket.
            TCPThread dealTCP = new TCPThread(_udpThread, client.Client);
            dealTCP.Start();

            //如果控制循环未完成，则等待
            while (this.Running && dealTCP.Running)
            {
                Thread.Sleep(1);
            }
            // Reached once the listener has been stopped or the TCPThread reports it is no longer
            // running; the client socket is closed before the TCPThread is stopped.
            client.Close();
            dealTCP.Stop();
        }
    }
}
