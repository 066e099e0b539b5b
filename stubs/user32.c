/* Stand-in for the "DBWin" debug-message viewer that Rin finds through user32.dll:
   FindWindow answers its window, GetWindow its edit child, and the text that
   EM_REPLACESEL puts into that child is written to standard error. */
#include <stdio.h>
#include <string.h>

#define GW_CHILD 5
#define EM_REPLACESEL 0x00C2

static char DbWin, DbWinEdit;

void *FindWindow(const char *ClsName, const char *WinName)
{
	return (ClsName != NULL && strcmp(ClsName, "DBWin") == 0 ? &DbWin : NULL);
}

void *GetWindow(void *hWnd, int cmd)
{
	return (hWnd == &DbWin && cmd == GW_CHILD ? &DbWinEdit : NULL);
}

int SendMessage(void *hWnd, unsigned int Msg, void *wParam, void *lParam)
{
	if (hWnd != &DbWinEdit)
		return (0);
	if (Msg == EM_REPLACESEL) {
		fputs((const char *)lParam, stderr);
		fflush(stderr);
	}
	return (1);
}
