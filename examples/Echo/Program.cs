/*
 * Example: "server PORT" echoes every packet back to its sender; "client HOST PORT WORD..." sends
 * each word as one packet (two zero bytes, the Int16 whole length at LenStart 2, the ASCII text)
 * and prints what comes back.
 */
using System;
using System.Text;
using System.Threading;
using SocketLibrary;

class Program
{
	static int Main(string[] args)
	{
		if (args.Length == 2 && args[0] == "server")
			return Server(int.Parse(args[1]));
		// More than three arguments means at least one word; args[3..] becomes the word list, so
		// "client localhost 9000 hi yo" sends two packets.
		if (args.Length > 3 && args[0] == "client")
			return Client(args[1], int.Parse(args[2]), args[3..]);
		Console.Error.WriteLine("usage: Echo server PORT | Echo client HOST PORT WORD...");
		// Exit code 2 marks bad usage, apart from the client's 1 for replies that never came.
		return 2;
	}

	static int Server(int port)
	{
		ASyncServer server = new ASyncServer();
		// Hands the first packet to the handler as well, so the client's first word is echoed.
		server.IgnoreFirstPacket = false;
		server.Event_SocketInformation += message => Console.WriteLine(message);
		server.Event_SocketError += ex => Console.WriteLine("socket error: " + ex.SocketErrorCode);
		server.Event_ClientConnected += index => Console.WriteLine("client " + index + " connected");
		server.Event_ClientDisconnected += index => Console.WriteLine("client " + index + " disconnected");
		server.Event_DataReceived += (sck, index, data, ip) =>
		{
			Console.WriteLine("client " + index + ": " + Text(data));
			// Sends back the whole packet, header included, so the client can cut and print it the
			// same way.
			sck.Send(data);
		};
		server.Listen(port, 10);
		// Listen returns at once and the server keeps serving until Enter is pressed.
		Console.ReadLine();
		return 0;
	}

	static int Client(string host, int port, string[] words)
	{
		// Counts the replies still expected; the receive handler lowers it with Interlocked
		// because it can run on another thread.
		int left = words.Length;
		ManualResetEvent done = new ManualResetEvent(false);
		SocketClient client = new SocketClient();
		client.Event_SocketError += ex => Console.WriteLine("socket error: " + ex.SocketErrorCode);
		client.Event_Error += ex => Console.WriteLine("error: " + ex.Message);
		client.Event_ClientDisconnected += sock => Console.WriteLine("disconnected");
		client.Event_ClientConnected += sock =>
		{
			Console.WriteLine("connected");
			foreach (string word in words)
				sock.Send(Packet(word));
		};
		client.Event_DataReceived += (sck, data) =>
		{
			Console.WriteLine("received: " + Text(data));
			if (Interlocked.Decrement(ref left) == 0)
				done.Set();
		};
		client.Connect(host, port);
		// Waits at most five seconds; the exit code is 0 only if every word came back.
		done.WaitOne(5000);
		return left == 0 ? 0 : 1;
	}

	static byte[] Packet(string word)
	{
		// The length counts the 4-byte header: "hi" gives 6 bytes, with 6 written at offset 2 in
		// machine byte order and 'h','i' at offsets 4 and 5.
		byte[] packet = new byte[4 + word.Length];
		BitConverter.GetBytes((short)packet.Length).CopyTo(packet, 2);
		Encoding.ASCII.GetBytes(word).CopyTo(packet, 4);
		return packet;
	}

	static string Text(byte[] data)
	{
		// Strips the 4-byte header; data of 4 bytes or fewer prints as an empty string.
		return data.Length > 4 ? Encoding.ASCII.GetString(data, 4, data.Length - 4) : "";
	}
}
