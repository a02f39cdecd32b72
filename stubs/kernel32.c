/* Stand-in for Windows' kernel32 on Linux: the one call src/Entry.cs makes. Built into
   libkernel32.so beside GWIdle.exe; there is no Windows DLL search path to change here. */
int SetDllDirectory(const void *path)
{
    return 1;
}
