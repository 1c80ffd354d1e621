/*
 * Accepts TCP clients on one port, keeps each connection under a reusable integer index, and cuts
 * each client's byte stream into length-prefixed packets that are raised as events. An accepted
 * socket goes through CreateClient, which picks an index (freed ones first) and counts the
 * connection in an IpData record shared by its remote address. WaitForData then enforces the
 * per-address limit and bans before starting an asynchronous receive whose completion is
 * OnDataReceived, which buffers bytes, raises whole packets and calls WaitForData again. A
 * 10-second timer advances a cycle counter and drops banned or idle connections, and every drop
 * goes through passClientDisconnected, which frees the index. Listen must be called first.
 */
#define DEBUG

using System;
using System.Collections;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Timers;
using System.Diagnostics;
using Timer = System.Timers.Timer;

namespace SocketLibrary
{
    /// <summary>
    /// Event handlers are raised from the completion threads of the asynchronous socket calls and
    /// from the timer, not from the thread that called Listen.
    /// </summary>
    public class ASyncServer
    {
        #region "Events"

        /// <summary>
        /// data is either one whole packet whose length was read from its header, or, when too few
        /// bytes are buffered to read a header, all bytes buffered so far.
        /// </summary>
        public delegate void Handle_DataReceived(Socket sck, int index, byte[] data, IpData ip);
        public delegate void Handle_ClientConnected(int index);
        public delegate void Handle_ClientDisconnected(int index);
        public delegate void Handle_SocketInformation(string message);
        public delegate void Handle_SocketException(SocketException ex);
        public delegate void Handle_Exception(Exception ex);
        public delegate void Handle_TimerElapsed();

        public event Handle_DataReceived Event_DataReceived;
        public event Handle_ClientConnected Event_ClientConnected;
        public event Handle_ClientDisconnected Event_ClientDisconnected;
        public event Handle_SocketInformation Event_SocketInformation;
        public event Handle_SocketException Event_SocketError;
        public event Handle_Exception Event_Error;
        public event Handle_TimerElapsed Event_TimerElapsed;

        #endregion

        #region "Fields"
        
        #region "Private"

        private Timer m_Timer = new Timer();
        private Thread m_Thread;
        private int m_LastIndex = -1;
        /// <summary>
        /// Set while a timer sweep runs, so an Elapsed call that arrives meanwhile skips the sweep
        /// instead of running it twice.
        /// </summary>
        private bool m_Active;

        #endregion

        #region "Protected"

        private AsyncCallback m_WorkerCallBack;
        private Socket m_MainSocket;
        #endregion
        
        #region "Public"

        /// <summary>
        /// Limit per remote address, compared with '&gt;' after the new connection is already
        /// counted: with 50, the 51st concurrent connection from one address is refused.
        /// </summary>
        public int MaxConnections = 50;
        /// <summary>
        /// Sent to a refused client just before shutdown; when null, nothing is sent.
        /// </summary>
        public byte[] MaxConnectionsPacket;

        #endregion

        #region "Dictionaries, Lists & Arrays"

        /// <summary>
        /// One IpData per remote address text from RemoteIP, shared by every connection from that
        /// address.
        /// </summary>
        private Dictionary<string, IpData> m_IpData = new Dictionary<string, IpData>();
        private Dictionary<int, WorkerSocket> m_WorkerSockets = new Dictionary<int, WorkerSocket>();
        private object lockWorkers = new object();

        /// <summary>
        /// Replacing the dictionary takes lockWorkers, the lock also held by CreateClient and
        /// passClientDisconnected.
        /// </summary>
        public Dictionary<int, WorkerSocket> WorkerSockets { get { return m_WorkerSockets; } set { lock (lockWorkers) { m_WorkerSockets = value; } } }

        #endregion

        #region "Integers"

        /// <summary>
        /// Next index never handed out yet; it grows only when no freed index is waiting.
        /// </summary>
        private int m_ClientCount = 0;

