/*
 * Declares empty structures whose only content is an explicit byte size, so that pointer
 * arithmetic and stackalloc reserve the native sizes. No fields are declared, and callers reach
 * every field through raw byte offsets.
 */
using System.Runtime.InteropServices;

namespace std
{
	/// <summary>
	/// The 28-byte size makes strings + i advance 28 bytes per element, matching the count * 28
	/// allocations.
	/// </summary>
	[StructLayout(LayoutKind.Sequential, Size = 28)]
	internal struct basic_string
	{
	}

	[StructLayout(LayoutKind.Sequential, Size = 24)]
	internal struct vector
	{
	}
}

namespace sigverse
{
	[StructLayout(LayoutKind.Sequential, Size = 64)]
	internal struct Encoder
	{
	}

	/// <summary>
	/// The same 116-byte block is also passed as a 64-byte Encoder, and the string right after it,
	/// at offset 64, is assigned separately.
	/// </summary>
	[StructLayout(LayoutKind.Sequential, Size = 116)]
	internal struct MessageEncoder
	{
	}

	/// <summary>
	/// The RawSound part sits at offset 108, taking the last 24 bytes.
	/// </summary>
	[StructLayout(LayoutKind.Sequential, Size = 132)]
	internal struct SoundEncoder
	{
	}

	[StructLayout(LayoutKind.Sequential, Size = 24)]
	internal struct RawSound
	{
	}

	[StructLayout(LayoutKind.Sequential, Size = 16)]
	internal struct RawSoundHeader
	{
	}
}

[StructLayout(LayoutKind.Sequential, Size = 16)]
internal struct sockaddr
{
}

[StructLayout(LayoutKind.Sequential, Size = 16)]
internal struct hostent
{
}

[StructLayout(LayoutKind.Sequential, Size = 400)]
internal struct WSAData
{
}

[StructLayout(LayoutKind.Sequential, Size = 4)]
internal struct HINSTANCE__
{
}

[StructLayout(LayoutKind.Sequential, Size = 20)]
internal struct _OVERLAPPED
{
}

[StructLayout(LayoutKind.Sequential, Size = 12)]
internal struct _SECURITY_ATTRIBUTES
{
}
