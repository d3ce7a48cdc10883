// Stand-in for the outside PInvoke library (User32 part): only the member DalveLio calls, as a
// real DllImport of the Windows API.
using System;
using System.Runtime.InteropServices;

namespace PInvoke
{
    public static class User32
    {
        [DllImport("user32.dll", SetLastError = true)]
        public static extern bool SetForegroundWindow(IntPtr hWnd);
    }
}
