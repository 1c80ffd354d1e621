/*
 * Tests ASyncServer by connecting plain loopback sockets from Net.Connect and reading its events
 * from blocking queues. The tests cover how Listen reports success and failure, how indices in
 * WorkerSockets are handed out and reused, how incoming bytes are cut into packets by their length
 * header, and how connections are shut down. That happens on a zero length, on the connection
 * limit, on a ban recorded in the IpData that all connections from one address share, and on timer
 * ticks. Each test uses its own port.
 */
using System;
using System.Collections.Concurrent;
using System.Net.Sockets;
using System.Threading;
using Xunit;

namespace SocketLibrary.Tests
{
	public class ServerTests
	{
		readonly ASyncServer m_Server = new ASyncServer();
		readonly BlockingCollection<int> m_Connected = new BlockingCollection<int>();
		readonly BlockingCollection<int> m_Disconnected = new BlockingCollection<int>();
		readonly BlockingCollection<byte[]> m_Packets = new BlockingCollection<byte[]>();

		public ServerTests()
		{
			m_Server.Event_ClientConnected += m_Connected.Add;
			m_Server.Event_ClientDisconnected += m_Disconnected.Add;
		}

		[Fact]
		public void ListenReportsItsPortAndATakenPortAndIgnoresZeroArguments()
		{
			BlockingCollection<string> info = new BlockingCollection<string>();
			BlockingCollection<SocketException> errors = new BlockingCollection<SocketException>();
			m_Server.Event_SocketInformation += info.Add;
			m_Server.Listen(47101, 10);
			// A successful Listen reports this exact message through Event_SocketInformation.
			Assert.Equal("Server listening on port 47101", Net.Next(info));

			ASyncServer second = new ASyncServer();
			second.Event_SocketInformation += info.Add;
			second.Event_SocketError += errors.Add;
			second.Listen(47101, 10);
			// A second server on a taken port reports AddressAlreadyInUse through
			// Event_SocketError and sends no information message.
			Assert.Equal(SocketError.AddressAlreadyInUse, Net.Next(errors).SocketErrorCode);

			// A port of 0 or a backlog of 0 makes Listen do nothing: no message, no error, and
			// nothing listening on 47102.
			second.Listen(0, 10);
			second.Listen(47102, 0);
			Assert.Empty(info);
			Assert.Empty(errors);
			Assert.Throws<SocketException>(() => Net.Connect(47102));
		}

		[Fact]
		public void AcceptedClientsGetAnIndexAndAFreedIndexIsReused()
		{
			m_Server.Listen(47103, 10);
			Socket first = Net.Connect(47103);
			Assert.Equal(0, Net.Next(m_Connected));
			using Socket second = Net.Connect(47103);
			Assert.Equal(1, Net.Next(m_Connected));
			WorkerSocket worker = m_Server.WorkerSockets[1];
			Assert.Equal(second.LocalEndPoint, worker.socket.RemoteEndPoint);
			// Both connections come from one address, so they share one IpData whose count is 2.
			Assert.Equal(2, worker.ip.CurrentConnections);
			Assert.InRange(DateTime.Now - worker.lastActive, TimeSpan.Zero, TimeSpan.FromSeconds(10));

			// Closing the first connection frees index 0, and the next accept takes 0 rather than
			// 2.
			first.Close();
			Assert.Equal(0, Net.Next(m_Disconnected));
			using Socket third = Net.Connect(47103);
			Assert.Equal(0, Net.Next(m_Connected));
			Assert.Equal(third.LocalEndPoint, m_Server.WorkerSockets[0].socket.RemoteEndPoint);

			// This handler runs after the queue's handler and throws; accepting still goes on, and
			// the next connections get 2 and 3.
			m_Server.Event_ClientConnected += index => throw new InvalidOperationException();
			using Socket fourth = Net.Connect(47103);
			Assert.Equal(2, Net.Next(m_Connected));
			using Socket fifth = Net.Connect(47103);
			Assert.Equal(3, Net.Next(m_Connected));
		}

