/*
 * Drives the native Module1 routines from raw memory. It fills a 116-byte message encoder from the
 * command-line arguments, builds one packet, and sends it over a loopback TCP pair using the
 * native send and close calls, then checks what arrives. It then loads a WAVE file into a sound
 * block and prints its header values and play results before and after freeing the data. Every
 * native field is reached by byte offset, so each offset must match the native layout.
 */
using System;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;

internal static class Program
{
	private static unsafe void Main(string[] args)
	{
		void* heap = Module1.GetProcessHeap();
		// The 116-byte block is a MessageEncoder. Flag 8 is HEAP_ZERO_MEMORY, so the 64 KiB buffer
		// stored at offset 56 starts zeroed, and getPacket writes the packet into that buffer.
		byte* encoder = stackalloc byte[116];
		*(int*)(encoder + 56) = (int)Module1.HeapAlloc(heap, 8u, 65536u);
		Module1.initEncoder((sigverse.Encoder*)encoder, (sbyte*)Marshal.StringToHGlobalAnsi(args[1]), false, double.Parse(args[2], CultureInfo.InvariantCulture));
		Module1.stringAssign((std.basic_string*)(encoder + 64), (sbyte*)Marshal.StringToHGlobalAnsi(args[3]));
		int count = args.Length - 4;
		// Each string takes 28 bytes, so three extra arguments need 84. The two stores that follow
		// put the array's start and one-past-the-end addresses at offsets 104 and 108.
		std.basic_string* strings = (std.basic_string*)Module1.HeapAlloc(heap, 8u, (uint)(count * 28));
		for (int i = 0; i < count; i++)
		{
			Module1.stringAssign(strings + i, (sbyte*)Marshal.StringToHGlobalAnsi(args[4 + i]));
		}
		*(int*)(encoder + 92 + 12) = (int)strings;
		*(int*)(encoder + 92 + 16) = (int)(strings + count);
		int size;
		// The returned pointer is the buffer from offset 56, and size receives the packet length.
		sbyte* packet = Module1.getPacket((sigverse.MessageEncoder*)encoder, 1, &size);
		byte[] bytes = new ReadOnlySpan<byte>(packet, size).ToArray();
		Console.WriteLine($"packet: {size} bytes {Convert.ToHexString(bytes)}");

		// Port 0 lets the system choose a free loopback port; the accepted peer receives whatever
		// the native code sends.
		using var listener = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
		listener.Bind(new IPEndPoint(IPAddress.Loopback, 0));
		listener.Listen();
		var client = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
		client.Connect(listener.LocalEndPoint);
		using Socket peer = listener.Accept();
		Module1.sendAll((uint)client.Handle, packet, size);
		// ClosePort closes the native socket so the peer's read reaches end of stream.
		// SetHandleAsInvalid keeps the managed Socket from closing that handle a second time.
		Module1.ClosePort((uint)client.Handle);
		client.SafeHandle.SetHandleAsInvalid();
		var received = new MemoryStream();
		new NetworkStream(peer).CopyTo(received);
		Console.WriteLine($"received: {received.Length} bytes, equal to the packet: {received.ToArray().AsSpan().SequenceEqual(bytes)}");
		Console.WriteLine($"packets: {Module1.getPacketNum((sigverse.MessageEncoder*)encoder)}");
		// releaseBuffer returns the buffer from offset 56, which is the packet just sent.
		Console.WriteLine($"buffer released: {Module1.releaseBuffer((sigverse.Encoder*)encoder) == packet}");

		byte* soundEncoder = stackalloc byte[132];
		// RawSound fills the last 24 bytes of the 132-byte SoundEncoder.
		var sound = (sigverse.RawSound*)(soundEncoder + 108);
		Console.WriteLine($"play without data: {Module1.play(sound)}");
		// The canonical WAVE header is 44 bytes, with the sample rate at byte 24, average bytes
		// per second at 28 and bits per sample at 34. These fill the first four RawSound fields;
		// for example, a 44,144-byte file gives a length of 44,100.
		byte[] wave = File.ReadAllBytes(args[0]);
		*(int*)sound = wave.Length - 44;
		*(int*)((byte*)sound + 4) = BitConverter.ToInt32(wave, 24);
		*(int*)((byte*)sound + 8) = BitConverter.ToInt32(wave, 28);
		*(ushort*)((byte*)sound + 12) = BitConverter.ToUInt16(wave, 34);
		fixed (byte* data = wave)
		{
			Module1.setData(sound, (sbyte*)data, wave.Length);
		}
		sigverse.RawSoundHeader* header = Module1.getRawSoundHeader(sound);
		Console.WriteLine($"length: {Module1.getLength(header)}, samples per second: {Module1.getSamplesPerSec(header)}, average bytes per second: {Module1.getAvgBytesPerSec(header)}, bits per sample: {Module1.getBitsPerSample(header)}");
		Console.WriteLine($"data length: {Module1.getDataLength((sigverse.SoundEncoder*)soundEncoder)}, play: {Module1.play(sound)}");
		Module1.freeData(sound);
		// After freeData the data length reads 0 and play returns false.
		Console.WriteLine($"after freeData: data length {Module1.getDataLength(sound)}, play: {Module1.play(sound)}");
	}
}
