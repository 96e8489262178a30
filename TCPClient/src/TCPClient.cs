/*
 * Sends and receives length-prefixed frames over one TCP connection to a fixed IPv4 endpoint, and
 * reconnects when a connect, send or receive fails. Each frame is an 8-byte header followed by the
 * payload: a 32-bit tid, then a 32-bit payload length, both written with BitConverter. A send
 * takes a SocketAsyncEventArgs from a locked pool, copies the header and the stream into its
 * buffer and starts SendAsync; the completion returns the args to the pool. One receive args
 * object, whose ReceiveToken keeps the parse state between reads, loops through ReceiveAsync and
 * Receive_Completed, cuts out frames and hands each one to the listeners. Nothing connects until
 * conn() is called, and isRun gates every retry. A timer sends an empty tid -8 frame when nothing
 * has arrived for 30 seconds.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Net;
using System.Net.Sockets;
using System.IO;
using System.Threading;
using CommunalClass;

namespace DordaTec
{
    /// <summary>
    /// Stack of reusable SocketAsyncEventArgs used as the send pool. Pop and Push lock the inner
    /// stack, so callers and completion callbacks on pool threads can share it. Count reads without
    /// the lock.
    /// </summary>
    sealed internal class SocketAsyncEventArgsPool
    {
        Stack<SocketAsyncEventArgs> pool;

        /// <summary>
        /// The capacity only presizes the stack. It is not a limit, and Push grows the stack past
        /// it.
        /// </summary>
        internal SocketAsyncEventArgsPool(int capacity)
        {
            this.pool = new Stack<SocketAsyncEventArgs>(capacity);
        }

        internal Int32 Count
        {
            get { return this.pool.Count; }
        }

        // Take a SocketAsyncEventArgs instance from the pool.
        // Returns null when the pool is empty.
        internal SocketAsyncEventArgs Pop()
        {
            lock (this.pool)
            {
                if (this.pool.Count == 0) return null;

                return this.pool.Pop();
            }
        }

        // Add a SocketAsyncEventArg instance to the pool. 
        //
        // The "item" parameter is the SocketAsyncEventArgs instance 
        // to add to the pool. 
        internal void Push(SocketAsyncEventArgs item)
        {
            // A null item is logged and dropped instead of throwing, so the pool never holds null
            // and a null from Pop always means the pool is empty.
            if (item == null) { LogsRecord.write("PushNullToPool", "Items added to a SocketAsyncEventArgsPool cannot be null"); return; }
            lock (this.pool)
            {
                this.pool.Push(item);
            }
        }
    }
    
    /// <summary>
    /// TCP client which keep send message to server.
    /// </summary>
    public sealed class TCPClient : MessageProc, IDisposable
    {
        /// <summary>
        /// The current connection. Both conn() and the connect retry path replace it, so send
        /// completions compare against it to tell whether their link is still current.
        /// </summary>
        System.Net.Sockets.Socket clientSocket;
        /// <summary>
        /// Args of the connect in progress, or null after disconnect. The retry loop keeps going
        /// only while the args it holds are still this field.
        /// </summary>
        SocketAsyncEventArgs acceptEventArg;
        EndPoint remotEP;

        protected override string msgType()
        {
            return "TCPClient";
        }

        #region events
        /// <summary>
        /// TCP client connected event delegate.
        /// </summary>
        /// <param name="socket"></param>
        /// <param name="index"></param>
        public delegate void OnConnectedDele(System.Net.Sockets.Socket socket, int index);
        /// <summary>
        /// The event raise after connected to server.
        /// </summary>
        public event OnConnectedDele onConnected;

        /// <summary>
        /// Disconnect server.
        /// </summary>
        public void disconnect()
        {
            // Clearing isRun first stops the retry, receive and send-failure paths from starting a
            // reconnect while the objects below are torn down.
            isRun = false;
            
            if (acceptEventArg != null)
            {
                acceptEventArg.UserToken = null;
                // A new delegate instance still unsubscribes the handler, because delegate removal
                // compares the target and the method.
                acceptEventArg.Completed -= new EventHandler<SocketAsyncEventArgs>(acceptEventArg_Completed);
                acceptEventArg.Dispose();
                acceptEventArg = null;
            }

            if (clientSocket != null)
            {
                // Closing the socket ends any pending receive. Since isRun is already false,
                // ReceiveEventArgs_Completed then returns without reconnecting.
                clientSocket.Close();
                clientSocket = null;
            }

            // The keep-alive timer is made again at the next successful connect.
            if (heartbeatTimer != null)
            {
                heartbeatTimer.Dispose();
                heartbeatTimer = null;
            }
        }

        /// <summary>
        /// Whether is connected with server.
        /// </summary>
        public bool connected
        {
            get
            {
                // Without a socket the answer is false. Otherwise it is Socket.Connected, which
                // reports the state as of the last I/O, not a live probe.
                if (clientSocket == null) return false;
                return clientSocket.Connected;
            }
        }
        #endregion

        #region receive event definition
        /// <summary>
        /// Delegate for receive data event.
        /// </summary>
        /// <param name="tid">相互通信标识</param>
        /// <param name="s"></param>
        public delegate void myReceiveDele(int tid, Stream s);
        /// <summary>
        /// Delegate for receive data with index event.
        /// </summary>
        /// <param name="tid"></param>
        /// <param name="s"></param>
        /// <param name="index"></param>
        public delegate void myReceiveDeleByIndex(int tid, Stream s, int index);

        /// <summary>
        /// Receive data event.
        /// </summary>
        public event myReceiveDele onReceived;
        /// <summary>
        /// Receive data with connection index event.
        /// </summary>
        public event myReceiveDeleByIndex onReceivedByIndex;
        #endregion

        /// <summary>
        /// Time of the last non-empty read, set in Receive_Completed. heartbeat_call measures
        /// idleness against it, so outgoing sends do not postpone a keep-alive.
        /// </summary>
        DateTime actTime = DateTime.Now;
        /// <summary>
        /// When true, send() hands sendBackData to another thread through delegate BeginInvoke and
        /// returns at once.
        /// </summary>
        bool _SendAsync = false;

        /// <summary>
        ///销毁TCP连接,释放？
        /// </summary>
        public void Dispose()
        {
            // disconnect runs first so that isRun is false before the receive args and the send
            // pool are released.
            disconnect();
            
            if (receiveArgs != null)
            {
                receiveArgs.Completed -= new EventHandler<SocketAsyncEventArgs>(ReceiveEventArgs_Completed);
                receiveArgs.Dispose();
                receiveArgs = null;
            }
            ClearSendPool();
        }

        /// <summary>
        /// Send data asynchronously or not
        /// </summary>
        public bool SendAsync
        {
            set
            {
                _SendAsync = value;
            }
            get
            {
                return _SendAsync;
            }
        }

        /// <summary>
        /// -1 means no index: data goes to onReceived and messages carry no prefix. Any value of 0
        /// or more routes data to onReceivedByIndex and is passed to onConnected.
        /// </summary>
        int index = -1;

        /// <summary>
        /// Current max thread count in TPC Client.
        /// </summary>
        public int MaxThread { get; private set; }

        #region connect
        string _serverip = null;
        int _port;

        AutoResetEvent connLock = new AutoResetEvent(true);

        /// <summary>
        /// TCP client construct
        /// </summary>
        /// <param name="serverIP"></param>
        /// <param name="serverPort"></param>
        /// <param name="receiveBufferSize"></param>
        public TCPClient(string serverIP, int serverPort, int receiveBufferSize)
        {
            Debug = false;
            // poolCount here is the field, which is still 200 because its initializer runs before
            // this body.
            init(serverIP, serverPort, receiveBufferSize, poolCount);
        }
        /// <summary>
        /// TCP client construct
        /// </summary>
        /// <param name="serverIP"></param>
        /// <param name="serverPort"></param>
        /// <param name="receiveBufferSize"></param>
        /// <param name="index">The index of client</param>
        /// <param name="poolCount">Pool count</param>
        public TCPClient(string serverIP, int serverPort, int receiveBufferSize, int index, int poolCount)
        {
            this.index = index;
            // The poolCount argument only presizes the pool's stack. CreateSendPool reads the
            // poolCount field to decide how many args to make.
            init(serverIP, serverPort, receiveBufferSize, poolCount);
        }
        /// <summary>
        /// TCP client construct
        /// </summary>
        /// <param name="serverIP"></param>
        /// <param name="serverPort"></param>
        /// <param name="receiveBufferSize"></param>
        /// <param name="index">The index of client</param>
        public TCPClient(string serverIP, int serverPort, int receiveBufferSize, int index)
        {
            this.index = index;
            init(serverIP, serverPort, receiveBufferSize, poolCount);
        }

        /// <summary>
        /// IPAddress.Parse throws on a host name or on malformed text, so serverIP must be a
        /// literal address, and the endpoint is fixed for the life of the client. bufferSize is set
        /// before CreateSendPool because it sizes every send buffer.
        /// </summary>
        private void init(string serverIP, int serverPort, int receiveBufferSize, int poolCount)
        {
            bufferSize = receiveBufferSize;
            _serverip = serverIP;
            _port = serverPort;
            IPEndPoint endpoint = new System.Net.IPEndPoint(IPAddress.Parse(serverIP), serverPort);
            remotEP = endpoint;

            receiveArgs = new SocketAsyncEventArgs();//异步接收事件参数对象
            sendPool = new SocketAsyncEventArgsPool(poolCount);

            // Each ReceiveAsync reads at most receiveBufferSize bytes. A larger frame is spread
            // over several reads and joined by the state machine in Receive_Completed.
            receiveArgs.SetBuffer(new byte[receiveBufferSize], 0, receiveBufferSize);//设置缓存
            // One token serves the client across all its connections. Its state is reset to
            // StateReceiveBegin at every successful connect.
            receiveArgs.UserToken = new ReceiveToken();//设置接收对象类型
            receiveArgs.Completed += new EventHandler<SocketAsyncEventArgs>(ReceiveEventArgs_Completed);
            
            CreateSendPool();
        }
        /// <summary>
        /// Reconnect to server.
        /// </summary>
        /// <returns></returns>
        public bool conn()
        {
			// An existing connection is torn down completely, including the heartbeat timer, and
			// the method waits half a second before dialing again.
			if(clientSocket!=null){
				disconnect();
				System.Threading.Thread.Sleep(500);
			}
			
            // The connect handler sets this handle on success, which releases the wait below.
            AutoResetEvent waitconnect = new AutoResetEvent(false);
            //实例化待链接客户端socket对象
            clientSocket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
            //初始化异步链接事件参数对象
            acceptEventArg = new SocketAsyncEventArgs();
            //链接服务端时间按参数对象，完成链接时触发onConnected回调
            acceptEventArg.UserToken = waitconnect;
            acceptEventArg.RemoteEndPoint = this.remotEP;
            acceptEventArg.Completed += new EventHandler<SocketAsyncEventArgs>(acceptEventArg_Completed);

			//链接服务端
            if (!clientSocket.ConnectAsync(acceptEventArg)) acceptEventArg_Completed(null, acceptEventArg);
            
			isRun = true;

			// conn() waits up to 3 seconds for the handler to signal. conn() can return true
			// before the receive loop starts, because the handler signals before calling
			// ReceiveAsync.
			if(waitconnect.WaitOne(3000)==true){//链接成功        
				return true;
			}else{//链接失败
				this.msg("Connect to server failed, connection is timeout.("+_serverip+":"+_port+")");
				try{
					// Returning false leaves isRun true and acceptEventArg in place, so the
					// handler's retry path may still go on reconnecting after this.
					clientSocket.Close();
				}catch{}
				return false;
			}
        }

        Timer heartbeatTimer = null;

        /// <summary>
        /// On success the handler raises onConnected on a new thread and releases conn(). It then
        /// resets the receive parser and starts the receive loop, creates the heartbeat timer if
        /// none exists, and detaches and disposes the connect args. Any other outcome goes to the
        /// retry path.
        /// </summary>
        private void acceptEventArg_Completed(object sender, SocketAsyncEventArgs e)
        {
            if (e.LastOperation == SocketAsyncOperation.Connect)
            {
                if (e.SocketError == SocketError.Success)
                {
                    // A separate thread keeps onConnected handlers off this completion thread.
                    // Those handlers may run before or after conn() returns.
                    ConnectSuccess();
                    if (index < 0) this.msg("Successfully connected to server."); else this.msg(index.ToString() + " Successfully connected to server.");
                    ((AutoResetEvent)e.UserToken).Set();

                    //从指定Socket句柄中获取数据，调用此方法后将触发receiveArgs_Completed回调
                    // A link that dropped in the middle of a frame leaves its state behind, so the
                    // new connection starts with a new frame.
                    ((ReceiveToken)receiveArgs.UserToken).state = ReceiveToken.StateReceiveBegin;
                    try{
                    if (!clientSocket.ReceiveAsync(receiveArgs)) Receive_Completed(receiveArgs);
                    }
                    catch(Exception ex)
                    {
                        this.msg("TCP Client error",ex.Message);
                        LogsRecord.write("ReceiveAsync failed",ex.ToString());   
                        // A receive that cannot be started is handled like a failed connect: the
                        // method waits and then dials again on a new socket.
                        goto erl;
                    
                    }
                    if (heartbeatTimer == null)
                    {
                        // Runs every 10 seconds. heartbeat_call sends only after 30 idle seconds,
                        // so a keep-alive goes out 30 to 40 seconds after the last receive.
                        heartbeatTimer = new Timer(new TimerCallback(heartbeat_call), null, 10000, 10000);
                    }
                    // acceptEventArg still points at these disposed args until the next disconnect
                    // or conn().
                    e.Completed -= new EventHandler<SocketAsyncEventArgs>(acceptEventArg_Completed);
                    e.Dispose();
                    return;
                }

                // Retry path: every 4 seconds a fresh socket attempts the connect again with the
                // same args, as long as isRun stays true and no later conn() has replaced the args.
                erl:

				
                System.Threading.Thread.Sleep(4000);
                
				if(isRun==true && e==acceptEventArg){
					this.msg("Failed to connect to the out server(" + _serverip + ":" + _port + "). Will reconnect.");
					try{
						clientSocket.Dispose();
					}catch{}
					clientSocket = null;
					clientSocket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);

					// The same args are reused with their RemoteEndPoint. A synchronous finish is
					// handled by calling this handler directly, as conn() does.
					if (!clientSocket.ConnectAsync(e)) acceptEventArg_Completed(sender, e);
                }
            }
            else
            {
                // These args are only used for Connect, so any other operation is only reported.
                this.msg("Unexpected process(acceptEventArg_Completed): " + e.LastOperation.ToString() + "|" + e.SocketError.ToString());
            }
        }

        /// <summary>
        /// A new thread is started for each successful connect.
        /// </summary>
        private void ConnectSuccess()
        {
            System.Threading.Thread thread = new Thread(RaiseOnConnectedEvent);
            thread.Start();
        }

        private void RaiseOnConnectedEvent()
        {
            if (onConnected != null) onConnected(clientSocket, index);
        }
        #endregion

        #region send pool
        /// <summary>
        /// true from conn() until disconnect. Every reconnect path (connect retry, receive error,
        /// zero-byte read, bad frame, failed send) checks it first, so no new attempt starts after
        /// disconnect.
        /// </summary>
        bool isRun = false;

        /// <summary>
        /// Send pool count
        /// </summary>
        int poolCount = 200;

        /// <summary>
        /// Create send pool.
        /// </summary>
        private void CreateSendPool()
        {
            // Adds poolCount args, each with a bufferSize buffer. It runs at construction and
            // again whenever a send finds the pool empty, so the pool grows by poolCount each time
            // every args is in flight.
            SocketAsyncEventArgs readWriteEventArg;
            for (int i = 0; i < poolCount; i++)
            {
                readWriteEventArg = new SocketAsyncEventArgs();
                readWriteEventArg.Completed += new EventHandler<SocketAsyncEventArgs>(SendEventArgs_Completed);
                readWriteEventArg.SetBuffer(new byte[bufferSize], 0, bufferSize);
                sendPool.Push(readWriteEventArg);
            }
        }

        /// <summary>
        /// Clear send pool.
        /// </summary>
        private void ClearSendPool()
        {
            // Only args sitting in the pool are disposed. Args whose send is still in flight are
            // not in the stack at this point.
            if (sendPool == null) return;

            SocketAsyncEventArgs d = sendPool.Pop();
            while (d != null)
            {
                d.Completed -= new EventHandler<SocketAsyncEventArgs>(SendEventArgs_Completed);
                d.Dispose();
                d = null;

                d = sendPool.Pop();
            }

            sendPool = null;
        }

        private void SendEventArgs_Completed(object sender, SocketAsyncEventArgs e)
        {
            // After disconnect the args are still returned so they can be disposed later by
            // ClearSendPool. After Dispose there is no pool, and the args are left to the collector.
            SocketAsyncEventArgsPool pool = sendPool;
            if (isRun == false) { if (pool != null) pool.Push(e); return; }

            // Args from any other operation go back to the pool and are logged without further
            // processing.
            if (e.LastOperation != SocketAsyncOperation.Send) { sendPool.Push(e); this.msg("Unknown operation: " + e.LastOperation.ToString() + "|" + e.SocketError.ToString()); LogsRecord.write("ErrorOperation", "Unknown operation: " + e.LastOperation.ToString() + "|" + e.SocketError.ToString()); return; }
            
            processSendPublic(e);
        }
        
        /// <summary>
        /// Called from a send completion or directly by sendBackData when SendAsync finishes
        /// synchronously. On a failed send it may run conn() on this thread, which blocks for the
        /// 1-second pause plus the connect wait. The args always go back to the pool at the end.
        /// </summary>
        private void processSendPublic(SocketAsyncEventArgs e)
        {
            if (e.SocketError != System.Net.Sockets.SocketError.Success)
            {
                this.msg("Send data failed. " + e.SocketError.ToString());
                
                if (isRun)
                {
                    this.msg("Reconnect to the server.");
                    System.Threading.Thread.Sleep(1000);
                    // A failed send is treated as a lost link and triggers a reconnect, unless the
                    // link it was sent on has been replaced already. The args are still returned to
                    // the pool afterwards.
                    if (e.UserToken == clientSocket) conn();
                }
            }
            else
            {
                // A successful send needs no further work here apart from the optional Debug
                // message.
                if (Debug) this.msg("Send data successfully.");
            }

            sendPool.Push(e);
        }
        #endregion

        #region receive args
        /// <summary>
        /// Size of the receive buffer and of each newly created send buffer.
        /// </summary>
        int bufferSize { get; set; }
        SocketAsyncEventArgs receiveArgs;

        /// <summary>
        /// Entry point for receives that complete asynchronously. Success goes to
        /// Receive_Completed, which posts the next receive itself. Returning early ends the loop,
        /// because no new ReceiveAsync is posted. An error, including the abort caused by closing
        /// the socket, waits 1 second and reconnects only while isRun is true.
        /// </summary>
        private void ReceiveEventArgs_Completed(object sender, SocketAsyncEventArgs e)
        {
            if (isRun == false) { this.msg("Received data, but TCP Client has been stopped, so don't process."); return; }

            if (e.LastOperation != SocketAsyncOperation.Receive) { this.msg("Unexpected process(ReceiveEventArgs_Completed): " + e.LastOperation.ToString() + "|" + e.SocketError.ToString()); return; }
			
            if (e.SocketError == SocketError.Success)
            {
                Receive_Completed(e);
            }
            else
            {
                System.Threading.Thread.Sleep(1000);
				
				if(isRun==true){
					this.msg("Receive error(" + e.SocketError.ToString() + "). Will reconnect.");
					conn();
				}
            }
        }
        #endregion

        #region send
        /// <summary>
        /// The stream is disposed once its data is copied, because this overload sends with
        /// DisposeIt true.
        /// </summary>
        public void send(Stream s, int tid)
        {
            if (_SendAsync == true)
            {
                sendDelegate s1 = new sendDelegate(this.sendBackData);
                s1.BeginInvoke(s, tid, null, null);
            }
            else
            {
                sendBackData(s, tid);
            }
        }

        /// <summary>
        /// With DisposeIt false the stream stays open and is rewound to position 0 after copying,
        /// so the caller can reuse it.
        /// </summary>
        public void send(Stream s, int tid, bool DisposeIt)
        {
            if (_SendAsync == true)
            {
                sendDisposeDelegate s1 = new sendDisposeDelegate(this.sendBackData);
                s1.BeginInvoke(s, tid, DisposeIt, null, null);
            }
            else
            {
                sendBackData(s, tid, DisposeIt);
            }
        }

        /// <summary>
        /// Always sends on the caller's thread, whatever SendAsync is set to, and disposes the
        /// stream.
        /// </summary>
        public void sendSync(Stream s, int tid)
        {
            sendBackData(s, tid);
        }

        SocketAsyncEventArgsPool sendPool;

        /// <summary>
        /// Starts signalled and guards building a frame and starting SendAsync. A second sender
        /// waits at most one second on it and then proceeds anyway.
        /// </summary>
        AutoResetEvent sendLock = new AutoResetEvent(true);

        delegate void sendDelegate(Stream s, int tid);
        delegate void sendDisposeDelegate(Stream s, int tid, bool disposeIt);

        void sendBackData(Stream s, int tid)
        {
            sendBackData(s, tid, true);
        }


        /// <summary>
        /// Builds the frame in a pooled buffer: bytes 0 to 3 hold the tid, bytes 4 to 7 the length,
        /// then the payload. For example, a 5-byte stream with tid 7 gives a 13-byte send whose
        /// header is 07 00 00 00 05 00 00 00 on a little-endian machine.
        /// </summary>
        void sendBackData(Stream s, int tid, bool DisposeIt)
        {
            sendLock.WaitOne(1000);

            // Returns early and releases the guard. The stream is not disposed on this path.
            if (s == null || s.CanRead == false) { this.msg("Send failed, stream is null. (tid: " + tid.ToString() + ")"); sendLock.Set(); return; }


            if (Debug) this.msg("Start send data(" + clientSocket.RemoteEndPoint.ToString() + "), tid: " + tid.ToString() + "; len: " + s.Length.ToString());

            s.Position = 0;

            SocketAsyncEventArgs e = sendPool.Pop();
            // When the pool is empty, CreateSendPool adds another poolCount args before the method
            // gives up.
            if (e == null) { this.msg("Send data failed, send pool is full. recreate pool."); CreateSendPool(); e = sendPool.Pop(); if (e == null) { this.msg("Send data failed, send pool is full(Just created)."); sendLock.Set(); return; } }

            // If the buffer is too small for the header plus the payload, a buffer of exactly that
            // size replaces it, and the args keep it when returned. For example, with bufferSize
            // 1024, a 2000-byte stream gets a 2008-byte buffer.
            if (e.Buffer.Length < s.Length + 8) e.SetBuffer(new byte[s.Length + 8], 0, 0);

            BitConverter.GetBytes(tid).CopyTo(e.Buffer, 0);
            BitConverter.GetBytes((int)s.Length).CopyTo(e.Buffer, 4);
            // n starts at 1 so that the loop runs. The loop reads until Length bytes are copied or
            // Read returns 0.
            for (int got = 0, n = 1; n > 0 && got < s.Length; got += n) n = s.Read(e.Buffer, 8 + got, (int)s.Length - got);

            // Offset 0 and a count of header plus payload make SendAsync send exactly one frame.
            e.SetBuffer(0, (int)s.Length + 8);
            // Records the socket this send went out on. processSendPublic compares it with
            // clientSocket before reconnecting.
            e.UserToken = clientSocket;
            try
            {
                // A synchronous finish is processed inline. That may reconnect on this thread
                // while the guard is still held.
                if (!clientSocket.SendAsync(e)) processSendPublic(e);
            }
            catch (Exception se)
            {
                this.msg("Send data failed(" + se.Message + "), tid: " + tid.ToString());
                // An exception from SendAsync, for example on a closed socket, returns the args to
                // the pool without reconnecting.
                sendPool.Push(e);
            }

            sendLock.Set();

            if (DisposeIt == true)
            {
                s.Close();
                s.Dispose();
            }
            else
            {
                s.Position = 0;
            }
        }
        #endregion

        #region receive
        /// <summary>
        /// Frame parser driven by token.state. Begin expects a header. Head is collecting a split
        /// header. Data is waiting for leftLen more payload bytes. End delivers a frame. More means
        /// a frame ended inside this read and the rest of the bytes start the next frame. Example:
        /// a 20-byte read holding header (tid 3, length 5), 5 payload bytes and 7 bytes of the next
        /// frame. The parser delivers tid 3, then stores those 7 bytes in head with headLeftLen 1,
        /// and the next read completes that header.
        /// </summary>
        void Receive_Completed(SocketAsyncEventArgs e)
        {
            // Zero bytes means the peer closed the connection. The loop on this socket ends here,
            // since no new receive is posted, and conn() starts a fresh one.
            if (e.BytesTransferred == 0)
            {
                this.msg("Failed to connect to the out server(" + _serverip + ":" + _port + "). Will reconnect(2).");
				System.Threading.Thread.Sleep(1000);
				
				if(isRun==true)conn();
                return;
            }

            // Any non-empty read counts as activity, keep-alive frames included.
            actTime = DateTime.Now;

            ReceiveToken token = (ReceiveToken)e.UserToken;
            int thisDataOffset = e.Offset;
            int length = e.BytesTransferred;
            if (Debug) this.msg("Received data length: " + length.ToString());

            switch (token.state)
            {
                case ReceiveToken.StateReceiveHead:
                    {
                        int headLeftLen = token.headLeftLen;
                        // Still not the whole header: these bytes are kept too and the rest is
                        // awaited, so a header may arrive over any number of receives.
                        if (length < headLeftLen)
                        {
                            // Partial bytes land after those already held. For example, with
                            // headLeftLen 3 the header has 5 bytes, so new bytes start at head[5].
                            for (int i = 0; i < length; i++) token.head[(8 - headLeftLen) + i] = e.Buffer[e.Offset + i];
                            token.headLeftLen = (short)(headLeftLen - length);
                            break;
                        }

                        // The bytes that complete the header are skipped, so the payload starts
                        // right after them in this read.
                        thisDataOffset += headLeftLen;
                        length -= headLeftLen;
                        for (short i = 0; i < headLeftLen;i++ )
                        {
                            token.head[(8-headLeftLen)+i] = e.Buffer[e.Offset + i];
                        }
                        

                        token.state = ReceiveToken.StateReceiveData;
                        token.tid = BitConverter.ToInt32(token.head, 0);
                        token.leftLen = BitConverter.ToInt32(token.head, 4);

                        if (Debug) this.msg("Starting process data, Tid: " + token.tid.ToString() + "; len: " + token.leftLen.ToString());

                        // Here both tid and length are checked. A tid outside -1000 to
                        // Int32.MaxValue-10, or a length outside 0 to 50,000,000, is treated as a
                        // broken stream.
                        if (!(token.tid <= Int32.MaxValue - 10 && token.tid >= -1000 && token.leftLen <= 50000000 && token.leftLen >= 0))
                        {
                            receiveError(e, ("Error tid(2): " + token.tid.ToString() + ",leftLen: " + token.leftLen.ToString() + ")"));
                            return;
                        }
                        goto case ReceiveToken.StateReceiveData;
                    }
                // Each frame gets a new MemoryStream. It is handed to the listener and never
                // reused.
                case ReceiveToken.StateReceiveBegin:    
                    {
                        token.stream = new MemoryStream();
                        // With fewer than 8 bytes, the partial header is kept in head and
                        // headLeftLen records how many bytes are still missing.
                        if (length < 8)
                        {
                            token.headLeftLen = ((short)(8-length));
                            for (int i = 0; i < length;i++ )
                            {
                                token.head[i] = e.Buffer[thisDataOffset+i];
                            }
                            token.state = ReceiveToken.StateReceiveHead;
                            break;
                        }
                        token.tid = BitConverter.ToInt32(e.Buffer, thisDataOffset);
                        token.leftLen = BitConverter.ToInt32(e.Buffer, thisDataOffset + 4);
                        if (Debug) this.msg("Starting process data 0, Tid: " + token.tid.ToString() + "; len: " + token.leftLen.ToString());

                        // Only the length is checked on this path. A negative length or one over
                        // 50,000,000 drops the connection and reconnects.
                        if (!(token.leftLen <= 50000000 && token.leftLen >= 0))
                        {
                            receiveError(e, ("Error tid(0): " + token.tid.ToString() + ",leftLen: " + token.leftLen.ToString() + ")"));
                            return;
                        }

                        thisDataOffset += 8;
                        length -= 8;
                        goto case ReceiveToken.StateReceiveData;
                    }
                case ReceiveToken.StateReceiveData:
                    {
                        // The state goes back to Begin before End, so End finishes the frame
                        // instead of looping.
                        if (length == token.leftLen)//一次性接收了整个数据
                        {
                            token.state = ReceiveToken.StateReceiveBegin;
                            token.stream.Write(e.Buffer, thisDataOffset, length);
                            goto case ReceiveToken.StateReceiveEnd;
                        }
                        else
                            if (length < token.leftLen)
                            {
                                // The frame continues into the next read, and leftLen shrinks by
                                // the bytes just written.
                                token.state = ReceiveToken.StateReceiveData;
                                token.stream.Write(e.Buffer, thisDataOffset, length);

                                token.leftLen -= length;
                                if (!(token.leftLen <= 50000000 && token.leftLen >= 0))
                                {
                                    receiveError(e, ("Error tid(1): " + token.tid.ToString() + ",leftLen: " + token.leftLen.ToString() + ")"));
                                    return;
                                }

                            }
                            else
                            {
                                // Only leftLen bytes belong to this frame. The offset moves past
                                // them, and More makes End parse the rest as a new frame. A
                                // zero-length frame followed by other bytes takes this path and
                                // writes nothing.
                                token.state = ReceiveToken.StateReceiveMore;

                                try
                                {
                                    token.stream.Write(e.Buffer, thisDataOffset, token.leftLen);
                                }
                                catch (Exception te)
                                {
                                    receiveError(e, te.Message);
                                    return;
                                }

                                thisDataOffset += token.leftLen;
                                length -= token.leftLen;

                                goto case ReceiveToken.StateReceiveEnd;
                            }
                        break;
                    }
                case ReceiveToken.StateReceiveEnd:
                    {
                        // Rewinding lets the listener read the payload from the start.
                        token.stream.Position = 0;
                        received(token.tid, token.stream);

                        // After More at least one byte is always left, because this branch needs
                        // length to be greater than leftLen.
                        if (token.state == ReceiveToken.StateReceiveMore) goto case ReceiveToken.StateReceiveBegin;
                        token.state = ReceiveToken.StateReceiveBegin;

                        break;
                    }
                default:
                    {
                        break;
                    }
            }

            // ReceiveAsync returns false when it finishes synchronously. In that case no Completed
            // event fires, so the result is handled here by recursion. An exception means the
            // socket was closed or replaced, so this receive loop ends.
            bool willRaiseEvent = false;
            try
            {
                willRaiseEvent = clientSocket.ReceiveAsync(e);
            }
            catch
            {
                return;
            }
            if (willRaiseEvent == false) Receive_Completed(e);
        }

        /// <summary>
        /// Closes the socket, waits 1 second and reconnects while isRun is true. The caller returns
        /// without posting another receive, so the new connection restarts the loop. e.UserToken
        /// here is the ReceiveToken.
        /// </summary>
        private void receiveError(SocketAsyncEventArgs e, string result)
        {

            clientSocket.Close();
            this.msg("TCPClientError", "(" + e.UserToken.ToString() + ")" + "lost connection(" + result + "), will reconnect.");
            LogsRecord.write("TcpClientReceiveError", result);
            System.Threading.Thread.Sleep(1000);
            if (isRun == true) conn();
        }

        private void received(int tid,Stream s)
        {
            // A tid of -8 marks a keep-alive frame. It is used by heartbeat_call and is never
            // passed to listeners.
            if (tid == -8)
            {
                if (Debug) this.msg("Received heart bet data.");
                s.Dispose();
                return;
            }
            
            // With ReceiveAsync true (the default), a pool thread delivers the frame and the
            // parser moves on at once, and listener exceptions are not caught here. The
            // synchronous path logs listener exceptions so that the receive loop keeps running. In
            // both paths the stream is not disposed here.
            if (ReceiveAsync == true)
            {
                myReceiveDele s1 = new myReceiveDele(this.receivedEvent);
                s1.BeginInvoke(tid, s, null, null);
            }
            else
            {
                try
                {
                    receivedEvent(tid, s);
                }
                catch (Exception e)
                {
                    LogsRecord.write("TCPClient_UnhandleError", e.ToString());
                }
            }
        }

        /// <summary>
        /// index decides which event fires. Only one of onReceived and onReceivedByIndex is raised
        /// for a given client.
        /// </summary>
        private void receivedEvent(int tid, Stream s)
        {
            if (index < 0)
            {
                if (onReceived != null) onReceived(tid, s);
            }
            else
            {
                if (onReceivedByIndex != null) onReceivedByIndex(tid, s, index);
            }
        }
        #endregion

        #region Property
        /// <summary>
        /// Chooses how received() delivers frames to listeners.
        /// </summary>
        bool _ReceiveAsync = true;

        public bool ReceiveAsync
        {
            set
            {
                _ReceiveAsync = value;
            }
            get
            {
                return _ReceiveAsync;
            }
        }

        public string ServerIP
        {
            // Returns the address text exactly as passed to the constructor.
            get { return _serverip; }
        }

        /// <summary>
        /// Runs on a timer thread. It sends an empty stream with tid -8, which becomes an 8-byte
        /// frame with length 0. The frame goes through send(), so the SendAsync setting applies and
        /// the stream is disposed afterwards.
        /// </summary>
        private void heartbeat_call(object sender)
        {
            DateTime nowt = DateTime.Now;
            TimeSpan ts = nowt.Subtract(actTime);
            if (ts.TotalSeconds < 30) return;
            // No keep-alive is sent without a live socket. A later successful connect resumes
            // sending.
            if (connected == false) return;
            this.send(new MemoryStream(), -8);
        }

        /// <summary>
        /// Number of idle args in the pool right now, not the configured pool size.
        /// </summary>
        public int sendPoolCount { get { return sendPool.Count; } }

        /// <summary>
        /// Send pool count
        /// </summary>
        public int SendPoolCount { set { poolCount = value; } get { return poolCount; } }

        /// <summary>
        /// Send pool count
        /// </summary>
        public int setSendPoolCount { set { poolCount = value; } }

        /// <summary>
        /// Open debug or not
        /// </summary>
        public bool Debug { set; get; }
        #endregion
    }

    /// <summary>
    /// 用户传输控制校验
    /// </summary>
	class ReceiveToken
	{
        /// <summary>
        /// Payload of the frame being read. It is replaced at each Begin.
        /// </summary>
        internal System.IO.Stream stream;
        internal int tid = 0;
        /// <summary>
        /// Payload bytes still expected for the current frame.
        /// </summary>
        internal int leftLen = 0;

        /// <summary>
        /// Starts as StateReceiveBegin and is reset to it at every successful connect.
        /// </summary>
        internal short state = 0;
        /// <summary>
        /// Header bytes still missing while the state is StateReceiveHead.
        /// </summary>
        internal short headLeftLen = 0;
        /// <summary>
        /// Collects a split header: the tid in bytes 0 to 3 and the length in bytes 4 to 7.
        /// </summary>
        internal byte[] head = new byte[8];

        internal const short StateReceiveHead = 5;
        internal const short StateReceiveBegin = 0;
        internal const short StateReceiveData = 1;
        /// <summary>
        /// End is never stored in state. It is only a jump target within one call of
        /// Receive_Completed.
        /// </summary>
        internal const short StateReceiveEnd = 100;
        /// <summary>
        /// Set in the Data case when a read holds more than the current frame, and read in End to
        /// go on parsing the next frame.
        /// </summary>
        internal const short StateReceiveMore = 101;
	}
}