		[Fact]
		public void PacketsAreCutByTheirLengthAnsweredAndALengthOfZeroShutsDown()
		{
			m_Server.IgnoreFirstPacket = false;
			// Echoes each packet so the client can later read back all that was delivered.
			m_Server.Event_DataReceived += (sck, index, data, ip) => { m_Packets.Add(data); sck.Send(data); };
			m_Server.Listen(47104, 10);
			using Socket client = Net.Connect(47104);

			// Two packets in one send are cut apart by their length fields.
			client.Send([.. Net.Packet("one"), .. Net.Packet("two")]);
			Assert.Equal(Net.Packet("one"), Net.Next(m_Packets));
			Assert.Equal(Net.Packet("two"), Net.Next(m_Packets));
			byte[] split = Net.Packet("three");
			client.Send(split[..5]);
			Thread.Sleep(100);
			client.Send(split[5..]);
			Assert.Equal(split, Net.Next(m_Packets));

			// A header declaring length 0 shuts the connection: index 0 disconnects, and the
			// client reads the earlier echoes and then end of stream.
			client.Send(new byte[4]);
			Assert.Equal(0, Net.Next(m_Disconnected));
			Assert.Equal([.. Net.Packet("one"), .. Net.Packet("two"), .. split], Net.ReadToClose(client));
			// The zero-length header is never delivered as a packet.
			Assert.Empty(m_Packets);
		}

		[Fact]
		public void FirstReadIsDroppedByDefaultAndShortDataPassesAsItStands()
		{
			m_Server.Event_DataReceived += (sck, index, data, ip) => m_Packets.Add(data);
			m_Server.Listen(47105, 10);
			using Socket client = Net.Connect(47105);
			Net.Next(m_Connected);
			WorkerSocket worker = m_Server.WorkerSockets[0];
			// With the default setting the first read raises no event; the only sign it arrived is
			// a changed lastActive, so the test spins on that.
			DateTime accepted = worker.lastActive;

			client.Send(Net.Packet("dropped"));
			Assert.True(SpinWait.SpinUntil(() => worker.lastActive != accepted, Net.Wait));
			// Three bytes are shorter than the header and are delivered unchanged.
			client.Send(new byte[] { 1, 2, 3 });
			Assert.Equal(new byte[] { 1, 2, 3 }, Net.Next(m_Packets));
			client.Send(Net.Packet("next"));
			Assert.Equal(Net.Packet("next"), Net.Next(m_Packets));
			// The dropped first packet never reaches the queue.
			Assert.Empty(m_Packets);
		}

		[Fact]
		public void DisconnectLowersTheCountAndTakesTheSocketOutOfItsAddress()
		{
			m_Server.Listen(47106, 10);
			Socket first = Net.Connect(47106);
			Net.Next(m_Connected);
			using Socket second = Net.Connect(47106);
			Net.Next(m_Connected);
			IpData ip = m_Server.WorkerSockets[1].ip;
			Socket kept = m_Server.WorkerSockets[1].socket;
			Assert.Equal(2, ip.CurrentConnections);
			// IpData.Sockets lists the address's sockets in the order they connected.
			Assert.Equal(new object[] { m_Server.WorkerSockets[0].socket, kept }, ip.Sockets.ToArray());

			Socket gone = m_Server.WorkerSockets[0].socket;
			first.Close();
			Assert.Equal(0, Net.Next(m_Disconnected));
			// Disconnecting closes the server's socket, lowers the count to 1 and removes the
			// socket from Sockets.
			Assert.True(gone.SafeHandle.IsClosed);
			Assert.Equal(1, ip.CurrentConnections);
			Assert.Equal(new object[] { kept }, ip.Sockets.ToArray());
		}

		[Fact]
		public void ConnectionPastTheLimitIsSentTheLimitPacketAndShutDown()
		{
			// With a limit of 1, the second connection is sent MaxConnectionsPacket and shut down.
			m_Server.MaxConnections = 1;
			m_Server.MaxConnectionsPacket = Net.Packet("full");
			m_Server.Listen(47107, 10);
			using Socket first = Net.Connect(47107);
			Assert.Equal(0, Net.Next(m_Connected));
			using Socket second = Net.Connect(47107);
			Assert.Equal(Net.Packet("full"), Net.ReadToClose(second));
			// The refused connection raises a disconnect for index 1 but no connect event, and
			// index 0 is left in place.
			Assert.Equal(1, Net.Next(m_Disconnected));
			Assert.False(m_Connected.TryTake(out _, 200));
			Assert.True(m_Server.WorkerSockets.ContainsKey(0));
		}

