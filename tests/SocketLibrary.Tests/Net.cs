using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Net.Sockets;
using System.Text;
using Xunit;

namespace SocketLibrary.Tests
{
	/// <summary>
	/// Packets as the library cuts them, plain loopback sockets and bounded waits for events.
	/// </summary>
	static class Net
	{
		public const int Wait = 5000;

		public static byte[] Packet(string text)
		{
			byte[] packet = new byte[4 + text.Length];
			BitConverter.GetBytes((short)packet.Length).CopyTo(packet, 2);
			Encoding.ASCII.GetBytes(text).CopyTo(packet, 4);
			return packet;
		}

		public static Socket Connect(int port)
		{
			Socket sck = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
			sck.ReceiveTimeout = Wait;
			sck.Connect("127.0.0.1", port);
			return sck;
		}

		public static T Next<T>(BlockingCollection<T> events, int timeout = Wait)
		{
			Assert.True(events.TryTake(out T item, timeout), "no event within " + timeout + " ms");
			return item;
		}

		/// <summary>Reads until the peer shuts the connection and returns what came before.</summary>
		public static byte[] ReadToClose(Socket sck)
		{
			List<byte> all = new List<byte>();
			byte[] buffer = new byte[512];
			int read;
			while ((read = sck.Receive(buffer)) > 0)
				all.AddRange(buffer[..read]);
			return all.ToArray();
		}
	}
}
