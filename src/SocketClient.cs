/*
 * Connects a TCP client to a server, receives data asynchronously and cuts the byte stream into
 * packets whose total length sits in a two-byte field at LenStart. Connect resolves the host to an
 * IPv4 address and starts a connect whose completion posts the first receive. Each receive
 * completion appends to a growing buffer, hands every complete packet to Event_DataReceived and
 * posts the next receive. All state lives in the shared socket and two buffers, and failures are
 * reported through the events instead of being thrown.
 */
using System;
using System.Net.Sockets;
using Timer = System.Timers.Timer;

namespace SocketLibrary
{

	public class SocketClient
	{
		/// <summary>
		/// Passes the data that has been received from the server to
		///	the program.
		/// </summary>
		public delegate void Handle_DataReceived(Socket sck, byte[] data);
		/// <summary>
		/// Passes the <see cref="Socket" /> that has been connected to the
		/// server.
		/// </summary>
		public delegate void Handle_Connected(Socket sock);
		/// <summary>
		/// Passes the <see cref="Socket" /> that has been disconnected from the
		/// server.
		/// </summary>
		public delegate void Handle_Disconnected(Socket sock);
		/// <summary>
		/// Passes additional information about the connection with the server.
		/// </summary>
		public delegate void Handle_SocketInformation(String message);
		/// <summary>
		/// Passes the <see cref="SocketException" /> that has occured to the
		/// program.
		/// </summary>
		public delegate void Handle_SocketException(SocketException ex);
		/// <summary>
		/// Passes the <see cref="Exception" /> that has occured to the program.
		/// </summary>
		public delegate void Handle_Exception(Exception ex);
		/// <summary>
		/// Will be triggered each time the timer is elapsed.
		/// </summary>
		public delegate void Handle_TimerElapsed();

		/// <summary>
		/// Will be triggered when the server sends any data to the client.
		/// </summary>
		public event Handle_DataReceived		Event_DataReceived;
		/// <summary>
		/// Will be triggered when the client is connected to the server.
		/// </summary>
		public event Handle_Connected			Event_ClientConnected;
		/// <summary>
		/// Will be triggered when the client is disconnected from the server.
		/// </summary>
		public event Handle_Disconnected		Event_ClientDisconnected;
		/// <summary>
		/// Will be triggered when there is additional information available
		/// about the connection with the server.
		/// </summary>
		public event Handle_SocketInformation	Event_SocketInformation;
		/// <summary>
		/// Will be triggered when an exception on the connection to the server
		/// has occured.
		/// </summary>
		public event Handle_SocketException		Event_SocketError;
		/// <summary>
		/// Will be triggered when any error occurs in this library.
		/// </summary>
		public event Handle_Exception			Event_Error;
		/// <summary>
		/// Will be triggered each time the timer is elapsed.
		/// </summary>
		public event Handle_TimerElapsed        Event_TimerElapsed;

		/// <summary>
		/// Returns or sets the current <see cref="Socket" />.
		/// </summary>
		public Socket Sck { get { return m_Socket; } set { m_Socket = value; } }
		/// <summary>
		/// Returns Or sets the start position of the two byte length that
		///	points at the length of the packet.
		///	Normaly this property will equal 2.
		/// </summary>
		public Int32 LenStart { get { return m_LenStart; } set { m_LenStart = value; } }

		/// <summary>
		/// Each pass method raises its event only when a handler is attached, so calls from the
		/// receive path do not fail for lack of subscribers.
		/// </summary>
		private void passSocketException (SocketException se)
		{
			if (Event_SocketError != null) Event_SocketError(se);
		}

		private void passError(Exception ex)
		{
			if (Event_Error != null) Event_Error(ex);
		}

		private void passSocketInformation(String message)
		{
			System.Diagnostics.Debug.Print(message);
			if (Event_SocketInformation != null) Event_SocketInformation(message);	
		}
		
		private void passSocketInformation(String format, params object[] args)
		{
			System.Diagnostics.Debug.Print(String.Format(format,args));
			if (Event_SocketInformation != null) 
				Event_SocketInformation(String.Format(format,args));	
		}