		[Fact]
		public void BannedAddressIsShutDownWhenItSendsOrConnects()
		{
			m_Server.IgnoreFirstPacket = false;
			m_Server.Event_DataReceived += (sck, index, data, ip) =>
			{
				// Six auth failures in the current cycle exceed the limit of five per cycle that
				// the IpData test shows, so the address is banned.
				for (int i = 0; i < 6; i++)
					ip.AddAuthFailed(m_Server.CurrentCycle);
				m_Packets.Add(data);
			};
			m_Server.Listen(47108, 10);
			using Socket failing = Net.Connect(47108);
			Net.Next(m_Connected);
			using Socket other = Net.Connect(47108);
			Net.Next(m_Connected);
			failing.Send(Net.Packet("bad code"));
			Net.Next(m_Packets);
			Assert.Equal(0, Net.Next(m_Disconnected));
			// The sender is shut down after its packet is handled, with nothing sent back.
			Assert.Empty(Net.ReadToClose(failing));

			// The other connection shares the banned address; it is shut down when it sends, and
			// its packet is never delivered.
			other.Send(Net.Packet("any"));
			Assert.Equal(1, Net.Next(m_Disconnected));
			Assert.Empty(Net.ReadToClose(other));
			using Socket late = Net.Connect(47108);
			// A new connection from the banned address is shut down at once.
			Assert.Empty(Net.ReadToClose(late));
			Assert.Empty(m_Packets);
		}

		[Fact]
		public void IpDataBansPastItsLimitsWithinOneCycleForAnHour()
		{
			m_Server.MaxConnections = 5;
			IpData attempts = new IpData(m_Server);
			for (int i = 0; i < 20; i++)
				attempts.AddConnectAttempt(0);
			for (int i = 0; i < 20; i++)
				attempts.AddConnectAttempt(1);
			// Twenty connect attempts in each of two cycles do not ban; 22 within cycle 1 do.
			Assert.False(attempts.IsIPBanned());
			attempts.AddConnectAttempt(1);
			attempts.AddConnectAttempt(1);
			Assert.True(attempts.IsIPBanned());

			IpData auth = new IpData(m_Server);
			for (int i = 0; i < 5; i++)
				auth.AddAuthFailed(0);
			for (int i = 0; i < 5; i++)
				auth.AddAuthFailed(1);
			// Five auth failures per cycle do not ban; a sixth in cycle 1 does.
			Assert.False(auth.IsIPBanned());
			auth.AddAuthFailed(1);
			Assert.True(auth.IsIPBanned());

			// A ban set 61 minutes ago no longer counts.
			auth.IpBanned = DateTime.Now.AddMinutes(-61).Ticks;
			Assert.False(auth.IsIPBanned());
		}
	}

	/// <summary>
	/// Builds its own server, since this test waits on timer ticks that come about ten seconds
	/// apart.
	/// </summary>
	public class ServerTimerTests
	{
		[Fact]
		public void EachTickShutsDownIdleAndBannedClientsWhateverTheirIndex()
		{
			ASyncServer server = new ASyncServer();
			BlockingCollection<int> connected = new BlockingCollection<int>();
			BlockingCollection<int> disconnected = new BlockingCollection<int>();
			int ticks = 0;
			server.Event_ClientConnected += connected.Add;
			server.Event_ClientDisconnected += disconnected.Add;
			server.Event_TimerElapsed += () => Interlocked.Increment(ref ticks);
			server.Listen(47109, 10);
			Socket first = Net.Connect(47109);
			Net.Next(connected);
			using Socket idle = Net.Connect(47109);
			Net.Next(connected);
			using Socket banned = Net.Connect(47109);
			Assert.Equal(2, Net.Next(connected));
			// Index 0 is freed first, so the tick has to find clients at 1 and 2 with a gap before
			// them.
			first.Close();
			Assert.Equal(0, Net.Next(disconnected));

			// Five minutes without activity makes the connection idle, and the next tick shuts it
			// down within 15 seconds.
			server.WorkerSockets[1].lastActive = DateTime.Now.AddMinutes(-5);
			Assert.Equal(1, Net.Next(disconnected, 15000));
			Assert.Empty(Net.ReadToClose(idle));
			Assert.True(ticks >= 1);

			// Marks the address of the connection at index 2 as banned now, and the next tick
			// shuts it down.
			server.WorkerSockets[2].ip.IpBanned = DateTime.Now.Ticks;
			Assert.Equal(2, Net.Next(disconnected, 15000));
			Assert.Empty(Net.ReadToClose(banned));
		}
	}
}
