// Stand-in support (not part of Windows): how the host hands the cursor, the keyboard callback and
// the command callback to the native libuser32stub.so.
using System.Runtime.InteropServices;

namespace User32Stub
{
    public static class NativeHost
    {
        private const string Library = "libuser32stub.so";

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public delegate void KeyCallback(int virtualKey, int up);

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public delegate void CommandCallback([MarshalAs(UnmanagedType.LPStr)] string command);

        [DllImport(Library, EntryPoint = "user32stub_set_cursor")]
        public static extern void SetCursor(int x, int y);

        [DllImport(Library, EntryPoint = "user32stub_set_key_callback")]
        public static extern void SetKeyCallback(KeyCallback callback);

        [DllImport(Library, EntryPoint = "user32stub_set_command_callback")]
        public static extern void SetCommandCallback(CommandCallback callback);
    }
}