		private void passDisconnected(Socket sock)
		{
			if (Event_ClientDisconnected != null) Event_ClientDisconnected(sock);
		}

		private void passDataReceived(Socket sck, byte[] data)
		{
			if (Event_DataReceived != null) Event_DataReceived(sck, data);
		}

		private void passTimerElapsed()
		{
			if (Event_TimerElapsed != null) Event_TimerElapsed();
		}

		private void passConnected(Socket sock)
		{
			if (Event_ClientConnected != null) Event_ClientConnected(sock);
		}

		/// <summary>
		/// These callback delegates are created once in the constructor and reused for every
		/// connect and receive.
		/// </summary>
		private AsyncCallback	m_SocketConnected;
		private AsyncCallback	m_SocketDataArrival;
		private System.Threading.Thread	m_Thread;
		private Socket		m_Socket;
		private Int32		m_LenStart = 2;
		/// <summary>
		/// Each read takes at most 512 bytes; m_TempBuffer holds bytes already read but not yet
		/// handed out as a whole packet, and starts empty.
		/// </summary>
		private Byte[]		m_Buffer		= new Byte[512];
		private Byte[]		m_TempBuffer	= new Byte[0];
		private Timer		m_Timer         = new Timer();

		public SocketClient()
		{
			m_SocketConnected = new AsyncCallback(SocketConnected);
			m_SocketDataArrival = new AsyncCallback(SocketDataArrival);
			StartTimerThread();
		}

		public void Connect(String server, Int32 port)
		{
			try
			{
				// ResolveIp returns null when DNS gives no IPv4 address; reading AddressFamily
				// then throws, and the general catch reports it.
				System.Net.IPAddress Address = ResolveIp(server);
				// An existing socket, such as one left reusable by Disconnect, is kept rather than
				// replaced.
				if (m_Socket == null) m_Socket = 
					new Socket(Address.AddressFamily, SocketType.Stream, 
							   ProtocolType.Tcp);
				// The socket goes as the state object, and completion runs SocketConnected.
				m_Socket.BeginConnect(Address, port, m_SocketConnected, m_Socket);
			}
			catch(SocketException se) 
			{
				passDisconnected(m_Socket);
				passSocketException(se);
			}
			catch(Exception ex) 
			{
				passDisconnected(m_Socket);
				passError(ex);
			}
		}

		private void StartTimerThread()
		{
			System.Threading.ThreadStart ts = new System.Threading.ThreadStart(StartTimer);
			m_Thread = new System.Threading.Thread(ts);
			m_Thread.Start();
		}
		
		private void StartTimer()
		{
			// Raises Event_TimerElapsed every 10 seconds from the timer, independent of the
			// socket.
			m_Timer.Interval = 10000;
			m_Timer.Enabled = true;
			m_Timer.Elapsed += new System.Timers.ElapsedEventHandler(m_Timer_Elapsed);
			m_Timer.Start();
		}

		private void m_Timer_Elapsed(object sender, System.Timers.ElapsedEventArgs e)
		{
			passTimerElapsed();
		}

		public void Disconnect()
		{
			passDisconnected(m_Socket);
			// Subscribers hear of the disconnect first; the true argument lets the same socket be
			// connected again through Connect.
			m_Socket.Disconnect(true);
		}

		public void Close()
		{
			m_Socket.Close();
		}

		private void SocketConnected(IAsyncResult asyn)
		{
			try
			{
				m_Socket.EndConnect(asyn);
			}
			catch(SocketException se) 
			{
				passDisconnected(m_Socket);
				passSocketException(se);
				return;
			}
			// The first receive is posted before subscribers are told of the connection, so
			// reading is already under way while their handlers run.
			WaitForData();
			passConnected(m_Socket);
		}

