/* Stand-in for coredll.dll, the hand-held's operating system library: each call prints one line
   naming itself to stderr and returns 1 (TRUE), as the device would on success. */
#include <stdio.h>

int ShowWindow(void *hwnd, int cmd)
{
	fprintf(stderr, "coredll: ShowWindow(%p, %d)\n", hwnd, cmd);
	return 1;
}

int MessageBeep(int type)
{
	fprintf(stderr, "coredll: MessageBeep(%d)\n", type);
	return 1;
}
