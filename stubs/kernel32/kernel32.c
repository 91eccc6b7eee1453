/* Stand-in for the two Windows console functions that Komut calls (kernel32.dll), for Mono off
   Windows only: App.config maps kernel32.dll here. A process on Linux already has its terminal's
   standard streams, so both report success and change nothing. */
int AttachConsole(int pid) { (void)pid; return 1; }
int AllocConsole(void) { return 1; }