		private void WaitForData()
		{
			// A fresh buffer is used for each read, because SocketDataArrival copies out of
			// m_Buffer after the read completes.
			m_Buffer = new Byte[512];
			try
			{
				m_Socket.BeginReceive(m_Buffer, 0, m_Buffer.Length, SocketFlags.None,
									  m_SocketDataArrival, m_Socket);
			}
			catch(SocketException se) 
			{
				passDisconnected(m_Socket);
				passSocketException(se);
			}
			catch(Exception ex) 
			{
				passDisconnected(m_Socket);
				passError(ex);
			}
		}

		private void SocketDataArrival(IAsyncResult asyn)
		{
			Int32 received = 0;
			try
			{
				received = m_Socket.EndReceive(asyn);
			}
			catch(SocketException se) 
			{
				passDisconnected(m_Socket);
				passSocketException(se);
				return;
			}
			catch(Exception ex) 
			{
				passDisconnected(m_Socket);
				passError(ex);
			}
			// Zero bytes read means the server closed the connection, so no further receive is
			// posted.
			if (received == 0) 
			{
				passDisconnected(m_Socket);
				return;
			}
			// Appends the new bytes to whatever was left from earlier reads, so a packet split
			// across reads is joined back together.
			Int32 iLast = m_TempBuffer.Length;
			Array.Resize(ref m_TempBuffer, m_TempBuffer.Length+received);
			Array.Copy(m_Buffer, 0, m_TempBuffer, iLast, received);
			Int32 iLen = 0;
			// At least four bytes, and LenStart + 2 when LenStart is larger, are needed to read the
			// length; shorter data is passed up as it stands, taken out of m_TempBuffer, and
			// reading resumes.
			if (m_TempBuffer.Length > Math.Max(3, m_LenStart + 1)) 
				iLen = BitConverter.ToInt16(m_TempBuffer, m_LenStart); 
			else
			{
				passDataReceived(m_Socket,m_TempBuffer);
				m_TempBuffer = new Byte[0];
				m_Buffer = new Byte[512];
				WaitForData();
				return;
			}
			if (!IsValidLength(iLen)) return;
			// The length counts the whole packet, header included. Example: 10 bytes buffered with
			// a length of 6 yield a 6-byte packet, the remaining 4 bytes move to the front and
			// their length is read; if that says 8, the loop ends and the next read completes it.
			while ((m_TempBuffer.Length >= iLen) && 
					(m_TempBuffer.Length > 3) && (iLen > 0))
			{
				Byte[] Data = new Byte[iLen];
				Array.Copy(m_TempBuffer, 0, Data, 0, iLen);
				Array.Copy(m_TempBuffer, iLen, m_TempBuffer, 0, m_TempBuffer.Length-iLen);
				Array.Resize(ref m_TempBuffer, m_TempBuffer.Length-iLen);
				passDataReceived(m_Socket, Data);
				if (m_TempBuffer.Length > Math.Max(3, m_LenStart + 1))
				{
					iLen = BitConverter.ToInt16(m_TempBuffer, m_LenStart); 
					if (!IsValidLength(iLen)) return;
				}
			}
			WaitForData();
		}

		private bool IsValidLength(Int32 len)
		{
			// A length below LenStart + 2 (4 by default) cannot even cover its own field; such
			// data clears the buffer, reports a disconnect and an InvalidDataException, and the
			// caller returns without posting another receive.
			if (len >= m_LenStart + 2) return true;
			m_TempBuffer = new Byte[0];
			passDisconnected(m_Socket);
			passError(new System.IO.InvalidDataException("Invalid packet length: " + len));
			return false;
		}

		private System.Net.IPAddress ResolveIp(String server)
		{
			System.Net.IPHostEntry IpEntry = System.Net.Dns.GetHostEntry(server); 
			foreach(System.Net.IPAddress IpSelect in IpEntry.AddressList) 
			{
				if(IpSelect.AddressFamily == AddressFamily.InterNetwork) 
				{ 
					// Returns the first IPv4 address in DNS order as a new IPAddress built from
					// its bytes.
					return new System.Net.IPAddress(IpSelect.GetAddressBytes());
				}
			}
			return null;
		}
	}
}
