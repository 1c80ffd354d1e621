/*
 * Tests SocketClient against an ASyncServer on loopback. Each test connects, writes raw bytes
 * through the server's end of the connection, and reads the client's events from blocking queues.
 * Net.Next waits a bounded time for each event and fails the test if none comes. The constructor
 * subscribes every handler before any Connect, so no early event is lost. Each test uses its own
 * port.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Net.Sockets;
using System.Threading;
using Xunit;

namespace SocketLibrary.Tests
{
	public class ClientTests
	{
		/// <summary>
		/// xUnit builds a new instance for each test, so every test starts with its own client,
		/// server and empty queues.
		/// </summary>
		readonly SocketClient m_Client = new SocketClient();
		readonly BlockingCollection<Socket> m_Connected = new BlockingCollection<Socket>();
		readonly BlockingCollection<Socket> m_Disconnected = new BlockingCollection<Socket>();
		readonly BlockingCollection<byte[]> m_Data = new BlockingCollection<byte[]>();
		readonly BlockingCollection<Exception> m_Errors = new BlockingCollection<Exception>();
		readonly ASyncServer m_Server = new ASyncServer();
		readonly BlockingCollection<int> m_Accepted = new BlockingCollection<int>();

		public ClientTests()
		{
			m_Client.Event_ClientConnected += m_Connected.Add;
			m_Client.Event_ClientDisconnected += m_Disconnected.Add;
			m_Client.Event_DataReceived += (sck, data) => m_Data.Add(data);
			// Both error events go into one queue, so a test sees socket errors and other
			// exceptions in the order they were raised.
			m_Client.Event_SocketError += m_Errors.Add;
			m_Client.Event_Error += m_Errors.Add;
			m_Server.Event_ClientConnected += m_Accepted.Add;
		}

		/// <summary>Connects the client to a new server on the port and returns the server's side.</summary>
		Socket ConnectToServer(int port)
		{
			m_Server.Listen(port, 10);
			m_Client.Connect("localhost", port);
			// The connect event must carry the client's own socket; the server's connect event
			// then supplies the index that finds the server's end in WorkerSockets.
			Assert.Same(m_Client.Sck, Net.Next(m_Connected));
			return m_Server.WorkerSockets[Net.Next(m_Accepted)].socket;
		}

		[Fact]
		public void ConnectReportsTheConnectionOrTheError()
		{
			ConnectToServer(47111);
			Assert.True(m_Client.Sck.Connected);

			SocketClient unknown = new SocketClient();
			BlockingCollection<SocketException> errors = new BlockingCollection<SocketException>();
			int connected = 0, disconnected = 0;
			unknown.Event_SocketError += errors.Add;
			unknown.Event_ClientConnected += sock => connected++;
			unknown.Event_ClientDisconnected += sock => disconnected++;
			// The .invalid domain never resolves, so this connect can only fail.
			unknown.Connect("nosuchhost.invalid", 47111);
			Net.Next(errors);
			// A failed connect raises the disconnect event once and the connect event never; the
			// shared counters reach (0, 2) after the second failure.
			Assert.Equal((0, 1), (connected, disconnected));

			SocketClient refused = new SocketClient();
			refused.Event_SocketError += errors.Add;
			refused.Event_ClientConnected += sock => connected++;
			refused.Event_ClientDisconnected += sock => disconnected++;
			refused.Connect("localhost", 47112);
			Assert.Equal(SocketError.ConnectionRefused, Net.Next(errors).SocketErrorCode);
			Assert.Equal((0, 2), (connected, disconnected));
		}

		[Fact]
		public void DataIsJoinedAndSplitIntoPacketsAndABadLengthDisconnects()
		{
			Socket server = ConnectToServer(47113);
			byte[] word = Net.Packet("word");
			// Three bytes are shorter than the header and reach the client unchanged.
			server.Send(word[..3]);
			Assert.Equal(word[..3], Net.Next(m_Data));
			// Five bytes hold a header declaring 8 bytes, so the client waits; the pause puts the
			// rest in a later read, and both parts come out as one packet.
			server.Send(word[..5]);
			Thread.Sleep(100);
			server.Send(word[5..]);
			Assert.Equal(word, Net.Next(m_Data));
			// With LenStart 4 the length would sit at offsets 4 and 5, past the end of a 5-byte
			// read, so the read is passed on whole.
			m_Client.LenStart = 4;
			server.Send(new byte[5]);
			Assert.Equal(new byte[5], Net.Next(m_Data));
			m_Client.LenStart = 2;
			server.Send([.. Net.Packet("one"), .. Net.Packet("two")]);
			Assert.Equal(Net.Packet("one"), Net.Next(m_Data));
			Assert.Equal(Net.Packet("two"), Net.Next(m_Data));

			// The header declares a whole length of 3, less than its own 4 bytes; the client
			// reports InvalidDataException, disconnects and delivers no data.
			server.Send(new byte[] { 0, 0, 3, 0 });
			Assert.IsType<InvalidDataException>(Net.Next(m_Errors));
			Assert.Same(m_Client.Sck, Net.Next(m_Disconnected));
			Assert.Empty(m_Data);
		}

		[Fact]
		public void ServerShuttingTheConnectionDisconnects()
		{
			ConnectToServer(47114).Shutdown(SocketShutdown.Both);
			Assert.Same(m_Client.Sck, Net.Next(m_Disconnected));
		}

		[Fact]
		public void DisconnectKeepsTheSocketAndCloseClosesIt()
		{
			BlockingCollection<int> gone = new BlockingCollection<int>();
			m_Server.Event_ClientDisconnected += gone.Add;
			ConnectToServer(47115);
			Socket sck = m_Client.Sck;

			// Disconnect ends the connection and the server sees index 0 leave, but the socket
			// handle stays open until Close.
			m_Client.Disconnect();
			Assert.Same(sck, Net.Next(m_Disconnected));
			Assert.Equal(0, Net.Next(gone));
			Assert.False(sck.Connected);
			Assert.False(sck.SafeHandle.IsClosed);

			m_Client.Close();
			Assert.True(sck.SafeHandle.IsClosed);
		}
	}

	public class ClientTimerTests
	{
		[Fact]
		public void TimerElapsesTenSecondsAfterTheClientIsCreated()
		{
			BlockingCollection<DateTime> ticks = new BlockingCollection<DateTime>();
			DateTime created = DateTime.Now;
			SocketClient client = new SocketClient();
			client.Event_TimerElapsed += () => ticks.Add(DateTime.Now);
			// The first tick must come between 9.5 and 15 seconds after the client is built.
			Assert.InRange((Net.Next(ticks, 15000) - created).TotalSeconds, 9.5, 15);
		}
	}
}