        #endregion

        #region "ArrayLists"

        /// <summary>
        /// Indices released by passClientDisconnected; CreateClient reuses the oldest one first.
        /// </summary>
        private ArrayList m_OpenClients = new ArrayList();

        #endregion

        #region "Integers"

        /// <summary>
        /// Byte offset of the signed 16-bit packet length, read with BitConverter in the machine's
        /// byte order; with 2, bytes 2 and 3 hold it.
        /// </summary>
        private int m_LenStart = 2;

        public int LenStart { get { return m_LenStart; } set { m_LenStart = value; } }

        #endregion

        #region "Booleans"

        /// <summary>
        /// When true, the first completed receive of each connection is dropped without reading its
        /// bytes.
        /// </summary>
        private bool m_IgnoreFirstPacket = true;

        public bool IgnoreFirstPacket { get { return m_IgnoreFirstPacket; } set { m_IgnoreFirstPacket = value; } }
        
        private int m_TimerTick = 0;
        /// <summary>
        /// Passed to IpData.AddConnectAttempt; it starts moving only after the first 30 timer
        /// ticks.
        /// </summary>
        public int CurrentCycle = 0;

        #endregion
        
        #endregion

        #region "Methods"

        /// <summary>
        /// A port or backlog of 0 returns without opening anything; socket errors are reported
        /// through Event_SocketError rather than thrown.
        /// </summary>
        public void Listen(int port, int backlog)
        {
            if (port == 0)
                return;

            if (backlog == 0)
                return;

            try
            {
                m_MainSocket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
                IPEndPoint ipLocal = new IPEndPoint(System.Net.IPAddress.Any, port);
                m_MainSocket.Bind(ipLocal);
                m_MainSocket.Listen(backlog);
                // Only the first accept is started here; OnClientConnect starts each later one.
                m_MainSocket.BeginAccept(new AsyncCallback(OnClientConnect), null);

                passSocketInformation("Server listening on port {0}", port);

                // The new thread only creates and starts the timer, then ends; Elapsed calls come
                // from the timer itself.
                ThreadStart threadStart = new ThreadStart(this.StartTimer);
                m_Thread = new Thread(threadStart);
                m_Thread.Start();
            }
            catch (SocketException se) { passSocketException(se); }
        }
        public void StartTimer()
        {
            m_Timer = new Timer();
            m_Timer.Interval = 10000; // 10 Seconds
            m_Timer.Elapsed += new ElapsedEventHandler(m_Timer_Elapsed);
            m_Timer.Start();
        }
        private void m_Timer_Elapsed(object sender, ElapsedEventArgs e)
        {
            passTimerElapsed();

            // Trace: ticks 1 to 30 (300 seconds) only raise m_TimerTick to 30; from tick 31 on,
            // CurrentCycle gains 1 per tick and returns to 0 once it is above 1,000,000.
            if (m_TimerTick > 29)
            {
                if (CurrentCycle > 1000000)
                    CurrentCycle = 0;
                else
                    CurrentCycle++;
            }
            else
                m_TimerTick++;
            
            if (!m_Active && WorkerSockets.Count != 0) {
                m_Active = true;
                try
                {
                    // The keys are copied because passClientDisconnected removes entries during
                    // the loop, and changing a dictionary while enumerating it throws.
                    foreach (int i in new List<int>(WorkerSockets.Keys))
                    {
                        IpData ip = m_IpData[RemoteIP(WorkerSockets[i].socket)];
                        if (ip.IsIPBanned())
                        {
                            WorkerSockets[i].socket.Shutdown(SocketShutdown.Both);
                            passClientDisconnected(i);
                            continue;
                        }
                        // lastActive is set on each completed receive, so with 10-second ticks a
                        // silent client is dropped between 60 and 70 seconds after its last data.
                        TimeSpan ts = TimeSpan.FromTicks(DateTime.Now.Ticks - WorkerSockets[i].lastActive.Ticks);
                        if (ts.TotalMinutes > 1)
                        {
                            WorkerSockets[i].socket.Shutdown(SocketShutdown.Both);
                            passClientDisconnected(i);
                        }
                    }
                }
                catch { };
                m_Active = false;
            }          
        }

