/*
 * Tracks one remote address: its open sockets and connection count, plus per-cycle counters of
 * connection attempts and failed authorisations. When either counter passes its limit within the
 * same cycle, the current time in ticks is stored in IpBanned. IsIPBanned then treats the address
 * as banned until an hour has passed. A new cycle number restarts a counter at one, so the limits
 * apply only within one cycle.
 */
using System;
using System.Net.Sockets;

namespace SocketLibrary
{
	/// <summary>
	/// Contains all information about a certain IP adress.
	/// </summary>
	public class IpData
	{
		/// <summary>
		/// The current connections from this IP.
		/// </summary>
		public int CurrentConnections = 0;
		/// <summary>
		/// A reference array of all connected sockets.
		/// </summary>
		public System.Collections.ArrayList Sockets = new System.Collections.ArrayList();
		/// <summary>
		/// The Date and time this IP has been banned.
		/// </summary>
		public long IpBanned = 0;

		/// <summary>
		/// The cycle in which the connection attempts are counted.
		/// </summary>
		private int m_CycleAttempts=0;
		/// <summary>
		/// The connection attempts during the current cycle.
		/// </summary>
		private int m_ConnectAttempts=0;
		/// <summary>
		/// The cycle in which the authorisation failures are counted.
		/// </summary>
		private int m_CycleAuth = 0;
		/// <summary>
		/// Number of connetions with authcodes that have failed.
		/// </summary>
		private int m_AuthFailed = 0;
		/// <summary>
		/// A instance of the server. Neccessary for constants.
		/// </summary>
		private ASyncServer m_Instance;

		public IpData()
		{
			
		}

		/// <summary>
		/// The attempt limit reads MaxConnections from this server, so AddConnectAttempt needs the
		/// instance given here.
		/// </summary>
		public IpData(ASyncServer server)
		{
			m_Instance = server;
		}

		/// <summary>
		/// Adds one to connection attempts.
		/// </summary>
		/// <param name="CurrentCycle">The current position in the cycle.</param>
		public void AddConnectAttempt(int CurrentCycle)
		{
			if (m_CycleAttempts == CurrentCycle)
			{
				// Example: with MaxConnections 5 the limit is 20; calls in one cycle count 1 to
				// 21, and the 22nd call sets the ban, after which the counter no longer moves.
				if (m_ConnectAttempts > (m_Instance.MaxConnections * 4))
					IpBanned = DateTime.Now.Ticks;
				else
					m_ConnectAttempts++;
			}
			else
			{
				m_CycleAttempts = CurrentCycle;
				m_ConnectAttempts = 1;
			}
		}

		/// <summary>
		/// Add an authorisation failure, that will lead to a temporary ban from
		///	the server.
		/// </summary>
		/// <param name="CurrentCycle">The current position in the cycle.</param>
		public void AddAuthFailed(int CurrentCycle)
		{
			if (m_CycleAuth == CurrentCycle)
			{
				// The fifth failure in a cycle brings the count to 5, and the sixth sets the ban.
				if (m_AuthFailed > 4)
					IpBanned = DateTime.Now.Ticks;
				else
					m_AuthFailed++;
			}
			else
			{
				m_CycleAuth = CurrentCycle;
				m_AuthFailed = 1;
			}
		}

		/// <summary>
		/// Check to see if an IP is banned.
		/// </summary>
		/// <returns>True when currently banned.</returns>
		public bool IsIPBanned()
		{
			if (IpBanned == 0)
				return false;
			else
			{
				TimeSpan t = TimeSpan.FromTicks(DateTime.Now.Ticks-IpBanned);
				// Once an hour has passed the ban is cleared, so later checks return false at
				// once; the counters are not reset.
				if (t.TotalHours < 1)
				{
					return true;
				}
				else
				{
					IpBanned = 0;
					return false;
				}
			}
		}
	}
}
