/* Stand-in for Windows user32.dll (IsIconic, ShowWindow, SetForegroundWindow), which Mono lacks; no window is touched. */
int IsIconic(void *hWnd) { return 0; }
int ShowWindow(void *hWnd, int nCmdShow) { return 0; }
int SetForegroundWindow(void *hWnd) { return 0; }
