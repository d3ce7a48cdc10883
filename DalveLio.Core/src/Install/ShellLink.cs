/*
 * Makes a Windows shortcut: a ShellLink COM object is created when the instance is constructed,
 * Target and Arguments are set on it through IShellLinkW, and Save writes the .lnk file through
 * IPersistFile. Set the properties before calling Save. Dispose releases the COM object, after
 * which any other member of this instance fails.
 */
using System;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using System.Text;

namespace DalveLio.Core.Install
{
    /// <summary>
    /// A Windows shortcut (.lnk) written through the shell's ShellLink object.
    /// </summary>
    public class ShellLink : IDisposable
    {
        /// <summary>
        /// Creating the ComImport class makes the COM object, and the cast queries it for
        /// IShellLinkW.
        /// </summary>
        private IShellLinkW _link = (IShellLinkW)new CShellLink();

        public string Target
        {
            // Write-only; the value goes straight to the COM object and cannot be read back here.
            set => _link.SetPath(value);
        }

        public string Arguments
        {
            set => _link.SetArguments(value);
        }

        /// <summary>
        /// The true argument makes the saved path the object's current file.
        /// </summary>
        public void Save(string path)
        {
            ((IPersistFile)_link).Save(path, true);
        }

        public void Dispose()
        {
            if (_link != null)
            {
                // Releases every reference the runtime holds to the object; setting the field to
                // null makes a second Dispose do nothing.
                Marshal.FinalReleaseComObject(_link);
                _link = null;
            }
        }

        /// <summary>
        /// With ComImport and this class id, new CShellLink() creates the COM object rather than an
        /// ordinary .NET object.
        /// </summary>
        [ComImport, Guid("00021401-0000-0000-C000-000000000046")]
        private class CShellLink
        {
        }

        /// <summary>
        /// The slots before SetArguments and SetPath are declared so the two land in their places.
        /// </summary>
        [ComImport, InterfaceType(ComInterfaceType.InterfaceIsIUnknown), Guid("000214F9-0000-0000-C000-000000000046")]
        private interface IShellLinkW
        {
            /// <summary>
            /// InterfaceIsIUnknown puts these slots right after IUnknown's three methods.
            /// Reordering or removing any of them would make SetPath and SetArguments call other
            /// methods.
            /// </summary>
            void GetPath([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder file, int maxPath, IntPtr findData, uint flags);
            void GetIDList(out IntPtr idList);
            void SetIDList(IntPtr idList);
            void GetDescription([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder name, int maxName);
            void SetDescription([MarshalAs(UnmanagedType.LPWStr)] string name);
            void GetWorkingDirectory([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder dir, int maxPath);
            void SetWorkingDirectory([MarshalAs(UnmanagedType.LPWStr)] string dir);
            void GetArguments([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder args, int maxPath);
            void SetArguments([MarshalAs(UnmanagedType.LPWStr)] string args);
            void GetHotkey(out short hotkey);
            void SetHotkey(short hotkey);
            void GetShowCmd(out int showCmd);
            void SetShowCmd(int showCmd);
            void GetIconLocation([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder iconPath, int iconPathLength, out int iconIndex);
            void SetIconLocation([MarshalAs(UnmanagedType.LPWStr)] string iconPath, int iconIndex);
            void SetRelativePath([MarshalAs(UnmanagedType.LPWStr)] string relativePath, uint reserved);
            void Resolve(IntPtr hwnd, uint flags);
            void SetPath([MarshalAs(UnmanagedType.LPWStr)] string file);
        }
    }
}
