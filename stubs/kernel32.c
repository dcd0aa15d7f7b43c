/* Stand-in for the kernel32 calls of NativeMethods (libkernel32.so); a handle is a file descriptor. */
#include <stdint.h>
#include <unistd.h>

intptr_t GetStdHandle(int32_t id)
{
	return id <= -10 && id >= -12 ? -10 - id : -1;
}

intptr_t GetCurrentProcess(void)
{
	return -1;
}

/* On failure dup() sets errno, which .NET hands to GetLastWin32Error. */
int DuplicateHandle(intptr_t sourceProcess, intptr_t source, intptr_t targetProcess, intptr_t *target, uint32_t access, int inherit, uint32_t options)
{
	return (*target = dup(source)) >= 0;
}
