/* Stand-in for Windows' kernel32.dll: only SetDefaultDllDirectories, which Program.Main calls
 * first. Linux has no DLL search order to restrict, so it answers success. The start puts it into
 * the process with LD_PRELOAD, because Mono resolves kernel32.dll inside its own process. */
int SetDefaultDllDirectories(unsigned int directoryFlags) {
  (void) directoryFlags;
  return 1;
}
