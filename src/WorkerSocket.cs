/*
 * Bundles a socket with the time it last sent data, the IpData of its address and its index among
 * the server's clients, so idle sockets can be found and traced back to their address.
 */
using System;
using System.Net.Sockets;

namespace SocketLibrary
{
	/// <summary>
	/// A container with additional information about the socket. Mainly to be used
	///	for managing inactive sockets.
	/// </summary>
	public class WorkerSocket
	{
		/// <summary>
		/// Initializes the <see cref="WorkerSocket" />.
		/// </summary>
		/// <param name="sck">The Socket this object is based on.</param>
		/// <param name="lastActive">The Last time the <see cref="Socket" /> sent
		/// data.</param>
		/// <param name="ip">The IP of the <see cref="Socket" />.</param>
		/// <param name="index">The index of the <see cref="Socket" /> among the
		/// server's clients.</param>
		public WorkerSocket(Socket sck, DateTime lastActive, IpData ip, int index)
		{
			this.socket = sck;
			this.lastActive = lastActive;
			// The IpData is held by reference, so changes made through it are seen by every worker
			// sharing the same object.
			this.ip = ip;
			this.index = index;
		}
		/// <summary>
		/// The Socket this object is based on.
		/// </summary>
		public System.Net.Sockets.Socket socket;
		/// <summary>
		/// The Last time the <see cref="Socket" /> sent data.
		/// </summary>
		public System.DateTime lastActive;
		/// <summary>
		/// The object that contains all information about the IP.
		/// </summary>
		public IpData ip;
		/// <summary>
		/// The index of the <see cref="Socket" /> among the server's clients.
		/// </summary>
		public int index;
	}
}
