/* Stand-in for user32.dll's SendMessageW: a desktop with no windows, where every message answers 0. */
long SendMessageW(void *hWnd, unsigned int msg, unsigned long wParam, long lParam)
{
	return 0;
}
