/* Replacement for msvcrt.dll's wcscpy_s, on the 16-bit characters that .NET passes as char*. */
#include <errno.h>
#include <stddef.h>
#include <stdint.h>

int wcscpy_s(uint16_t *dest, size_t destSize, const uint16_t *src)
{
	size_t i;
	if (dest == NULL || destSize == 0)
	{
		return EINVAL;
	}
	for (i = 0; i < destSize; i++)
	{
		dest[i] = src[i];
		if (src[i] == 0)
		{
			return 0;
		}
	}
	dest[0] = 0;
	return ERANGE;
}
