/*
 * Checks the native Module1 routines with xUnit, building their structures in stack memory and
 * zeroed heap memory by byte offset. The packet tests compare the full encoded bytes, the returned
 * buffer and the packet count. The socket tests pair a client with a loopback peer, send through
 * sendAll, and read until the client side closes. The sound test sets header fields by hand and
 * checks that the data stays readable until freeData.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Threading;
using Xunit;

public unsafe class Module1Tests
{
	private static sbyte* Ansi(string s)
	{
		return (sbyte*)Marshal.StringToHGlobalAnsi(s);
	}

	/// <summary>
	/// Flag 8 is HEAP_ZERO_MEMORY, so every block starts as zero bytes.
	/// </summary>
	private static byte* Alloc(uint size)
	{
		return (byte*)Module1.HeapAlloc(Module1.GetProcessHeap(), 8u, size);
	}

	private static byte[] Bytes(sbyte* data, int size)
	{
		return new ReadOnlySpan<byte>(data, size).ToArray();
	}

	/// <summary>
	/// Disposing the listener on return leaves the accepted peer open. The ten-second receive
	/// timeout makes a read fail instead of hanging if the sender never closes.
	/// </summary>
	private static (Socket, Socket) Connect()
	{
		using var listener = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
		listener.Bind(new IPEndPoint(IPAddress.Loopback, 0));
		listener.Listen();
		var client = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
		client.Connect(listener.LocalEndPoint);
		Socket peer = listener.Accept();
		peer.ReceiveTimeout = 10000;
		return (client, peer);
	}

	/// <summary>
	/// Reads until the sender closes its side, so the client must be closed first or from another
	/// thread.
	/// </summary>
	private static byte[] ReadToEnd(Socket peer)
	{
		var received = new MemoryStream();
		new NetworkStream(peer, true).CopyTo(received);
		return received.ToArray();
	}

	[Fact]
	public void GetPacketWritesHeaderMessageAndFooter()
	{
		byte* encoder = stackalloc byte[116];
		byte* buffer = Alloc(256u);
		*(int*)(encoder + 56) = (int)buffer;
		Module1.initEncoder((sigverse.Encoder*)encoder, Ansi("agentB"), false, 2.5);
		Module1.stringAssign((std.basic_string*)(encoder + 64), Ansi("greet"));
		// Two 28-byte strings: one of four characters and one of sixteen.
		std.basic_string* strings = (std.basic_string*)Alloc(56u);
		Module1.stringAssign(strings, Ansi("abcd"));
		Module1.stringAssign(strings + 1, Ansi("sixteen and more"));
		*(int*)(encoder + 92 + 12) = (int)strings;
		*(int*)(encoder + 92 + 16) = (int)(strings + 2);

		int size;
		sbyte* packet = Module1.getPacket((sigverse.MessageEncoder*)encoder, 7, &size);

		// getPacket writes into the buffer stored at offset 56 and returns that same address.
		Assert.Equal((nint)buffer, (nint)packet);
		Assert.Equal(Convert.FromHexString("ABCD0054" + "00000007" + "0005" + "00000006" + "6167656E74420000" + "4004000000000000"
			+ "00000005" + "6772656574000000" + "00000002" + "00000004" + "6162636400000000"
			+ "00000010" + "7369787465656E20616E64206D6F726500000000" + "DCBA"), Bytes(packet, size));
		Assert.Equal(1, Module1.getPacketNum((sigverse.MessageEncoder*)encoder));
		// releaseBuffer hands the buffer back and zeroes offset 56.
		Assert.Equal((nint)buffer, (nint)Module1.releaseBuffer((sigverse.Encoder*)encoder));
		Assert.Equal(0, *(int*)(encoder + 56));
	}

	[Fact]
	public void InitEncoderWithoutRadiusReturnsAtOnceToNobody()
	{
		byte* encoder = stackalloc byte[116];
		*(int*)(encoder + 56) = (int)Alloc(64u);
		// No name and true are passed, with no fourth argument.
		Module1.initEncoder((sigverse.Encoder*)encoder, null, true);

		int size;
		sbyte* packet = Module1.getPacket((sigverse.MessageEncoder*)encoder, 1, &size);

		Assert.Equal(Convert.FromHexString("ABCD0018" + "00000001" + "0003" + "00000000" + "00000000" + "00000000" + "DCBA"), Bytes(packet, size));
	}

	[Fact]
	public void SendAllDeliversEveryByteAndClosePortEndsTheStream()
	{
		var (client, peer) = Connect();
		byte[] data = new byte[1000];
		Random.Shared.NextBytes(data);
		fixed (byte* p = data)
		{
			Assert.Equal(data.Length, Module1.sendAll((uint)client.Handle, (sbyte*)p, data.Length));
		}
		// ClosePort ends the stream for the peer; SetHandleAsInvalid keeps the managed Socket from
		// closing that handle again.
		Module1.ClosePort((uint)client.Handle);
		client.SafeHandle.SetHandleAsInvalid();
		Assert.Equal(data, ReadToEnd(peer));
	}

	[Fact]
	public void SendAllRetriesWhileTheSocketWouldBlock()
	{
		var (client, peer) = Connect();
		// The buffers are 64 KiB, the client is non-blocking and the reader waits 200 ms, so 1 MiB
		// cannot be sent in one go. The full count comes back only if sendAll keeps retrying.
		client.SendBufferSize = 65536;
		peer.ReceiveBufferSize = 65536;
		client.Blocking = false;
		byte[] data = new byte[1 << 20];
		Random.Shared.NextBytes(data);
		byte[] received = null;
		var reader = new Thread(() =>
		{
			Thread.Sleep(200);
			received = ReadToEnd(peer);
		});
		reader.Start();
		fixed (byte* p = data)
		{
			Assert.Equal(data.Length, Module1.sendAll((uint)client.Handle, (sbyte*)p, data.Length));
		}
		// Disposing the client closes the connection, which lets the reader's ReadToEnd return.
		client.Dispose();
		reader.Join();
		Assert.Equal(data, received);
	}

	[Fact]
	public void SendAllFailsOnASocketThatIsNotConnected()
	{
		using var socket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
		sbyte data = 1;
		// A socket that never connected makes sendAll return a negative value.
		Assert.True(Module1.sendAll((uint)socket.Handle, &data, 1) < 0);
	}

	[Fact]
	public void SetDataHoldsTheWaveUntilFreeData()
	{
		byte* encoder = stackalloc byte[132];
		var sound = (sigverse.RawSound*)(encoder + 108);
		// The header fields are set directly below, not taken from these 20 bytes, and getData
		// must still return all 20.
		byte[] wave = Convert.FromHexString("52494646" + "24000000" + "57415645" + "0102030405060708");
		*(int*)sound = 4;
		*(int*)((byte*)sound + 4) = 8000;
		*(int*)((byte*)sound + 8) = 16000;
		*(ushort*)((byte*)sound + 12) = 16;
		fixed (byte* p = wave)
		{
			Assert.True(Module1.setData(sound, (sbyte*)p, wave.Length));
		}

		sigverse.RawSoundHeader* header = Module1.getRawSoundHeader(sound);
		Assert.Equal((4, 8000u, 16000u, (ushort)16), (Module1.getLength(header), Module1.getSamplesPerSec(header), Module1.getAvgBytesPerSec(header), Module1.getBitsPerSample(header)));
		Assert.Equal(wave, Bytes(Module1.getData((sigverse.SoundEncoder*)encoder), Module1.getDataLength((sigverse.SoundEncoder*)encoder)));
		Assert.True(Module1.play(sound));
		// After freeData the length is 0 and play returns false.
		Module1.freeData(sound);
		Assert.Equal(0, Module1.getDataLength(sound));
		Assert.False(Module1.play(sound));
	}
}
