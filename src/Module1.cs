/*
 * Builds and sends wire packets for message encoders and keeps raw sound data, working on native
 * memory through Win32, Winsock and C runtime imports. Native objects are reached by fixed byte
 * offsets: strings keep length at 20, capacity at 24, and text either inline at 4 or behind a
 * pointer stored there. Vectors keep begin and end pointers at 12 and 16. getPacket drives the
 * packet path: setHeader writes the common header, the name and string list follow, setFooter
 * closes it, and setPacketLength patches the total size back into the header. Pointers are stored
 * and read as 32-bit ints, so these layouts hold only in a 32-bit process.
 */
using System.Runtime.InteropServices;
using System.Security;

internal partial class Module1
{
	/// <summary>
	/// WSAGetLastError returns this when a non-blocking socket cannot take data yet; sendAll
	/// retries on it instead of failing.
	/// </summary>
	private const int WSAEWOULDBLOCK = 10035;

	/// <summary>
	/// Makes HeapAlloc zero the block, so new string and sound buffers start as all zero bytes.
	/// </summary>
	private const uint HEAP_ZERO_MEMORY = 8u;

	/// <summary>
	/// Tells PlaySoundA that its first argument points to a sound image in memory rather than a
	/// file name; with no async flag, the call returns after playback.
	/// </summary>
	private const uint SND_MEMORY = 4u;

	/// <summary>
	/// Each packet built by getPacket starts with this mark and ends with PACKET_END_MARK, both in
	/// network byte order.
	/// </summary>
	private const ushort PACKET_START_MARK = 0xABCD;

	private const ushort PACKET_END_MARK = 0xDCBA;

	[DllImport("kernel32.dll", EntryPoint = "Sleep", SetLastError = true, CallingConvention = CallingConvention.StdCall)]
	[SuppressUnmanagedCodeSecurity]
	public static extern void Sleep(uint dwMilliseconds);

	[DllImport("ws2_32.dll", EntryPoint = "send", SetLastError = true, CallingConvention = CallingConvention.StdCall)]
	[SuppressUnmanagedCodeSecurity]
	public static extern unsafe int send(uint s, sbyte* buf, int len, int flags);

	[DllImport("ws2_32.dll", EntryPoint = "WSACleanup", SetLastError = true, CallingConvention = CallingConvention.StdCall)]
	[SuppressUnmanagedCodeSecurity]
	public static extern int WSACleanup();

	[DllImport("ws2_32.dll", EntryPoint = "ioctlsocket", SetLastError = true, CallingConvention = CallingConvention.StdCall)]
	[SuppressUnmanagedCodeSecurity]
	public static extern unsafe int ioctlsocket(uint s, int cmd, uint* argp);

	[DllImport("ws2_32.dll", EntryPoint = "closesocket", SetLastError = true, CallingConvention = CallingConvention.StdCall)]
	[SuppressUnmanagedCodeSecurity]
	public static extern int closesocket(uint s);

	[DllImport("ws2_32.dll", EntryPoint = "connect", SetLastError = true, CallingConvention = CallingConvention.StdCall)]
	[SuppressUnmanagedCodeSecurity]
	public static extern unsafe int connect(uint s, sockaddr* name, int namelen);

	[DllImport("ws2_32.dll", EntryPoint = "gethostbyname", SetLastError = true, CallingConvention = CallingConvention.StdCall)]
	[SuppressUnmanagedCodeSecurity]
	public static extern unsafe hostent* gethostbyname(sbyte* name);

	[DllImport("ws2_32.dll", EntryPoint = "inet_addr", SetLastError = true, CallingConvention = CallingConvention.StdCall)]
	[SuppressUnmanagedCodeSecurity]
	public static extern unsafe uint inet_addr(sbyte* cp);

	[DllImport("ws2_32.dll", EntryPoint = "htons", SetLastError = true, CallingConvention = CallingConvention.StdCall)]
	[SuppressUnmanagedCodeSecurity]
	public static extern ushort htons(ushort hostshort);

	[DllImport("ws2_32.dll", EntryPoint = "WSAGetLastError", SetLastError = true, CallingConvention = CallingConvention.StdCall)]
	[SuppressUnmanagedCodeSecurity]
	public static extern int WSAGetLastError();