        #region "Util's"

        #region "Pass"
        private void passSocketException(SocketException se)
        { if (Event_SocketError != null) Event_SocketError(se); }
        private void passError(Exception ex)
        { if (Event_Error != null) Event_Error(ex); }
        private void passSocketInformation(string message)
        { Debug.Print(message); if (Event_SocketInformation != null) Event_SocketInformation(message); }
        private void passSocketInformation(string format, params object[] args)
        { Debug.Print(string.Format(format, args)); if (Event_SocketInformation != null) Event_SocketInformation(string.Format(format, args)); }
        /// <summary>
        /// Under lockWorkers, detaches the socket from its address record, closes it and lowers the
        /// address count. A second call for an index already released finds no worker entry, throws
        /// inside the try and so raises no second event.
        /// </summary>
        private void passClientDisconnected(int index)
        {

            try
            {
                lock (lockWorkers)
                {
                    IpData ip = m_IpData[RemoteIP(WorkerSockets[index].socket)];
                    ip.Sockets.Remove(WorkerSockets[index].socket);
                    WorkerSockets[index].socket.Close();
                    ip.CurrentConnections--;

                    // The check keeps an index from being queued twice for reuse.
                    if (!m_OpenClients.Contains(index))
                    {
                        m_OpenClients.Add(index);
                        WorkerSockets.Remove(index);
                    }
                }

                Debug.Print("client #{0} has disconnected.", index);
                if (Event_ClientDisconnected != null)
                    Event_ClientDisconnected(index);
            }
            catch { }
        }
        private void passClientConnected(int index)
        {
            Debug.Print("client #{0} has connected.", index);
            if (Event_ClientConnected != null)
                Event_ClientConnected(index);
        }
        private void passDataReceived(Socket sck, int index, byte[] data, IpData ip)
        { if (Event_DataReceived != null) Event_DataReceived(sck, index, data, ip); }
        private void passTimerElapsed()
        { if (Event_TimerElapsed != null) Event_TimerElapsed(); }
        #endregion

        #region "Functions"
        private string RemoteIP(Socket temp)
        {
            try
            {
                if (temp != null)
                {
                    char[] p = { ':' };
                    return temp.RemoteEndPoint.ToString().Split(p)[0];
                }
            }
            catch { }
            return "ERROR";
        }
        /// <summary>
        /// Runs under lockWorkers from OnClientConnect. Trace: with freed indices {3, 7} it returns
        /// 3 and leaves {7}; with none freed it returns m_ClientCount and raises it, so first
        /// clients get 0, 1, 2.
        /// </summary>
        private int CreateClient(IAsyncResult asyn)
        {
            int i = m_ClientCount;
            if (m_OpenClients.Count > 0)
            {
                i = (int)m_OpenClients[0];
                m_OpenClients.Remove(i);
            }
            else
            {
                m_ClientCount++;
            }            

            // Completes the accept begun by Listen or by the previous OnClientConnect.
            Socket returnSocket = m_MainSocket.EndAccept(asyn);
            Debug.Print(returnSocket.RemoteEndPoint.ToString());
            string remoteIP = RemoteIP(returnSocket);
            IpData Iphost;
            // The connection is counted before WaitForData checks MaxConnections, so the check
            // includes this socket.
            if (m_IpData.ContainsKey(remoteIP))
            {                
                Iphost = m_IpData[remoteIP];
                Iphost.AddConnectAttempt(CurrentCycle);
                Iphost.Sockets.Add(returnSocket);
                Iphost.CurrentConnections++;
            }
            else
            {
                Iphost = new IpData(this);
                Iphost.Sockets.Add(returnSocket);
                Iphost.CurrentConnections++;
                Iphost.AddConnectAttempt(CurrentCycle);
                m_IpData.Add(remoteIP, Iphost);
            }

            // A reused index overwrites whatever entry is still stored under it.
            if (WorkerSockets.ContainsKey(i))
                WorkerSockets[i] = new WorkerSocket(returnSocket, DateTime.Now, Iphost, i);
            else
                WorkerSockets.Add(i, new WorkerSocket(returnSocket, DateTime.Now, Iphost, i));
            return i;
        }

