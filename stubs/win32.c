/* Stand-in for the Windows system libraries that src/Module1.cs imports (kernel32, ws2_32, msvcrt, winmm); built as each of their .dll names. */
#define _GNU_SOURCE
#define send system_send
#include <sys/socket.h>
#undef send
#include <sys/mman.h>
#include <errno.h>
#include <stdlib.h>
#include <unistd.h>

static __thread int last_error;

void *GetProcessHeap(void)
{
	return (void *)1;
}

void *HeapAlloc(void *heap, unsigned int flags, unsigned int bytes)
{
	unsigned long size = bytes + 16ul;
	for (unsigned long at = 0x10000000ul; at + size <= 0x80000000ul; at += 0x10000ul)
	{
		unsigned long *block = mmap((void *)at, size, PROT_READ | PROT_WRITE, MAP_PRIVATE | MAP_ANONYMOUS | MAP_FIXED_NOREPLACE, -1, 0);
		if (block == (void *)at)
		{
			block[0] = size;
			return block + 2;
		}
		if (block != MAP_FAILED)
			munmap(block, size);
	}
	return 0;
}

int HeapFree(void *heap, unsigned int flags, void *mem)
{
	unsigned long *block = (unsigned long *)mem - 2;
	return munmap(block, block[0]) == 0;
}

int send(unsigned int s, signed char *buf, int len, int flags)
{
	int n = (int)sendto((int)s, buf, (unsigned long)len, flags | MSG_NOSIGNAL, 0, 0);
	if (n < 0)
		last_error = (errno == EAGAIN || errno == EWOULDBLOCK) ? 10035 : errno;
	return n;
}

int WSAGetLastError(void)
{
	return last_error;
}

int closesocket(unsigned int s)
{
	return close((int)s);
}

unsigned short htons(unsigned short v)
{
	unsigned char b[2] = { v >> 8, v };
	return *(unsigned short *)b;
}

unsigned int htonl(unsigned int v)
{
	unsigned char b[4] = { v >> 24, v >> 16, v >> 8, v };
	return *(unsigned int *)b;
}

unsigned int strlen(const signed char *s)
{
	unsigned int n = 0;
	while (s[n])
		n++;
	return n;
}

signed char *strncpy(signed char *dst, const signed char *src, unsigned int n)
{
	unsigned int i = 0;
	for (; i < n && src[i]; i++)
		dst[i] = src[i];
	for (; i < n; i++)
		dst[i] = 0;
	return dst;
}

void *memcpy(void *dst, const void *src, unsigned int n)
{
	for (unsigned int i = 0; i < n; i++)
		((unsigned char *)dst)[i] = ((const unsigned char *)src)[i];
	return dst;
}

void _invalid_parameter_noinfo(void)
{
	abort();
}

int PlaySoundA(const signed char *sound, void *module, unsigned int flags)
{
	const signed char *riff = (const signed char *)"RIFF", *wave = (const signed char *)"WAVE";
	if (!(flags & 4))
		return 0;
	for (int i = 0; i < 4; i++)
		if (sound[i] != riff[i] || sound[8 + i] != wave[i])
			return 0;
	return 1;
}