	[DllImport("ws2_32.dll", EntryPoint = "socket", SetLastError = true, CallingConvention = CallingConvention.StdCall)]
	[SuppressUnmanagedCodeSecurity]
	public static extern uint socket(int af, int type, int protocol);

	[DllImport("ws2_32.dll", EntryPoint = "WSAStartup", SetLastError = true, CallingConvention = CallingConvention.StdCall)]
	[SuppressUnmanagedCodeSecurity]
	public static extern unsafe int WSAStartup(ushort wVersionRequested, WSAData* lpWSAData);

	[DllImport("ws2_32.dll", EntryPoint = "htonl", SetLastError = true, CallingConvention = CallingConvention.StdCall)]
	[SuppressUnmanagedCodeSecurity]
	public static extern uint htonl(uint hostlong);

	[DllImport("msvcrt.dll", EntryPoint = "strncpy", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
	[SuppressUnmanagedCodeSecurity]
	public static extern unsafe sbyte* strncpy(sbyte* strDest, sbyte* strSource, uint count);

	[DllImport("msvcrt.dll", EntryPoint = "strlen", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
	[SuppressUnmanagedCodeSecurity]
	public static extern unsafe uint strlen(sbyte* str);

	[DllImport("msvcrt.dll", EntryPoint = "memcpy", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
	[SuppressUnmanagedCodeSecurity]
	public static extern unsafe void* memcpy(void* dest, void* src, uint count);

	[DllImport("msvcrt.dll", EntryPoint = "_invalid_parameter_noinfo", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
	[SuppressUnmanagedCodeSecurity]
	public static extern void _invalid_parameter_noinfo();

	[DllImport("winmm.dll", EntryPoint = "PlaySoundA", SetLastError = true, CallingConvention = CallingConvention.StdCall)]
	[SuppressUnmanagedCodeSecurity]
	public static extern unsafe int PlaySoundA(sbyte* pszSound, HINSTANCE__* hmod, uint fdwSound);

	[DllImport("kernel32.dll", EntryPoint = "HeapFree", SetLastError = true, CallingConvention = CallingConvention.StdCall)]
	[SuppressUnmanagedCodeSecurity]
	public static extern unsafe int HeapFree(void* hHeap, uint dwFlags, void* lpMem);

	[DllImport("kernel32.dll", EntryPoint = "CloseHandle", SetLastError = true, CallingConvention = CallingConvention.StdCall)]
	[SuppressUnmanagedCodeSecurity]
	public static extern unsafe int CloseHandle(void* hObject);

	[DllImport("kernel32.dll", EntryPoint = "ReadFile", SetLastError = true, CallingConvention = CallingConvention.StdCall)]
	[SuppressUnmanagedCodeSecurity]
	public static extern unsafe int ReadFile(void* hFile, void* lpBuffer, uint nNumberOfBytesToRead, uint* lpNumberOfBytesRead, _OVERLAPPED* lpOverlapped);

	[DllImport("kernel32.dll", EntryPoint = "GetFileSize", SetLastError = true, CallingConvention = CallingConvention.StdCall)]
	[SuppressUnmanagedCodeSecurity]
	public static extern unsafe uint GetFileSize(void* hFile, uint* lpFileSizeHigh);

	[DllImport("kernel32.dll", EntryPoint = "CreateFileA", SetLastError = true, CallingConvention = CallingConvention.StdCall)]
	[SuppressUnmanagedCodeSecurity]
	public static extern unsafe void* CreateFileA(sbyte* lpFileName, uint dwDesiredAccess, uint dwShareMode, _SECURITY_ATTRIBUTES* lpSecurityAttributes, uint dwCreationDisposition, uint dwFlagsAndAttributes, void* hTemplateFile);

	[DllImport("kernel32.dll", EntryPoint = "GetProcessHeap", SetLastError = true, CallingConvention = CallingConvention.StdCall)]
	[SuppressUnmanagedCodeSecurity]
	public static extern unsafe void* GetProcessHeap();

	[DllImport("kernel32.dll", EntryPoint = "HeapAlloc", SetLastError = true, CallingConvention = CallingConvention.StdCall)]
	[SuppressUnmanagedCodeSecurity]
	public static extern unsafe void* HeapAlloc(void* hHeap, uint dwFlags, uint dwBytes);

	internal static unsafe sbyte* stringCStr(std.basic_string* str)
	{
		// A capacity below 16 means the text lives in the 16-byte inline area starting at offset
		// 4; otherwise offset 4 holds a pointer to heap text.
		if (*(int*)((byte*)str + 24) < 16)
		{
			return (sbyte*)((byte*)str + 4);
		}
		return (sbyte*)(*(int*)((byte*)str + 4));
	}

	internal static unsafe std.basic_string* stringAssign(std.basic_string* str, sbyte* value)
	{
		uint length = strlen(value);
		// A new buffer is needed only when the text no longer fits inline and exceeds the current
		// capacity. For example, assigning 20 characters to a string of capacity 15 allocates 21
		// bytes and sets capacity to 20, while 10 characters go into an existing heap buffer of
		// capacity 31.
		if (length >= 16 && length > (uint)(*(int*)((byte*)str + 24)))
		{
			void* buffer = HeapAlloc(GetProcessHeap(), HEAP_ZERO_MEMORY, length + 1);
			// The old block is freed only when it was on the heap, since the inline area is part
			// of the string object itself.
			if (*(int*)((byte*)str + 24) >= 16)
			{
				HeapFree(GetProcessHeap(), 0u, (void*)(*(int*)((byte*)str + 4)));
			}
			*(int*)((byte*)str + 4) = (int)buffer;
			*(int*)((byte*)str + 24) = (int)length;
		}
		// Copies length + 1 bytes so the terminating zero comes along.
		memcpy(stringCStr(str), value, length + 1);
		*(int*)((byte*)str + 20) = (int)length;
		return str;
	}

	internal static unsafe int sendAll(uint sock, sbyte* data, int bytes)
	{
		int sent = 0;
		while (sent < bytes)
		{
			int n = send(sock, data + sent, bytes - sent, 0);
			// A would-block error retries at once from the same offset, so the loop spins until
			// the socket accepts data.
			if (n < 0 && WSAGetLastError() == WSAEWOULDBLOCK)
			{
				continue;
			}
			// A return of zero or any other error ends the loop and is passed back unchanged.
			if (n <= 0)
			{
				return n;
			}
			sent += n;
		}
		return (sent == bytes) ? sent : -1;
	}

	internal static void ClosePort(uint sock)
	{
		closesocket(sock);
	}

	internal static unsafe void initEncoder(sigverse.Encoder* encoder, sbyte* to, bool returnImmediate, double reachRadius)
	{
		// Bit 1 is always set, bit 2 marks return-immediate and bit 4 marks a reach radius;
		// assigning 1 first drops flags left by an earlier call.
		short* flags = (short*)((byte*)encoder + 12);
		*flags = 1;
		if (returnImmediate)
		{
			*flags |= 2;
		}
		// A null destination leaves the string at offset 16 as it was, so an earlier destination
		// stays in effect.
		if (to != null)
		{
			stringAssign((std.basic_string*)((byte*)encoder + 16), to);
		}
		// A negative radius, such as the -1.0 the shorter overload passes, leaves bit 4 clear and
		// the stored value untouched.
		if (reachRadius >= 0.0)
		{
			*flags |= 4;
			*(double*)((byte*)encoder + 48) = reachRadius;
		}
	}

	internal static unsafe void initEncoder(sigverse.Encoder* encoder, sbyte* to, bool returnImmediate)
	{
		initEncoder(encoder, to, returnImmediate, -1.0);
	}

	/// <summary>
	/// Writes the total packet size into bytes 2 and 3, which setHeader left as zero.
	/// </summary>
	internal static unsafe void setPacketLength(sigverse.Encoder* encoder, sbyte* data, ushort length)
	{
		*(ushort*)(data + 2) = htons(length);
	}

	/// <summary>
	/// Lays out the start mark at 0, a length placeholder at 2, the sequence number at 4 and the
	/// flags at 8. The destination string and an optional radius follow, and the return value is
	/// the position after them.
	/// </summary>
	internal static unsafe sbyte* setHeader(sigverse.Encoder* encoder, sbyte* ptr, int seq)
	{
		*(ushort*)ptr = htons(PACKET_START_MARK);
		*(ushort*)(ptr + 2) = 0;
		*(uint*)(ptr + 4) = htonl((uint)seq);
		short flags = *(short*)((byte*)encoder + 12);
		*(ushort*)(ptr + 8) = htons((ushort)flags);
		ptr += 10;

		sbyte* to = stringCStr((std.basic_string*)((byte*)encoder + 16));
		// The destination goes out as a 4-byte length followed by its characters without a
		// terminator.
		uint len = strlen(to);
		*(uint*)ptr = htonl(len);
		ptr += 4;
		if (len > 0)
		{
			strncpy(ptr, to, len);
			// The padded size is the next multiple of 4 above the length, so there is always at
			// least one spare byte: 5 characters take 8 bytes and 8 take 12.
			ptr += (len / 4 + 1) * 4;
		}

		// The radius is written as its high word from offset 52 and then its low word from offset
		// 48, each in network order, so the double goes out big-endian.
		if ((flags & 4) != 0)
		{
			*(uint*)ptr = htonl(*(uint*)((byte*)encoder + 52));
			*(uint*)(ptr + 4) = htonl(*(uint*)((byte*)encoder + 48));
			ptr += 8;
		}
		return ptr;
	}

	internal static unsafe sbyte* setFooter(sigverse.Encoder* encoder, sbyte* ptr)
	{
		*(ushort*)ptr = htons(PACKET_END_MARK);
		return ptr + 2;
	}

	/// <summary>
	/// The header holds total length at 0, samples per second at 4, average bytes per second at 8
	/// and bits per sample at 12.
	/// </summary>
	internal static unsafe int getLength(sigverse.RawSoundHeader* header)
	{
		return *(int*)header;
	}

	internal static unsafe uint getSamplesPerSec(sigverse.RawSoundHeader* header)
	{
		return *(uint*)((byte*)header + 4);
	}

	internal static unsafe uint getAvgBytesPerSec(sigverse.RawSoundHeader* header)
	{
		return *(uint*)((byte*)header + 8);
	}

	internal static unsafe ushort getBitsPerSample(sigverse.RawSoundHeader* header)
	{
		return *(ushort*)((byte*)header + 12);
	}

	internal static unsafe sigverse.RawSoundHeader* getRawSoundHeader(sigverse.RawSound* sound)
	{
		// The header sits at the start of a RawSound, so one address serves as both.
		return (sigverse.RawSoundHeader*)sound;
	}

	/// <summary>
	/// The data length lives at offset 16 and the heap data pointer at offset 20, just after the
	/// 16-byte header.
	/// </summary>
	internal static unsafe int getDataLength(sigverse.RawSound* sound)
	{
		return *(int*)((byte*)sound + 16);
	}

	internal static unsafe sbyte* getData(sigverse.RawSound* sound)
	{
		return (sbyte*)(*(int*)((byte*)sound + 20));
	}

	/// <summary>
	/// Serializes into the encoder's buffer at offset 56 and returns it with its size in *sz. With
	/// an empty destination, no radius, the name "ab" and no strings, the packet is 14 header
	/// bytes, 8 for the name, 4 for the count and 2 for the footer: 28 in all.
	/// </summary>
	internal static unsafe sbyte* getPacket(sigverse.MessageEncoder* encoder, int seq, int* sz)
	{
		sbyte* ptr = (sbyte*)(*(int*)((byte*)encoder + 56));
		ptr = setHeader((sigverse.Encoder*)encoder, ptr, seq);

		std.basic_string* name = (std.basic_string*)((byte*)encoder + 64);
		// A null text pointer is sent as length 0 with no characters.
		uint nameLength = (stringCStr(name) != null) ? strlen(stringCStr(name)) : 0u;
		*(uint*)ptr = htonl(nameLength);
		ptr += 4;
		if (nameLength > 0)
		{
			strncpy(ptr, stringCStr(name), nameLength);
			ptr += (nameLength / 4 + 1) * 4;
		}

		// The string list at offset 92 follows as a count, then each string in the same
		// length-plus-padding form as the name.
		std.vector* strings = (std.vector*)((byte*)encoder + 92);
		uint count = vectorSize(strings);
		*(uint*)ptr = htonl(count);
		ptr += 4;
		for (uint i = 0u; i < count; i++)
		{
			sbyte* str = stringCStr(vectorAt(strings, i));
			uint strLength = (str != null) ? strlen(str) : 0u;
			*(uint*)ptr = htonl(strLength);
			ptr += 4;
			if (strLength > 0)
			{
				strncpy(ptr, str, strLength);
				ptr += (strLength / 4 + 1) * 4;
			}
		}

		ptr = setFooter((sigverse.Encoder*)encoder, ptr);
		// The size is measured only after the footer is written, so the length field is filled in
		// last.
		sbyte* buffer = (sbyte*)(*(int*)((byte*)encoder + 56));
		*sz = (int)(ptr - buffer);
		setPacketLength((sigverse.Encoder*)encoder, buffer, (ushort)(*sz));
		return buffer;
	}

	internal static unsafe int getDataLength(sigverse.SoundEncoder* encoder)
	{
		// A SoundEncoder holds its RawSound at offset 108, and this overload and the next forward
		// to the RawSound accessors.
		return getDataLength((sigverse.RawSound*)((byte*)encoder + 108));
	}

	internal static unsafe sbyte* getData(sigverse.SoundEncoder* encoder)
	{
		return getData((sigverse.RawSound*)((byte*)encoder + 108));
	}

	internal static unsafe uint vectorSize(std.vector* vector)
	{
		// Elements are 28 bytes apart, so begin and end pointers 84 bytes apart mean 3 strings.
		return (uint)((*(int*)((byte*)vector + 16) - *(int*)((byte*)vector + 12)) / 28);
	}

	internal static unsafe std.basic_string* vectorAt(std.vector* vector, uint pos)
	{
		// An out-of-range position is reported through the C runtime's invalid-parameter handler.
		if (pos >= vectorSize(vector))
		{
			_invalid_parameter_noinfo();
		}
		return (std.basic_string*)(*(int*)((byte*)vector + 12) + (int)(pos * 28u));
	}

	internal static unsafe bool setData(sigverse.RawSound* sound, sbyte* data, int datalen)
	{
		// Any previous block is released first, so the sound holds at most one heap buffer.
		freeData(sound);
		void* buffer = HeapAlloc(GetProcessHeap(), HEAP_ZERO_MEMORY, (uint)datalen);
		*(int*)((byte*)sound + 20) = (int)buffer;
		// The pointer is stored before the null check, so a failed allocation leaves the field
		// null and returns false without copying.
		if (buffer == null)
		{
			return false;
		}
		memcpy(buffer, data, (uint)datalen);
		*(int*)((byte*)sound + 16) = datalen;
		return true;
	}

	internal static unsafe void freeData(sigverse.RawSound* sound)
	{
		// A null pointer means nothing to free; after freeing, the pointer and length are both
		// zeroed, so a second call does nothing.
		if (*(int*)((byte*)sound + 20) != 0)
		{
			HeapFree(GetProcessHeap(), 0u, (void*)(*(int*)((byte*)sound + 20)));
			*(int*)((byte*)sound + 20) = 0;
			*(int*)((byte*)sound + 16) = 0;
		}
	}

	internal static unsafe bool play(sigverse.RawSound* sound)
	{
		// A zero length returns false without calling PlaySoundA.
		if (*(int*)((byte*)sound + 16) == 0)
		{
			return false;
		}
		return PlaySoundA((sbyte*)(*(int*)((byte*)sound + 20)), null, SND_MEMORY) != 0;
	}

	internal static unsafe sbyte* releaseBuffer(sigverse.Encoder* encoder)
	{
		// The buffer passes to the caller, and clearing the field means the encoder no longer
		// refers to it.
		sbyte* buffer = (sbyte*)(*(int*)((byte*)encoder + 56));
		*(int*)((byte*)encoder + 56) = 0;
		return buffer;
	}

	internal static unsafe int getPacketNum(sigverse.MessageEncoder* encoder)
	{
		// getPacket puts a whole message into a single packet, so the count is 1.
		return 1;
	}
}