        #endregion

        #endregion

        #region "Functions"
        /// <summary>
        /// Accept callback. After any outcome except ObjectDisposedException, which a closed
        /// listening socket raises, it starts the next accept, so one failed client does not stop
        /// the server.
        /// </summary>
        private void OnClientConnect(IAsyncResult asyn)
        {
            try
            {
                int index;
                lock (lockWorkers) index = CreateClient(asyn);
                Debug.Print("Local End Point: {0}", WorkerSockets[index].socket.LocalEndPoint.ToString());
                if (index == -1)
                    return;
                // SocketPacket carries the socket, its index and the receive buffers from one
                // receive to the next.
                SocketPacket theSocPkt = new SocketPacket(WorkerSockets[index].socket, index);
                WaitForData(theSocPkt);

                //Let the server know a client has connected successfully, unless it was refused
                if (WorkerSockets.ContainsKey(index))
                    passClientConnected(index);
            }
            catch (ObjectDisposedException)
            {
                return;
            }
            catch (SocketException se)
            {
                passSocketException(se);
            }
            catch (Exception ex)
            {
                passError(ex);
            }
            m_MainSocket.BeginAccept(new AsyncCallback(OnClientConnect), null);
        }
        /// <summary>
        /// Runs before every receive, not only the first, so a limit or a ban imposed later also
        /// cuts off a connection at its next read.
        /// </summary>
        public void WaitForData(SocketPacket sckPck)
        {
            // One callback delegate is created lazily and reused for every receive.
            if (m_WorkerCallBack == null)
                m_WorkerCallBack = new AsyncCallback(OnDataReceived);

            IpData client = m_IpData[RemoteIP(sckPck.socket)];
            if (client.CurrentConnections > MaxConnections)
            {
                if (MaxConnectionsPacket != null)
                {
                    try { sckPck.socket.Send(MaxConnectionsPacket); }
                    catch { }
                }               
                try { sckPck.socket.Shutdown(SocketShutdown.Both); }
                catch { }
                passClientDisconnected(sckPck.index);
                return;
            }

            if (client.IsIPBanned())
            {
                try { sckPck.socket.Shutdown(SocketShutdown.Both); }
                catch { }
                passClientDisconnected(sckPck.index);
                return;
            }

            try
            {
                // Fills databuffer; the completion comes to OnDataReceived with this same
                // SocketPacket as its state.
                sckPck.socket.BeginReceive(sckPck.databuffer, 0, sckPck.databuffer.Length, SocketFlags.None, m_WorkerCallBack, sckPck);
            }
            catch (SocketException)
            {
                passClientDisconnected(sckPck.index);
            }
            catch (Exception)
            {
                passClientDisconnected(sckPck.index);
            }
            
        }

