/*
 * Accepts TCP clients on one port and cuts each client's byte stream into frames: a 4-byte tid, a
 * 4-byte payload length, then the payload. Each complete frame is handed to receiveEvent, except
 * tid -8, which is echoed straight back. Receive and send operations use SocketAsyncEventArgs
 * taken from two singlePool queues. Each receive args carries an InnerToken that keeps the client
 * socket and any partial frame between completions. Accept, receive and send completions post the
 * next operation themselves and may run inline when the socket finishes at once. Callers set
 * properties, call init to build the pools and then call Listen; an optional firewall object (DFP)
 * filters, records and blacklists client addresses.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Net.Sockets;
using System.Net;
using System.IO;
using System.Threading;
using CommunalClass;
using System.Collections;
using System.Diagnostics;
using System.Text.RegularExpressions;

namespace DordaTec
{
    /// <summary>
    /// TCP服务器
    /// </summary>
    public class TCPServer : MessageProc, IDisposable
    {
        /// <summary>
        /// 收到事件
        /// </summary>
        /// <param name="tid"></param>
        /// <param name="data"></param>
        /// <param name="s"></param>
        private delegate void receiveDataDele(int tid, Stream data, Socket s);

        /// <summary>
        /// 公共的缓存池
        /// </summary>
        private BufferManager bufferManager;
        /// <summary>
        /// Recevie 专用的Args池
        /// </summary>
        private singlePool ReceiveArgs;
        /// <summary>
        /// 通讯用的Arg
        /// </summary>
        private SocketAsyncEventArgs ListenArgs;
        /// <summary>
        /// 发送专用的Args池
        /// </summary>
        private singlePool SendArgs;
        /// <summary>
        /// 控制接收的线程
        /// </summary>
        private Semaphore revLock;
        /// <summary>
        /// Limits open connections when _limitConnCount &gt; 0. StartAccept takes one permit before
        /// each accept. The accept-time rejections, the receive-failure branch and
        /// CloseClientSocket each give one back.
        /// </summary>
        private Semaphore semaphore;

        /// <summary>
        /// 当前的连接数
        /// </summary>
        private int _nowConnections = 0;
        /// <summary>
        /// 当前的连接数
        /// </summary>
        private int nowConnections
        {
            // The setter never stores value. Callers first change _nowConnections with Interlocked
            // and then assign the result here, only so that onClientCountChanged is raised with
            // the new count.
            get { return _nowConnections; }
            set
            {
                if (_onClientCountChanged != null)
                    _onClientCountChanged(value);
            }
        }

        /// <summary>
        /// 最大的线程数
        /// </summary>
        private int maxThread = 100;
        /// <summary>
        /// Backing delegate for onSendError. It is raised with the tid of a frame whose SendAsync
        /// threw or completed with a socket error.
        /// </summary>
        private deSendError _onSendError;
        public delegate void deSendError(int tid);
        /// <summary>
        /// 发送错误
        /// </summary>
        public event deSendError onSendError
        {
            // Subscribes without a lock: it builds the combined delegate from a snapshot and swaps
            // it in only if the field still holds that snapshot. Otherwise it retries with the
            // newer value, so concurrent subscribers do not overwrite each other.
            add
            {
                deSendError _Event = _onSendError;
                deSendError nEvent;
                do
                {
                    nEvent = _Event;
                    deSendError n = (deSendError)Delegate.Combine(nEvent, value);
                    _Event = System.Threading.Interlocked.CompareExchange<deSendError>(ref _onSendError, n, nEvent);
                } while (_Event != nEvent);
            }
            // Same compare-and-swap retry as add, using Delegate.Remove on the latest snapshot.
            remove
            {
                deSendError _Event = _onSendError;
                deSendError nEvent;
                do
                {
                    nEvent = _Event;
                    deSendError n = (deSendError)Delegate.Remove(nEvent, value);
                    _Event = System.Threading.Interlocked.CompareExchange<deSendError>(ref _onSendError, n, nEvent);
                } while (_Event != nEvent);
            }
        }

        /// <summary>
        /// 服务器的监听
        /// </summary>
        private Socket socket;

        /// <summary>
        /// 是否异步处理收到的数据
        /// </summary>
        private bool _receiveAsync = true;

        /// <summary>
        /// Backing delegate for connedEvent. It is raised with the client socket after the first
        /// ReceiveAsync on that socket has been posted, and before the connected message is logged.
        /// </summary>
        private deConnedEvent _connedEvent;
        /// <summary>
        /// 收到连接的委托
        /// </summary>
        /// <param name="socket"></param>
        public delegate void deConnedEvent(Socket socket);
        /// <summary>
        /// 连接事件
        /// </summary>
        public event deConnedEvent connedEvent
        {
            // Same lock-free compare-and-swap subscription loop as onSendError.
            add
            {
                deConnedEvent _Event = _connedEvent;
                deConnedEvent nEvent;
                do
                {
                    nEvent = _Event;
                    deConnedEvent n = (deConnedEvent)Delegate.Combine(nEvent, value);
                    _Event = System.Threading.Interlocked.CompareExchange<deConnedEvent>(ref _connedEvent, n, nEvent);
                } while (_Event != nEvent);
            }
            remove
            {
                deConnedEvent _Event = _connedEvent;
                deConnedEvent nEvent;
                do
                {
                    nEvent = _Event;
                    deConnedEvent n = (deConnedEvent)Delegate.Remove(nEvent, value);
                    _Event = System.Threading.Interlocked.CompareExchange<deConnedEvent>(ref _connedEvent, n, nEvent);
                } while (_Event != nEvent);
            }
        }

        /// <summary>
        /// Backing delegate for receiveEvent. It gets the tid, the assembled payload rewound to
        /// position 0 and the client socket; when _receiveAsync is true it runs on a new thread for
        /// each frame.
        /// </summary>
        private deReceiveEvent _receiveEvent;
        /// <summary>
        /// 收到信息的委托
        /// </summary>
        public delegate void deReceiveEvent(int tid, Stream s, Socket client);
        /// <summary>
        /// 收到数据的事件
        /// </summary>
        public event deReceiveEvent receiveEvent
        {
            // Same lock-free compare-and-swap subscription loop as onSendError.
            add
            {
                deReceiveEvent _Event = _receiveEvent;
                deReceiveEvent nEvent;
                do
                {
                    nEvent = _Event;
                    deReceiveEvent n = (deReceiveEvent)Delegate.Combine(nEvent, value);
                    _Event = System.Threading.Interlocked.CompareExchange<deReceiveEvent>(ref _receiveEvent, n, nEvent);
                } while (_Event != nEvent);
            }
            remove
            {
                deReceiveEvent _Event = _receiveEvent;
                deReceiveEvent nEvent;
                do
                {
                    nEvent = _Event;
                    deReceiveEvent n = (deReceiveEvent)Delegate.Remove(nEvent, value);
                    _Event = System.Threading.Interlocked.CompareExchange<deReceiveEvent>(ref _receiveEvent, n, nEvent);
                } while (_Event != nEvent);
            }
        }
        /// <summary>
        /// Supplies the fixed type name TCPServer to the MessageProc base.
        /// </summary>
        protected override string msgType()
        {
            return "TCPServer";
        }
        /// <summary>
        /// 客户端连接数变化时的委托
        /// </summary>
        /// <param name="nowCount">当前连接数</param>
        public delegate void deClientCountChanged(int nowCount);

        /// <summary>
        /// Invoked through the nowConnections setter each time a connection is counted in or out.
        /// </summary>
        private deClientCountChanged _onClientCountChanged;
        /// <summary>
        /// 客户端连接数变化的事件
        /// </summary>
        public event deClientCountChanged onClientCountChanged
        {
            // Same lock-free compare-and-swap subscription loop as onSendError.
            add
            {
                deClientCountChanged _Event = _onClientCountChanged;
                deClientCountChanged nEvent;
                do
                {
                    nEvent = _Event;
                    deClientCountChanged n = (deClientCountChanged)Delegate.Combine(nEvent, value);
                    _Event = System.Threading.Interlocked.CompareExchange<deClientCountChanged>(ref _onClientCountChanged, n, nEvent);
                } while (_Event != nEvent);
            }
            remove
            {
                deClientCountChanged _Event = _onClientCountChanged;
                deClientCountChanged nEvent;
                do
                {
                    nEvent = _Event;
                    deClientCountChanged n = (deClientCountChanged)Delegate.Remove(nEvent, value);
                    _Event = System.Threading.Interlocked.CompareExchange<deClientCountChanged>(ref _onClientCountChanged, n, nEvent);
                } while (_Event != nEvent);
            }
        }
        /// <summary>
        /// 空构造
        /// </summary>
        public TCPServer()
        {
            // Every other field keeps its initializer. revLock therefore stays null until
            // MaxThread is set or StartAccept sets it to 100.
            Debug = false;
        }
        /// <summary>
        /// 构造
        /// </summary>
        /// <param name="port"></param>
        /// <param name="maxThread"></param>
        /// <param name="bufferSize"></param>
        public TCPServer(ushort port, int maxThread, int bufferSize)
        {
            Debug = false;
            _port = port;
            // The maxThread argument sizes both args pools (through _capacity) and the revLock
            // semaphore. The maxThread field itself keeps its default of 100.
            _capacity = maxThread;
            _bufferSize = bufferSize;
            //设置线程限制
            revLock = new Semaphore(maxThread, maxThread);
        }
        /// <summary>
        /// 校验类库过期
        /// </summary>
        /// <returns></returns>
        private bool checkExpires()
        {
            // Returns false once the local clock passes a fixed cutoff; Listen then returns false
            // without binding.
            if (DateTime.Now > new DateTime(2013, 6, 6))
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// 服务启动初始化SocketAsynceventArgs
        /// </summary>
        public void init()
        {
            // Builds a new receive pool. When init runs again from ListenArgs_Completed, args
            // still held by live connections are not in it; CloseClientSocket and the
            // receive-failure branch push them into this new pool later.
            ReceiveArgs = new singlePool(_capacity);
            bufferManager = new BufferManager(_capacity * 8192, 8192);
            bufferManager.InitBuffer();

            // A single accept args serves all accepts; StartAccept clears its AcceptSocket before
            // each reuse.
            ListenArgs = new SocketAsyncEventArgs();
            ListenArgs.Completed += new EventHandler<SocketAsyncEventArgs>(ListenArgs_Completed);
            SocketAsyncEventArgs arg;
            for (int i = 0; i < _capacity; i++)
            {
                arg = new SocketAsyncEventArgs();
                // Each receive args gets its own _bufferSize array and a fresh InnerToken, and is
                // then passed to bufferManager.SetBuffer before entering the pool.
                arg.SetBuffer(new byte[_bufferSize], 0, _bufferSize);
                arg.UserToken = new InnerToken();
                arg.Completed += new EventHandler<SocketAsyncEventArgs>(ReceiveArgs_Completed);
                bufferManager.SetBuffer(arg);
                ReceiveArgs.Push(arg);
            }
            // The send pool is rebuilt as well, so a re-init replaces both queues.
            addArgsToSendPool();
            //接收池用完时会再次init，已有连接仍占着许可，不能换成新的信号量
            if (_limitConnCount > 0 && semaphore == null)
                semaphore = new Semaphore(_limitConnCount, _limitConnCount);
        }
        /// <summary>
        /// 服务启动初始化SendArgs
        /// </summary>
        private void addArgsToSendPool()
        {
            // Replaces SendArgs with a new queue of _capacity args. Args still in flight are
            // pushed, in SendArgs_Completed, into whichever queue SendArgs refers to when they
            // finish.
            SendArgs = new singlePool(_capacity);
            for (int i = 0; i < _capacity; i++)
            {
                SocketAsyncEventArgs arg = new SocketAsyncEventArgs();
                arg.Completed += new EventHandler<SocketAsyncEventArgs>(SendArgs_Completed);
                SendArgs.Push(arg);
            }
        }
        /// <summary>
        /// 监听连接Socket
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void ListenArgs_Completed(object sender, SocketAsyncEventArgs e)
        {
            // A failed accept is only logged and accepting is re-armed; AcceptSocket is not
            // touched and no permit is released here.
            if (e.SocketError != System.Net.Sockets.SocketError.Success)
            {
                msg("Listen err, " + e.LastOperation + ": " + e.SocketError);
                StartAccept();
                return;
            }

            String whiteListClientIPandPort, whiteListClientIP;

            {
                // If RemoteEndPoint throws, the socket is treated as gone. It is closed, its
                // connection permit is returned and accepting resumes.
                whiteListClientIPandPort = "";
                try
                {
                    whiteListClientIPandPort = e.AcceptSocket.RemoteEndPoint.ToString();
                }
                catch
                {
                    try
                    {
                        e.AcceptSocket.Close();
                        e.AcceptSocket.Dispose();
                    }
                    catch { }
                    if (_limitConnCount > 0)
                        semaphore.Release();
                    StartAccept();
                    return;
                }

                if (_limitIP.IndexOf("0.0.0.0") == -1)
                {
                    whiteListClientIP = whiteListClientIPandPort.Split(':')[0];

                    //整个地址相符才允许，"10.0.0.1" 不匹配 "10.0.0.12"
                    if (!Regex.IsMatch(_limitIP, "(?<![0-9.])" + Regex.Escape(whiteListClientIP) + "(?![0-9.])"))
                    {
                        msg("Rejected connection: " + whiteListClientIP + " (Allow: " + _limitIP + ")");
                        e.AcceptSocket.Close();
                        if (_limitConnCount > 0)
                            semaphore.Release();
                        StartAccept();
                        return;
                    }
                }

                // When DFP.checkIP returns false for the address, the socket is closed without a
                // log line, the permit is returned and accepting resumes.
                if (!DFP.checkIP(whiteListClientIPandPort.Split(':')[0]))
                {
                    try
                    {
                        e.AcceptSocket.Close();
                        e.AcceptSocket.Dispose();
                    }
                    catch { }
                    if (_limitConnCount > 0)
                        semaphore.Release();
                    StartAccept();
                    return;
                }

            }
            //把监听到的连接分配给一个Socket
            SocketAsyncEventArgs arg = ReceiveArgs.Pop();
            // Loops until a receive args is free. When fewer than 10 are queued, including none,
            // init rebuilds the pools with _capacity fresh args before the next Pop.
            while (arg == null)
            {
                LogsRecord.write("TCPPoolNotice", "ReceiveArgs.Pop() is null, ReceiveArgs.Count: " + ReceiveArgs.Count);
                if (ReceiveArgs.Count < 10)
                {
                    init();
                }
                arg = ReceiveArgs.Pop();
            }
            Socket s = e.AcceptSocket;

            ((InnerToken)arg.UserToken).socket = s;
            ((InnerToken)arg.UserToken).autoReset = new AutoResetEvent(false);
            //上一个客户端可能在收一半时断开，新连接从头开始收
            ((InnerToken)arg.UserToken).state = 0;
            // The count is raised before the null check below. The s == null path therefore goes
            // through CloseClientSocket, which lowers it again and returns the permit.
            nowConnections = Interlocked.Increment(ref _nowConnections);
            bool willRaiseEvent = false;
            try
            {
                if (s == null)
                {
                    CloseClientSocket(arg);
                    StartAccept();
                    return;
                }
                // If ReceiveAsync completes synchronously, the first data is processed right here,
                // before connedEvent fires.
                willRaiseEvent = s.ReceiveAsync(arg);
                if (!willRaiseEvent)
                {
                    ReceiveArgs_Completed(null, arg);
                }
                if (_connedEvent != null) _connedEvent(s);
                msg("Client " + whiteListClientIPandPort + " connected.");
            }
            catch
            {
                // An exception from posting the receive or from a connedEvent handler closes the
                // client and returns its args to the pool.
                CloseClientSocket(arg);
                //开启侦听
                StartAccept();
                return;
            }

            //开启侦听
            StartAccept();

            //无活动超时处理
            if (EnabledFirewall)
            {
                // This runs on the accept completion thread after the next accept has been posted.
                // It waits up to _bvBlankTimeOut ms for ReceiveArgs_Completed to signal data. If
                // nothing arrives, the address is recorded with DFP value 2 and the socket is shut
                // down and closed.
                if (_bvBlankTimeOut > 0)
                    if (!((InnerToken)arg.UserToken).autoReset.WaitOne(_bvBlankTimeOut))
                    {
                        DFP.addRecord(whiteListClientIPandPort.Split(':')[0], 2);
                        try
                        {
                            ((InnerToken)arg.UserToken).socket.Shutdown(SocketShutdown.Both);
                            ((InnerToken)arg.UserToken).socket.Close();
                        }
                        catch { }
                    }
            }
        }

        /// <summary>
        /// 接收数据（分块数据的处理）
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void ReceiveArgs_Completed(object sender, SocketAsyncEventArgs e)
        {
            int len = e.BytesTransferred;
            if (Debug) msg("Received data length: " + len);

            // A zero-byte or failed completion means the client closed or the socket errored; the
            // else branch handles both.
            if (e.SocketError == SocketError.Success && e.BytesTransferred > 0)
            {
                InnerToken token = (InnerToken)e.UserToken;
                Socket s = token.socket;
                try
                {
                    // Tells the inactivity wait in ListenArgs_Completed that this connection has
                    // sent data.
                    token.autoReset.Set();
                }
                catch { }

                // offset and len describe the unread part of e.Buffer and move forward as frames
                // are cut from it.
                int offset = e.Offset;
                bool processing = true;
                bool needHead = false;
                // State 0 expects a fresh 8-byte header, 1 continues a payload and 5 finishes a
                // header split across receives. Any other value skips parsing but still posts the
                // next receive.
                switch (token.state)
                {
                    case 0:
                        needHead = true;
                        break;
                    case 1:
                        needHead = false;
                        break;
                    // Example: 3 header bytes arrived earlier, so headLeftLen is 5. The first 5
                    // bytes of this chunk fill head[3..7], and offset and len move past them.
                    case 5:
                        //补全头部数据
                        offset += token.headLeftLen;
                        len -= token.headLeftLen;
                        // A chunk shorter than the missing header bytes is reported through
                        // ReceiveError, which closes the connection.
                        if (len < 0)
                        {
                            ReceiveError(0, len, e, s);
                            return;
                        }
                        for (short i = 0; i < token.headLeftLen; i++)
                        {
                            token.head[8 - token.headLeftLen + i] = e.Buffer[e.Offset + i];
                        }
                        token.state = 1;
                        token.tid = BitConverter.ToInt32(token.head, 0);
                        token.leftLen = BitConverter.ToInt32(token.head, 4);
                        if (Debug) msg("Start process receiving: TID: " + token.tid + "; Len: " + token.leftLen);
                        // After a false here the args has already been closed and pushed back to
                        // the pool, so the method must return without posting another receive.
                        if (!CheckDataLength(token.leftLen, e)) return;
                        // ReceiveError records the address with DFP, logs the values and closes
                        // the connection.
                        if (token.tid < -1000 || token.leftLen < 0)
                        {
                            ReceiveError(token.tid, token.leftLen, e, s);
                            return;
                        }
                        token.cache = new MemoryStream();
                        needHead = false;
                        break;
                    default:
                        processing = false;
                        break;
                }

                // Example: a 20-byte chunk holds a header with length 5, those 5 bytes and 7 bytes
                // of the next frame. The header leaves len 12, the first frame is written and
                // dispatched leaving len 7, and then len < 8 stores the 7 bytes in head with state
                // 5.
                while (processing)
                {
                    if (needHead)
                    {
                        //头部数据不完整，先保存
                        if (len < 8)
                        {
                            // headLeftLen is how many header bytes the next receive must supply.
                            // Here len is between 1 and 7, so it is between 1 and 7 as well.
                            token.headLeftLen = (short)(8 - len);
                            for (int i = 0; i < len; i++)
                            {
                                token.head[i] = e.Buffer[offset + i];
                            }
                            token.state = 5;
                            break;
                        }
                        // Every frame gets a new MemoryStream, which passes to the receiver; the
                        // token does not reuse it.
                        token.cache = new MemoryStream();
                        token.tid = BitConverter.ToInt32(e.Buffer, offset);
                        token.leftLen = BitConverter.ToInt32(e.Buffer, offset + 4);
                        if (Debug) msg("Start process receiving: TID: " + token.tid + "; Len: " + token.leftLen);
                        // Same length limits as in the state 5 path; on false the args is already
                        // back in the pool.
                        if (!CheckDataLength(token.leftLen, e)) return;
                        if (token.tid < -1000 || token.leftLen < 0)
                        {
                            ReceiveError(token.tid, token.leftLen, e, s);
                            return;
                        }
                        len -= 8;
                        offset += 8;
                    }

                    // A zero-length frame whose header ends this chunk also lands here and is
                    // dispatched with an empty stream.
                    if (token.leftLen == len)
                    {
                        //正好收完
                        token.state = 0;
                        token.cache.Write(e.Buffer, offset, len);
                        sendReceivedData(token.tid, token.cache, s);
                        break;
                    }
                    // The whole rest of the chunk belongs to the current payload. leftLen shrinks
                    // by len until a later receive completes it.
                    if (token.leftLen > len)
                    {
                        //还没收完
                        token.state = 1;
                        token.leftLen -= len;
                        token.cache.Write(e.Buffer, offset, len);
                        break;
                    }
                    //收完还有下一个包的数据
                    len -= token.leftLen;
                    token.cache.Write(e.Buffer, offset, token.leftLen);
                    sendReceivedData(token.tid, token.cache, s);
                    offset += token.leftLen;
                    needHead = true;
                }

                // The same args is reposted for this client, and a synchronous completion is
                // handled by calling this method again.
                bool willRaiseEvent = false;
                try
                {
                    willRaiseEvent = s.ReceiveAsync(e);
                }
                catch
                {
                    CloseClientSocket(e);
                    return;
                }
                if (!willRaiseEvent)
                {
                    ReceiveArgs_Completed(null, e);
                }
            }
            else
            {
                // Disconnect path: the count drops, the connection permit is released and the args
                // returns to the receive pool for a later connection.
                nowConnections = Interlocked.Decrement(ref _nowConnections);
                if (_limitConnCount > 0)
                    semaphore.Release();
                msg("Receive err, " + e.LastOperation + ": " + e.SocketError + "(" + len + ")");
                try
                {
                    ReceiveArgs.Push(e);
                }
                catch
                {
                    LogsRecord.write("ReceivePoolPushError", "ReceiveArgs: " + (ReceiveArgs == null ? "null" : "OK") + ", e: " + (e == null ? "null" : "OK"));
                }
            }
        }

        /// <summary>
        /// 接收前检测数据长度
        /// </summary>
        /// <param name="len"></param>
        /// <param name="e"></param>
        /// <returns></returns>
        private bool CheckDataLength(int len, SocketAsyncEventArgs e)
        {
            // There are two separate limits. A positive _ReceiveMaxDataLength only closes the
            // connection. With the firewall on, a length above _bvReceiveDataMaxLength (300 unless
            // setPolicy changes it) also blacklists the address.
            if (_ReceiveMaxDataLength > 0 && len > _ReceiveMaxDataLength)
            {
                msg("Received data length " + len + " is more than allowing length " + _ReceiveMaxDataLength + ", close the connection.");
                CloseClientSocket(e);
                return false;
            }
            if (DFP.EnabledFirewall)
                if (len > _bvReceiveDataMaxLength)
                {
                    try
                    {
                        String ip = ((InnerToken)e.UserToken).socket.RemoteEndPoint.ToString().Split(':')[0];
                        DFP.addBlackList(ip, "Send data lenght is more then allowing length");
                        CloseClientSocket(e);
                    }
                    catch (Exception ex) { LogsRecord.write("TCPServer_CheckDataLength", ex.ToString()); return true; }
                    return false;
                }
            return true;
        }

        /// <summary>
        /// 错误数据异常处理
        /// </summary>
        /// <param name="Tid"></param>
        /// <param name="LeftLength"></param>
        /// <param name="e"></param>
        /// <param name="socket"></param>
        private void ReceiveError(int Tid, int LeftLength, SocketAsyncEventArgs e, Socket socket)
        {
            // The full address:port text is recorded with DFP value 1. A failure to read it is
            // logged, and the connection is still closed.
            String ip = "";
            try
            {
                ip = socket.RemoteEndPoint.ToString();
                DFP.addRecord(ip, 1);
            }
            catch (Exception ex) { LogsRecord.write("ReceiveError", "Tid: " + Tid + "\r\n" + ex.ToString()); }
            msg("Received invalid data, Tid: " + Tid + ", LeftLen: " + LeftLength + ", close the connection.");
            CloseClientSocket(e);
        }


        /// <summary>
        /// 远程收完指定长度的信息
        /// </summary>
        /// <param name="tid"></param>
        /// <param name="data"></param>
        /// <param name="s"></param>
        private void sendReceivedData(int tid, Stream data, Socket s)
        {
            // With the firewall on, every completed frame records the address:port text with DFP
            // value 3.
            try
            {
                if (EnabledFirewall)
                    DFP.addRecord(s.RemoteEndPoint.ToString(), 3);
            }
            catch { }
            //心跳包测试
            if (tid == -8)
            {
                if (Debug) msg("Received hart bet data.");
                send(-8, data, s);
            }
            else//业务包处理
            {

                if (_receiveAsync)
                {
                    //异步方式处理，需要考虑到对方断线的处理
                    if (revLock != null)
                        revLock.WaitOne(1000);
                    receiveDataClass o = new receiveDataClass();
                    o.s = data;
                    o.tid = tid;
                    o.client = s;

                    // Each business frame gets its own new thread. Exceptions inside it are caught
                    // and logged in threadRecDele.
                    Thread t = new Thread(threadRecDele);
                    t.Start(o);
                }
                else
                {
                    //同步方式处理
                    raiseReceiveEvent(tid, data, s);
                }
            }
        }

        /// <summary>
        /// 异步处理接收数据
        /// </summary>
        /// <param name="o"></param>
        private void threadRecDele(Object o)
        {
            // Placeholder values, so the log line still has content if reading the stream length
            // or the endpoint throws first.
            int _tid = -999;
            String _dataLen = "-1";
            String _from = "error";

            try
            {
                Stream data = ((receiveDataClass)o).s;
                Socket s = ((receiveDataClass)o).client;
                _dataLen = data.Length.ToString();
                _from = s.RemoteEndPoint.ToString();
                _tid = ((receiveDataClass)o).tid;
                raiseReceiveEvent(_tid, data, s);
            }
            catch (Exception ex)
            {
                LogsRecord.write("TCPSERVER_AddReceiveEvent_Error", "Tid: " + _tid + "\r\nStream Length: " + _dataLen + "\r\nRemote IP: " + _from + "\r\n" + ex.ToString());
            }
        }

        /// <summary>
        /// 触发收到数据的事件
        /// </summary>
        /// <param name="tid"></param>
        /// <param name="data"></param>
        /// <param name="s"></param>
        private void raiseReceiveEvent(int tid, Stream data, Socket s)
        {
            // Rewinds the payload, which the writes in ReceiveArgs_Completed left positioned at
            // its end.
            data.Position = 0;
            try
            {
                if (_receiveEvent != null) _receiveEvent(tid, data, s);
            }
            finally
            {
                // The release runs even when a handler throws, balancing the WaitOne in
                // sendReceivedData.
                if (_receiveAsync)
                    revLock.Release(1);
            }
        }

        /// <summary>
        /// 向客户端发送数据
        /// </summary>
        /// <param name="tid"></param>
        /// <param name="stream"></param>
        /// <param name="socket"></param>
        public void send(int tid, Stream stream, Socket socket)
        {
            if (Debug)
                msg("Send data: " + tid);
            // This overload always disposes the caller's stream once its bytes are copied.
            send(tid, stream, socket, true);
        }

        /// <summary>
        /// 发送数据
        /// </summary>
        /// <param name="tid"></param>
        /// <param name="stream"></param>
        /// <param name="socket"></param>
        /// <param name="disposeIt"></param>
        public void send(int tid, Stream stream, Socket socket, bool disposeIt)
        {
            // A null socket is only logged; nothing is sent and onSendError is not raised.
            if (socket == null)
            {
                msg("Send data failed, Socket is null.");
                return;
            }
            // A disconnected socket is only logged. The send is still attempted, and its failure
            // comes back through the catch below or through SendArgs_Completed.
            if (!socket.Connected)
                msg("Send data failed, connection is disconnected.");

            // Frame layout: bytes 0-3 hold tid and bytes 4-7 the payload length, both in
            // BitConverter's machine byte order, followed by the payload. For example, tid 5 with
            // 3 payload bytes gives an 11-byte buffer.
            int len = (int)stream.Length;
            byte[] buffer = new byte[len + 8];
            BitConverter.GetBytes(tid).CopyTo(buffer, 0);
            BitConverter.GetBytes(len).CopyTo(buffer, 4);

            stream.Position = 0;
            // Copies from position 0 until len bytes have been read or Read returns 0.
            for (int got = 0, n = 1; n > 0 && got < len; got += n) n = stream.Read(buffer, 8 + got, len - got);
            if (disposeIt)
            {
                stream.Dispose();
                stream = null;
            }

            SocketAsyncEventArgs arg=null;
            // Loops until a send args is free. An empty pool is replaced by a fresh one holding
            // _capacity args.
            while (arg == null)
            {
                try
                {
                    arg = SendArgs.Pop();
                }
                catch (Exception ex)
                {
                    LogsRecord.write("SendArgsIsNull", ex.ToString());
                }
                if (arg == null)
                {
                    addArgsToSendPool();
                    LogsRecord.write("addArgsToSendPool", "Add Args to send pool....");
                }
            }
            arg.SetBuffer(buffer, 0, len + 8);
            // The tid is kept in UserToken so SendArgs_Completed can report it through
            // onSendError.
            arg.UserToken = tid;
            try
            {
                // A synchronous completion is finished inline, so the args still returns to the
                // pool.
                if (!socket.SendAsync(arg))
                    SendArgs_Completed(null, arg);
                if (Debug) msg("Send action is completed.");
            }
            catch (Exception ex)
            {
                if (Debug) msg("TCPServer Send Error: " + ex.Message);
                // When SendAsync throws, the args goes straight back to the pool and the tid is
                // reported through onSendError.
                SendArgs.Push(arg);
                LogsRecord.write("TCPServer Send Error", ex.ToString());
                if (_onSendError != null) _onSendError(tid);
            }
        }

        /// <summary>
        /// 发送结束
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void SendArgs_Completed(object sender, SocketAsyncEventArgs e)
        {
            // The outcome only decides logging and onSendError; the args is returned to the pool
            // in both cases.
            if (e.SocketError == SocketError.Success)
            {
                if (Debug)
                    msg("send data successfully.");
            }
            else
            {
                msg("Send err, " + e.LastOperation + ": " + e.SocketError);
                if (_onSendError != null) _onSendError((int)e.UserToken);
            }
            try
            {
                // The args goes back to whichever queue SendArgs currently refers to.
                SendArgs.Push(e);
            }
            catch { }
        }

        /// <summary>
        /// 关闭SocketAsyncEventArgs并放入池
        /// </summary>
        /// <param name="e"></param>
        private void CloseClientSocket(SocketAsyncEventArgs e)
        {
            // Closing is best effort. The count, the permit and the return to the pool below still
            // happen when the socket is null or already closed.
            try
            {
                InnerToken token = (InnerToken)e.UserToken;
                Socket s = token.socket;
                s.Shutdown(SocketShutdown.Send);
                s.Close();
            }
            catch { }
            nowConnections = Interlocked.Decrement(ref _nowConnections);
            if (_limitConnCount > 0)
                semaphore.Release();
            try
            {
                ReceiveArgs.Push(e);
            }
            catch { }
        }

        /// <summary>
        /// 开始侦听
        /// </summary>
        public bool Listen()
        {
            // Nothing is bound once checkExpires reports false.
            if (!checkExpires()) return false;


            // Binds all IPv4 interfaces on _port with a backlog of 100. A bind or listen failure
            // is logged and returns false. init must already have run, because StartAccept uses
            // ListenArgs.
            IPEndPoint localEp = new IPEndPoint(IPAddress.Any, (int)_port);

            socket = new Socket(localEp.AddressFamily, SocketType.Stream, ProtocolType.Tcp);
            try
            {
                socket.Bind(localEp);
                socket.Listen(100);
            }
            catch (Exception ex)
            {
                msg(ex.Message);
                return false;
            }
            //开启侦听
            StartAccept();
            return true;
        }

        /// <summary>
        /// 侦听线程
        /// </summary>
        public void StartAccept()
        {
            // With no revLock yet (parameterless constructor), MaxThread = 100 creates it. When a
            // connection limit is set, the calling thread blocks here until a permit is free.
            if (revLock == null) MaxThread = 100;
            if (_limitConnCount > 0)
                semaphore.WaitOne();
            // AcceptSocket is cleared so that AcceptAsync supplies a new socket for each accept.
            ListenArgs.AcceptSocket = null;

            // A synchronous accept is handled inline; ListenArgs_Completed then calls StartAccept
            // again itself.
            bool willRaiseEvent = socket.AcceptAsync(ListenArgs);
            if (!willRaiseEvent)
            {
                ListenArgs_Completed(null, ListenArgs);
            }
        }

        /// <summary>
        /// 关闭服务释放资源
        /// </summary>
        public void Dispose()
        {
            // Exceptions are swallowed, so a Dispose before Listen or a second Dispose does not
            // throw.
            try
            {
                ListenArgs.Completed -= new EventHandler<SocketAsyncEventArgs>(ListenArgs_Completed);
                socket.Close();
                ReceiveArgs = null;
                SendArgs = null;
                socket.Dispose();
                socket = null;
            }
            catch { }
        }

        #region 属性
        private ushort _port = 5210;
        /// <summary>
        /// 端口
        /// </summary>
        public ushort port
        {
            get { return _port; }
            set { _port = value; }
        }

        /// <summary>
        /// _capacity sets how many args each pool holds; a change only takes effect at the next
        /// init or pool rebuild.
        /// </summary>
        private int _capacity = 1000;
        /// <summary>
        /// 最大连接数
        /// </summary>
        public int capacity
        {
            get { return _capacity; }
            set { _capacity = value; }
        }

        /// <summary>
        /// Length of the array each receive args gets in init.
        /// </summary>
        private int _bufferSize = 8192;
        /// <summary>
        /// 缓存大小
        /// </summary>
        public int bufferSize
        {
            get { return _bufferSize; }
            set { _bufferSize = value; }
        }

        /// <summary>
        /// Milliseconds to wait for the first data from a new client when the firewall is on; a
        /// value of 0 or less turns the wait off.
        /// </summary>
        private int _bvBlankTimeOut = 20000;
        /// <summary>
        /// 无活动超时
        /// </summary>
        public int BlankConnectionTimeOut
        {
            get { return _bvBlankTimeOut; }
            set { _bvBlankTimeOut = value; }
        }

        /// <summary>
        /// _bvReceiveDataMaxLength is the firewall payload limit. _ReceiveMaxDataLength is the
        /// plain limit, where 0 means unlimited.
        /// </summary>
        private int _bvReceiveDataMaxLength = 300;
        private int _ReceiveMaxDataLength = 0;
        /// <summary>
        /// 数据长度
        /// </summary>
        public int ReceiveMaxDataLength
        {
            get { return _ReceiveMaxDataLength; }
            set { _ReceiveMaxDataLength = value; }
        }

        /// <summary>
        /// 0 means unlimited. It must be set before init, which is the only place the semaphore is
        /// created.
        /// </summary>
        private int _limitConnCount = 0;
        /// <summary>
        /// 连接数
        /// </summary>
        public int limitConnCount
        {
            get { return _limitConnCount; }
            set { _limitConnCount = value; }
        }

        /// <summary>
        /// 最大线程数
        /// </summary>
        public int MaxThread
        {
            get { return maxThread; }
            set
            {
                // Replaces revLock with a new semaphore holding value free slots.
                maxThread = value;
                revLock = new Semaphore(value, value);
            }
        }

        private String _limitIP = "0.0.0.0";
        /// <summary>
        /// 连接IP
        /// </summary>
        public String limitIP
        {
            get { return _limitIP; }
            set { _limitIP = value; }
        }

        /// <summary>
        /// 收到的数据是否异步
        /// </summary>
        public bool receiveAsync
        {
            // When false, receiveEvent runs on the completion thread, and that connection's next
            // receive is not posted until the handler returns.
            get { return _receiveAsync; }
            set { _receiveAsync = value; }
        }

        /// <summary>
        /// 内部保护类
        /// </summary>
        private DenfencePro DFP = new DenfencePro();

        /// <summary>
        /// 防火墙是否启用  
        /// </summary>
        public bool EnabledFirewall
        {
            get { return DFP.EnabledFirewall; }
            set { DFP.EnabledFirewall = value; }
        }

        /// <summary>
        ///  设置防火墙参数
        /// </summary>
        /// <param name="bvCheckInterval">检测时间：检测 sec 秒内的用户异常情况</param>
        /// <param name="bvErrorRequestTimes">错误处理次数</param>
        /// <param name="bvBlankConnections">无活动连接处理次数</param>
        /// <param name="bvRequestMaxTimes">最大连接数</param>
        /// <param name="bvReceiveDataMaxLength">发送数据最大长度</param>
        /// <param name="bvBlankTimeOut">无活动超时处理</param>
        /// <param name="BlackTime">黑名单时长</param>
        public void setPolicy(int bvCheckInterval, int bvErrorRequestTimes, int bvBlankConnections, int bvRequestMaxTimes, int bvReceiveDataMaxLength, int bvBlankTimeOut, int BlackTime)
        {
            // Only the firewall length limit and the inactivity timeout are kept here; the other
            // values go to DFP.
            DFP.setPolicy(bvCheckInterval, bvErrorRequestTimes, bvBlankConnections, bvRequestMaxTimes, BlackTime);
            _bvReceiveDataMaxLength = bvReceiveDataMaxLength;
            _bvBlankTimeOut = bvBlankTimeOut;
        }

        /// <summary>
        /// 设置白名单IP
        /// </summary>
        /// <param name="ip"></param>
        /// <param name="isAdd"></param>
        public void setWhiteList(String ip, Boolean isAdd)
        {
            DFP.procWhiteList(ip, isAdd);
        }

        /// <summary>
        /// 设置黑名单IP
        /// </summary>
        /// <param name="ip"></param>
        /// <param name="isAdd"></param>
        public void setBlackList(String ip, Boolean isAdd)
        {
            // Manual additions carry the fixed reason text Manually add.
            if (isAdd)
                DFP.addBlackList(ip, "Manually add");
            else
                DFP.delBlackIP(ip);
        }

        /// <summary>
        /// 取得当前白名单
        /// </summary>
        public string WhiteList
        {
            get { return DFP.GetWhiteList; }
        }

        /// <summary>
        /// 取得当前黑名单
        /// </summary>
        public string BlackList
        {
            get { return DFP.getBlackList; }
        }

        private bool _debug;
        /// <summary>
        /// 是否调试
        /// </summary>
        public bool Debug
        {
            get { return _debug; }
            set { _debug = value; }
        }

        #endregion

    }

    #region 内部类
    /// <summary>
    /// SocketAsyncEventArgs池
    /// </summary>
    internal sealed class singlePool
    {
        /// <summary>
        /// First-in, first-out queue; Pop and Push lock on it, so args are reused in the order they
        /// were returned.
        /// </summary>
        private Queue<SocketAsyncEventArgs> pool;

        internal singlePool(int capacity)
        {
            pool = new Queue<SocketAsyncEventArgs>(capacity);
        }

        internal int Count
        {
            get
            {
                return pool.Count;
            }
        }

        internal SocketAsyncEventArgs Pop()
        {
            lock (pool)
            {
                // Returns null when empty instead of throwing; callers loop and refill the pool.
                if (pool.Count == 0) return null;
                return pool.Dequeue();
            }
        }

        internal void Push(SocketAsyncEventArgs item)
        {
            // Null items are dropped.
            if (item == null)
            {
                return;
            }
            lock (pool)
            {
                pool.Enqueue(item);
            }
        }
    }
    /// <summary>
    /// 内部UserToken
    /// </summary>
    internal class InnerToken
    {
        /// <summary>
        /// 客户端的socket
        /// </summary>
        internal Socket socket;

        /// <summary>
        /// 完整的缓存
        /// </summary>
        internal Stream cache;
        /// <summary>
        /// ARObj
        /// </summary>
        internal object ARobj;

        /// <summary>
        /// A new one is made for each accepted connection. Each successful receive sets it, and the
        /// inactivity check in ListenArgs_Completed waits on it.
        /// </summary>
        internal AutoResetEvent autoReset;

        /// <summary>
        /// 确定接受状态（分块数据的处理）
        /// 0, 收全新的数据类型
        /// 1, 已收部分数据类型
        /// 5, 已收数据类型和一部分长度信息
        /// </summary>
        internal short state = 0;

        /// <summary>
        /// 数据类型
        /// </summary>
        internal int tid = -1;

        /// <summary>
        /// 长度信息
        /// </summary>
        internal int leftLen = 0;

        /// <summary>
        /// 当状态是5的时候，收下的头部数据
        /// </summary>
        internal byte[] head = new byte[8];

        /// <summary>
        /// 当状态是5的时候，头部数据还未收下的长度
        /// </summary>
        internal short headLeftLen = 0;


    }

    internal class StringClass
    {

    }
    #endregion
}
