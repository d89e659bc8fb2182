// Stand-in for System.Runtime.InteropServices.NativeLibrary, which .NET Framework 4.8 lacks:
// Load/TryLoad/GetExport/TryGetExport/Free over dlopen/dlsym/dlclose (LoadLibraryW on Windows).
#if NETFRAMEWORK
namespace System.Runtime.InteropServices;

internal static class NativeLibrary
{
    const int RtldNow = 2;
    static bool Windows => Environment.OSVersion.Platform == PlatformID.Win32NT;

    public static IntPtr Load(string libraryPath)
    {
        if (TryLoad(libraryPath, out var handle)) return handle;
        throw new DllNotFoundException(Windows
            ? $"Unable to load DLL '{libraryPath}' (error {Marshal.GetLastWin32Error()})."
            : $"Unable to load shared library '{libraryPath}': {LastError()}");
    }

    public static bool TryLoad(string libraryPath, out IntPtr handle)
    {
        handle = Windows ? LoadLibraryW(libraryPath) : Dl.Open(libraryPath, RtldNow);
        return handle != IntPtr.Zero;
    }

    public static IntPtr GetExport(IntPtr handle, string name)
    {
        if (TryGetExport(handle, name, out var address)) return address;
        throw new EntryPointNotFoundException($"Unable to find an entry point named '{name}' in shared library.");
    }

    public static bool TryGetExport(IntPtr handle, string name, out IntPtr address)
    {
        address = Windows ? GetProcAddress(handle, name) : Dl.Symbol(handle, name);
        return address != IntPtr.Zero;
    }

    public static void Free(IntPtr handle)
    {
        if (handle == IntPtr.Zero) return;
        if (Windows) FreeLibrary(handle); else Dl.Close(handle);
    }

    static string LastError() => Marshal.PtrToStringAnsi(Dl.Error()) ?? "unknown error";

    // libdl.so.2 on glibc before 2.34; libc carries the same symbols afterwards.
    static class Dl
    {
        static bool useLibc;
        public static IntPtr Open(string path, int flags) => Call(() => DlOpen2(path, flags), () => DlOpenC(path, flags));
        public static IntPtr Symbol(IntPtr handle, string name) => Call(() => DlSym2(handle, name), () => DlSymC(handle, name));
        public static int Close(IntPtr handle) => Call(() => DlClose2(handle), () => DlCloseC(handle));
        public static IntPtr Error() => Call(DlError2, DlErrorC);

        static T Call<T>(Func<T> dl, Func<T> libc)
        {
            if (!useLibc)
                try { return dl(); } catch (DllNotFoundException) { useLibc = true; }
            return libc();
        }

        [DllImport("libdl.so.2", EntryPoint = "dlopen")] static extern IntPtr DlOpen2(string path, int flags);
        [DllImport("libdl.so.2", EntryPoint = "dlsym")] static extern IntPtr DlSym2(IntPtr handle, string name);
        [DllImport("libdl.so.2", EntryPoint = "dlclose")] static extern int DlClose2(IntPtr handle);
        [DllImport("libdl.so.2", EntryPoint = "dlerror")] static extern IntPtr DlError2();
        [DllImport("libc", EntryPoint = "dlopen")] static extern IntPtr DlOpenC(string path, int flags);
        [DllImport("libc", EntryPoint = "dlsym")] static extern IntPtr DlSymC(IntPtr handle, string name);
        [DllImport("libc", EntryPoint = "dlclose")] static extern int DlCloseC(IntPtr handle);
        [DllImport("libc", EntryPoint = "dlerror")] static extern IntPtr DlErrorC();
    }

    [DllImport("kernel32", CharSet = CharSet.Unicode, SetLastError = true)] static extern IntPtr LoadLibraryW(string path);
    [DllImport("kernel32", CharSet = CharSet.Ansi)] static extern IntPtr GetProcAddress(IntPtr module, string name);
    [DllImport("kernel32")] static extern bool FreeLibrary(IntPtr module);
}
#endif