        public void OnDataReceived(IAsyncResult asyn)
        {
            SocketPacket theSockId = (SocketPacket)asyn.AsyncState;
            // A connection whose address has no record is released without reading its data.
            if (!m_IpData.ContainsKey(RemoteIP(theSockId.socket))) //no host? disconnect
            {
                passClientDisconnected(theSockId.index);
                return;
            }

            IpData ip = m_IpData[RemoteIP(theSockId.socket)];
            
            if (ip.IsIPBanned())
            {
                try { theSockId.socket.Shutdown(SocketShutdown.Both); }
                catch { }
                passClientDisconnected(theSockId.index);
                return;
            }
            // The index was already released, for example by the timer sweep, so the completion is
            // not processed.
            if (!WorkerSockets.ContainsKey(theSockId.index))
            {
                passClientDisconnected(theSockId.index);
                return;
            }
            try
            {
                WorkerSockets[theSockId.index].lastActive = DateTime.Now;
            }
            catch { return; }
            int iRx = 0;
            // EndReceive is not called here, so the first receive's bytes are thrown away and a
            // fresh 512-byte receive is started.
            if (theSockId.firsttime && m_IgnoreFirstPacket)
            {
                theSockId.firsttime = false;
                theSockId.databuffer = new byte[512];
                WaitForData(theSockId);
                return;
            }
            byte[] dataBuffer;

            try
            {
                iRx = theSockId.socket.EndReceive(asyn);
            }
            catch (SocketException sx)
            {
                passClientDisconnected(theSockId.index);
                passSocketException(sx);
                return;
            }
            catch (Exception ex)
            {
                passClientDisconnected(theSockId.index);
                passError(ex);
            }
            // Zero bytes means the remote side closed the connection.
            if (iRx == 0)
            {
                passClientDisconnected(theSockId.index);                
                return;
            }
            // tempbuffer holds bytes left over from earlier receives; e.g. 3 left over plus 10 new
            // gives a 13-byte buffer.
            dataBuffer = new byte[theSockId.tempbuffer.Length + iRx];
            Array.Copy(theSockId.tempbuffer, 0, dataBuffer, 0, theSockId.tempbuffer.Length);
            Array.Copy(theSockId.databuffer, 0, dataBuffer, theSockId.tempbuffer.Length, iRx);
            theSockId.tempbuffer = dataBuffer;
            int pLen = 0;

            // Reading the 16-bit length needs LenStart + 2 bytes and the buffer must exceed 3;
            // with LenStart 2 that is at least 4 bytes, otherwise the buffered bytes are raised as
            // they are and the buffer is emptied.
            if (theSockId.tempbuffer.Length > Math.Max(3, m_LenStart + 1))
                pLen = BitConverter.ToInt16(theSockId.tempbuffer, m_LenStart);
            else
            {
                passDataReceived(theSockId.socket, theSockId.index, theSockId.tempbuffer, ip);
                theSockId.tempbuffer = new byte[0];
                theSockId.databuffer = new byte[512];
                WaitForData(theSockId);
                return;
            }
            // The length counts the whole packet, header included; being signed, values of 0x8000
            // and above read negative and, like 0, close the connection.
            if (pLen <= 0)
            {
                try { theSockId.socket.Shutdown(SocketShutdown.Both); }
                catch { }
                passClientDisconnected(theSockId.index);
                return;
            }
            // Each pass cuts pLen bytes off the front, shifts the rest down and rereads the
            // length; e.g. pLen 10 in a 25-byte buffer raises 10 bytes and leaves 15.
            while (theSockId.tempbuffer.Length > 3 && theSockId.tempbuffer.Length >= pLen && pLen > 0)
            {
                byte[] portion = new byte[pLen];
                Array.Copy(theSockId.tempbuffer, 0, portion, 0, pLen);
                Array.Copy(theSockId.tempbuffer, pLen, theSockId.tempbuffer, 0, theSockId.tempbuffer.Length - pLen);
                Array.Resize(ref theSockId.tempbuffer, theSockId.tempbuffer.Length - pLen);
                passDataReceived(theSockId.socket, theSockId.index, portion, ip);

                if (theSockId.tempbuffer.Length > Math.Max(3, m_LenStart + 1))
                    pLen = BitConverter.ToInt16(theSockId.tempbuffer, m_LenStart);
            }
            // Bytes of an incomplete packet stay in tempbuffer and are joined with the next
            // receive.
            theSockId.databuffer = new byte[512];
            WaitForData(theSockId);
            return;
        }
        #endregion
        #endregion
    }
}
