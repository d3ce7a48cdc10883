/*
 * Starts programs in the interactive user's session, including when the current process runs as
 * SYSTEM. Each public entry point reads WindowsIdentity.IsSystem and, for a SYSTEM caller, wraps
 * the launch in an OsLoginUserImpersonator created with -1 and disposed when the launch ends. The
 * first entry point turns the target into a .lnk or .url file through GetShortcut and passes that
 * file to explorer.exe. The second uses shell execute directly. The third writes a command into a
 * temporary batch file and opens it through Explorer, using CreateProcessAsUser for SYSTEM and
 * cmd.exe otherwise. Temporary files are deleted by background tasks after a fixed delay.
 */
namespace DalveLio.Core.Install
{
    using System;
    using System.Diagnostics;
    using System.IO;
    using System.Runtime.InteropServices;
    using System.Security.Principal;
    using System.Text;
    using System.Threading.Tasks;
    using Microsoft.Extensions.Logging;
    using PInvoke;
    using DalveLio.Core.Common;
    using DalveLio.Core.Security;
    using static PInvoke.Kernel32;

    /// <summary>
    /// Launches a process as a different user.
    /// </summary>
    public class AppLaunchHelper
    {
        /// <summary>
        /// Process.Start returns without waiting for Explorer to read the shortcut, so the
        /// temporary file is kept this long before it is removed.
        /// </summary>
        private const int TempShortcutCleanupDelayMilliseconds = 3000;

        private const int CSIDL_Desktop = 0x0000; // <desktop>

        /// <summary>
        /// The class id of the service that identifies the desktop window: SID_STopLevelBrowser.
        /// </summary>
        private static readonly Guid SID_STopLevelBrowser = new Guid("4C96BE40-915C-11CF-99D3-00AA004AE837");

        /// <summary>
        /// Swc <see cref="SHWINDOWCLASS"/>
        /// </summary>
        private const int SWC_DESKTOP = 0x08;

        /// <summary>
        /// Swfo <see cref="SHWINDOWFINDOPTIONS"/>
        /// </summary>
        private const int SWFO_NEEDDISPATCH = 0x01;

        private const int SW_SHOWNORMAL = 1;

        private const int SVGIO_BACKGROUND = 0;

        /// <summary>
        /// Start a target process without elevated on target user session.
        /// </summary>
        /// <param name="path">target.</param>
        /// <param name="args">target args.</param>
        /// <param name="logger">Logger instance</param>
        public static void StartProcessOnOsLoginUserWithoutElevated(string path, string args = null, ILogger logger = null)
        {
            // Only a SYSTEM caller sets up impersonation; any other caller runs the launch under
            // its own identity.
            bool isSystem = false;

            // The identity is disposed as soon as IsSystem has been read, because nothing later
            // needs it.
            using (WindowsIdentity identity = WindowsIdentity.GetCurrent())
            {
                isSystem = identity.IsSystem;
            }

            OsLoginUserImpersonator osLoginUserObj = null;
            // UserName stays empty and is passed to GetShortcut; GetCurrentLogonTempPath, which
            // receives it, does not read it.
            var UserName = string.Empty;
            if (isSystem)
            {
                // The impersonation lasts until Dispose in the finally block, so everything in the
                // try runs under it, including writing the shortcut file.
                osLoginUserObj = new OsLoginUserImpersonator(-1);
            }

            try
            {
                // Variables are expanded first, so a path written as %ProgramFiles%\App\app.exe
                // reaches GetShortcut as an absolute path that Uri.TryCreate can parse.
                var expandedPath = Environment.ExpandEnvironmentVariables(path);
                // Existing .lnk or .url paths come back unchanged, other file paths get a new
                // .lnk, and other URIs get a new .url; createdTemporaryShortcut says whether the
                // returned file must be cleaned up.
                var realPath = GetShortcut(expandedPath, args, UserName, out var createdTemporaryShortcut);
                // An empty result means the expanded path was not an absolute URI; the
                // FormatException is caught below and only logged, so the caller gets no
                // exception.
                if (string.IsNullOrEmpty(realPath))
                {
                    throw new FormatException("path format error.");
                }

                // Explorer receives the shortcut instead of the target itself, and the target runs
                // with whatever arguments the shortcut stores.
                var processStartInfo = new ProcessStartInfo(
                    Path.Combine(
                        Environment.ExpandEnvironmentVariables("%systemroot%"),
                        "explorer.exe"),
                    realPath);

                // With shell execute off, explorer.exe is started directly as an executable, and
                // realPath becomes its command-line argument.
                processStartInfo.UseShellExecute = false;

                // Disposing the Process object only releases its handle; Explorer keeps running
                // and is not waited for, and the ?. covers a null return.
                Process.Start(processStartInfo)?.Dispose();

                if (createdTemporaryShortcut)
                {
                    // Deletion runs on a pool thread so this method returns at once; a failure to
                    // delete, such as a file still in use, is only logged at debug level.
                    Task.Run(() =>
                    {
                        try
                        {
                            System.Threading.Thread.Sleep(TempShortcutCleanupDelayMilliseconds);

                            if (File.Exists(realPath))
                            {
                                File.Delete(realPath);
                            }
                        }
                        catch (Exception ex)
                        {
                            logger?.LogDebug($"failed to delete temporary shortcut {realPath} with error {ex.Message}");
                        }
                    });
                }
            }
            catch (Exception ex)
            {
                // Every failure in the try ends here, including the FormatException above and a
                // failed Explorer start, and it is reported only through the optional logger.
                logger?.LogError($"failed to launch App with error {ex.Message}");
            }
            finally
            {
                // Runs after both success and failure; the impersonator is null when the caller
                // was not SYSTEM.
                osLoginUserObj?.Dispose();
            }
        }

        /// <summary>
        /// Start a target process on target user session.
        /// </summary>
        /// <param name="path">target.</param>
        /// <param name="args">target args.</param>
        public static void StartProcessOnOsLoginUser(string path, string args)
        {
            // Uses the same SYSTEM check as the method above: only a SYSTEM caller gets an
            // impersonator.
            bool isSystem = false;

            using (WindowsIdentity identity = WindowsIdentity.GetCurrent())
            {
                isSystem = identity.IsSystem;
            }

            OsLoginUserImpersonator osLoginUserObj = null;
            if (isSystem)
            {
                osLoginUserObj = new OsLoginUserImpersonator(-1);
            }

            try
            {
                // With shell execute on, path may also be a document or other file that its
                // associated program opens, not only an executable.
                var info = new ProcessStartInfo(path, args);
                info.UseShellExecute = true;
                // The working directory is the folder containing path, taken from the string
                // alone; Directory.GetParent returns null for a root such as C:\, and reading
                // FullName would then throw.
                info.WorkingDirectory = Directory.GetParent(path).FullName;

                // Process.Start returns null when shell execute starts no new process, for example
                // when an existing one handles the request; then nothing needs disposing.
                var processOs = Process.Start(info);
                if (processOs == null)
                {
                    return;
                }

                processOs.Dispose();
            }
            finally
            {
                // This method has no catch, so exceptions from Process.Start reach the caller
                // after the impersonator is disposed.
                osLoginUserObj?.Dispose();
            }
        }

        /// <summary>
        /// Starts a process through Explorer as the logged-on user.
        /// </summary>
        /// <param name="workingDirectory">
        /// Path to the working directory to be used for the process
        /// </param>
        /// <param name="arguments">
        /// Arguments to the process to start.
        /// </param>
        /// <param name="isHiddenWindow">Whether the started window is hidden.</param>
        /// <param name="closeWindow">Whether the started process is terminated after a short delay.</param>
        /// <param name="logger">Logger instance</param>
        public static unsafe void StartProcessAsUserWithExplorer(
            string workingDirectory,
            string arguments,
            bool isHiddenWindow,
            bool closeWindow,
            ILogger logger)
        {
            // Holds either the batch file path or, when there are no arguments, just the Explorer
            // name; only isTemporaryBatchFile tells which.
            string tempPathForBat;
            const string explorerExe = "Explorer.exe";
            var windowsPath = Environment.GetFolderPath(Environment.SpecialFolder.Windows);
            var explorerExeWindowsPath = Path.Combine(windowsPath, "explorer.exe");
            var isTemporaryBatchFile = false;

            // Non-empty arguments are treated as a command line: they become the first line of a
            // batch file followed by EXIT, and Explorer then opens that file. For example,
            // "app.exe /x" gives the lines app.exe /x and EXIT.
            if (!string.IsNullOrEmpty(arguments))
            {
                logger?.LogDebug($"Launching file using user token: \"{explorerExe}\" {arguments}");

                // GetRandomFileName already includes a random extension, so the name looks like
                // k3j2f1ab.x7q.bat; the final .bat decides how Explorer opens it.
                var batFileName = Path.GetRandomFileName() + ".bat";
                tempPathForBat = Path.Combine(Path.GetTempPath(), batFileName);

                // The writer is disposed before any process is started, so the complete content is
                // on disk when Explorer opens the file.
                using (TextWriter tempFile = new StreamWriter(tempPathForBat))
                {
                    logger?.LogDebug($"arguments is empty");

                    var tempFileContent = new StringBuilder();
                    tempFileContent.AppendLine(arguments ?? string.Empty);
                    // EXIT ends the batch run, so its console closes once the command returns.
                    tempFileContent.AppendLine("EXIT");
                    tempFile.Write(tempFileContent.ToString());
                    tempFile.Flush();
                }

                isTemporaryBatchFile = true;
            }
            else
            {
                // With no arguments only Explorer itself is started, and no file is created that
                // would later need deleting.
                tempPathForBat = explorerExe;
                logger?.LogDebug($"Launching file using user token: \"{explorerExe}\"");
            }

            using (WindowsIdentity identity = WindowsIdentity.GetCurrent())
            {
                logger?.LogDebug($"Launching process as {identity.Name}: WorkingDir = {workingDirectory}, FileName = {explorerExe}, Arguments = {arguments}, IsHiddenWindow = {isHiddenWindow}");

                // A SYSTEM caller creates the process with the logged-on user's token through
                // CreateProcessAsUser; any other caller starts it through cmd.exe under its own
                // identity in the else branch.
                if (identity.IsSystem)
                {
                    logger?.LogDebug($"Running as System, so impersonating");

                    // Impersonation lasts only for this block. CreateProcessAsUser below takes the
                    // user's primary token, so the child runs as that user, not SYSTEM.
                    using (OsLoginUserImpersonator osLoginUserObj = new OsLoginUserImpersonator(-1))
                    {
                        using (WindowsIdentity impersonatedIdentity = WindowsIdentity.GetCurrent())
                        {
                            logger?.LogDebug($"Impersonating {impersonatedIdentity.Name}");

                            // Both attribute blocks carry only their size, so the new process and
                            // thread handles get default security and are not inheritable.
                            SECURITY_ATTRIBUTES pSec = new SECURITY_ATTRIBUTES();
                            pSec.nLength = Marshal.SizeOf(pSec);

                            // CREATE_NEW_CONSOLE gives the new process its own console instead of
                            // sharing the caller's.
                            CreateProcessFlags flags = CreateProcessFlags.CREATE_NEW_CONSOLE | CreateProcessFlags.NORMAL_PRIORITY_CLASS;

                            SECURITY_ATTRIBUTES tSec = new SECURITY_ATTRIBUTES();
                            tSec.nLength = Marshal.SizeOf(tSec);

                            STARTUPINFO sInfo = new STARTUPINFO();
                            sInfo.cb = Marshal.SizeOf(sInfo);
                            // The desktop name must stay in unmanaged memory until
                            // CreateProcessAsUser returns; it is freed right after the call.
                            IntPtr desktop = Marshal.StringToHGlobalUni("winsta0\\default");
                            sInfo.lpDesktop = (char*)desktop;

                            // wShowWindow is read only when STARTF_USESHOWWINDOW is set, so both
                            // are needed to hide the window.
                            if (isHiddenWindow)
                            {
                                sInfo.dwFlags = StartupInfoFlags.STARTF_USESHOWWINDOW;
                                sInfo.wShowWindow = 0; // SW_HIDE
                            }

                            PROCESS_INFORMATION procInfo = new PROCESS_INFORMATION();
                            // The command line is Explorer.exe alone or Explorer.exe followed by
                            // the quoted batch path, as in Explorer.exe
                            // "C:\Temp\k3j2f1ab.x7q.bat", and the system finds Explorer.exe from
                            // it. The batch file was written to the caller's temp folder before
                            // impersonation began, and the null environment block gives the child
                            // the calling process's environment.
                            bool success = CreateProcessAsUser(
                                osLoginUserObj.UserToken,
                                null,
                                string.IsNullOrEmpty(arguments) ? explorerExe : explorerExe + " \"" + tempPathForBat + "\"",
                                pSec,
                                tSec,
                                false,
                                flags,
                                IntPtr.Zero,
                                workingDirectory,
                                ref sInfo,
                                out procInfo);
                            // The buffer is freed whether or not the process was created.
                            Marshal.FreeHGlobal(desktop);

                            // The batch file is deleted after five seconds only when the process
                            // was created; after a failure it stays in the temp folder.
                            if (success && isTemporaryBatchFile)
                            {
                                Task.Factory.StartNew(() =>
                                {
                                    System.Threading.Thread.Sleep(5000);
                                    File.Delete(tempPathForBat);
                                });
                            }

                            if (!success)
                            {
                                // The error code is read right after the failed call, before other
                                // calls can overwrite the thread's last error.
                                int errorCode = Marshal.GetLastWin32Error();
                                logger?.LogDebug($"Failed to create process as user: Error = {errorCode}");
                                throw new InvalidOperationException("Failed to create " + explorerExe + " process: " + errorCode);
                            }

                            // When closeWindow is set, the created process is ended with exit code
                            // 0 after one second. The catch only logs, so a failed termination,
                            // including the exception thrown inside the try, never reaches the
                            // caller.
                            if (closeWindow)
                            {
                                int exitCode = 0;

                                try
                                {
                                    // Allow CreateProcessAsUser thread to complete.
                                    System.Threading.Thread.Sleep(1000);

                                    if (!TerminateProcess(procInfo.hProcess, exitCode))
                                    {
                                        int errorCode = Marshal.GetLastWin32Error();
                                        logger?.LogDebug("Failed to close window as user: Error = " + errorCode);
                                        throw new InvalidOperationException("Failed to close " + explorerExe + " process: " + errorCode);
                                    }
                                }
                                catch (Exception)
                                {
                                    logger?.LogDebug("Error occured when trying to stop the CMD process to start up the application");
                                }
                            }

                            // Both handles from PROCESS_INFORMATION are released on every
                            // successful path; closing them does not end the process.
                            CloseHandle(procInfo.hThread);
                            CloseHandle(procInfo.hProcess);
                        }
                    }
                }
                else
                {
                    // The cmd.exe window is hidden. With no batch file, cmd runs Explorer by full
                    // path; with one, START /MIN opens the batch through Explorer as a separate
                    // process, as in /C START /MIN Explorer.exe "C:\Temp\k3j2f1ab.x7q.bat".
                    using var explorerProc = new Process();
                    explorerProc.StartInfo.WorkingDirectory = workingDirectory;
                    explorerProc.StartInfo.FileName = "cmd.exe";
                    explorerProc.StartInfo.Arguments = !isTemporaryBatchFile ? "/C " + explorerExeWindowsPath : "/C START /MIN " + explorerExe + " \"" + tempPathForBat + "\"";
                    explorerProc.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
                    explorerProc.StartInfo.CreateNoWindow = true;
                    explorerProc.StartInfo.UseShellExecute = false;

                    explorerProc.Start();

                    try
                    {
                        // After one second only cmd.exe is killed; Kill without the process-tree
                        // option leaves the processes that START launched running.
                        System.Threading.Thread.Sleep(1000);
                        explorerProc?.Kill();

                        if (isTemporaryBatchFile)
                        {
                            // Runs on a pool thread after five seconds, giving Explorer time to
                            // open the batch file before it disappears.
                            Task.Factory.StartNew(() =>
                            {
                                System.Threading.Thread.Sleep(5000);
                                File.Delete(tempPathForBat);
                            });
                        }
                    }
                    catch (Exception)
                    {
                        logger?.LogDebug("Error occured when trying to stop the CMD process to start up the application");
                    }
                }
            }
        }

        /// <summary>
        /// Maps a target to a file Explorer can open. A file or ftp URI ending in .url or .lnk is
        /// returned as is with createdTemporaryShortcut false; any other file or ftp target gets a
        /// new .lnk with args stored in it, so C:\Apps\tool.exe gives tool_ plus 32 hex digits plus
        /// .lnk. Any other scheme gets a randomly named .url, and args are ignored. Input that is
        /// not an absolute URI returns an empty string.
        /// </summary>
        private static string GetShortcut(string targetPath, string args, string logonUserName, out bool createdTemporaryShortcut)
        {
            createdTemporaryShortcut = false;
            // A rooted Windows path such as C:\Apps\tool.exe parses as an absolute file URI; a
            // relative path does not, and the empty result is rejected by the caller.
            if (!Uri.TryCreate(targetPath, UriKind.Absolute, out Uri pathUri))
            {
                return string.Empty;
            }

            if (pathUri.Scheme == Uri.UriSchemeFile || pathUri.Scheme == Uri.UriSchemeFtp)
            {
                // The extension is trimmed and lowercased, so .LNK and .Url also count as existing
                // shortcuts.
                var ext = Path.GetExtension(targetPath).Trim().ToLowerInvariant();
                if (ext == ".url" || ext == ".lnk")
                {
                    return targetPath;
                }

                var baseName = Path.GetFileNameWithoutExtension(targetPath);
                var tempPath = GetCurrentLogonTempPath(logonUserName);
                // The GUID suffix keeps names distinct, so repeated launches of the same target do
                // not overwrite a shortcut still waiting for its delayed deletion.
                var lnkPath = Path.Combine(tempPath, $"{baseName}_{Guid.NewGuid().ToString("N")}.lnk");
                // The link is saved and the ShellLink disposed before the path is returned, so the
                // file exists when Explorer opens it.
                using (var link = new ShellLink())
                {
                    link.Target = targetPath;
                    if (!string.IsNullOrEmpty(args))
                    {
                        link.Arguments = args;
                    }

                    link.Save(lnkPath);
                }

                createdTemporaryShortcut = true;
                return lnkPath;
            }
            else
            {
                // Any other scheme, such as http, becomes an Internet shortcut: an
                // [InternetShortcut] section with one URL line holding the target unchanged; false
                // makes the writer overwrite rather than append.
                var urlName = Path.GetRandomFileName() + ".url";
                var urlPath = Path.Combine(GetCurrentLogonTempPath(logonUserName), urlName);
                using (var writer = new StreamWriter(urlPath, false))
                {
                    writer.WriteLine("[InternetShortcut]");
                    writer.WriteLine("URL=" + targetPath);
                    writer.Flush();
                }

                createdTemporaryShortcut = true;
                return urlPath;
            }
        }

        /// <summary>
        /// Returns the shared Config.LwiTempPath folder, creating it first if it is missing;
        /// userName is not read, so every user gets the same folder.
        /// </summary>
        private static string GetCurrentLogonTempPath(string userName)
        {
            if (!Directory.Exists(Config.LwiTempPath))
            {
                Directory.CreateDirectory(Config.LwiTempPath);
            }

            return Config.LwiTempPath;
        }

        /// <summary>
        /// IServiceProvider
        /// </summary>
        [ComImport, InterfaceType(ComInterfaceType.InterfaceIsIUnknown), Guid("6d5140c1-7436-11ce-8034-00aa006009fa")]
        interface IServiceProvider
        {
            /// <summary>
            /// COM interop by default turns a failed HRESULT into an exception and returns the last
            /// out parameter, here the requested interface, as the method result.
            /// </summary>
            [return: MarshalAs(UnmanagedType.Interface)]
            object QueryService(ref Guid guidService, ref Guid riid);
        }

        /// <summary>
        /// IShellBrowser interface
        /// </summary>
        [ComImport, InterfaceType(ComInterfaceType.InterfaceIsIUnknown), Guid("000214E2-0000-0000-C000-000000000046")]
        interface IShellBrowser
        {
            /// <summary>
            /// The placeholders fill the vtable slots in front of QueryActiveShellView, because
            /// IUnknown-based interop binds methods by declaration order; removing or reordering
            /// them would call a different native method.
            /// </summary>
            void VTableGap01();
            void VTableGap02();
            void VTableGap03();
            void VTableGap04();
            void VTableGap05();
            void VTableGap06();
            void VTableGap07();
            void VTableGap08();
            void VTableGap09();
            void VTableGap10();
            void VTableGap11();
            void VTableGap12();

            /// <summary>
            /// The active shell view.
            /// </summary>
            /// <returns>
            /// IShellView
            /// </returns>
            IShellView QueryActiveShellView();
        }

        /// <summary>
        /// The interface allows automation clients to control Microsoft Windows Explorer.
        /// </summary>
        [ComImport, InterfaceType(ComInterfaceType.InterfaceIsIDispatch), Guid("A4C6892C-3BA9-11D2-9DEA-00C04FB16162")]
        public interface IShellDispatch2
        {
            /// <summary>
            /// The ShellExecute method executes a command on a file object.
            /// </summary>
            /// <param name="File">
            /// The full path of the file.
            /// </param>
            /// <param name="vArgs">
            /// A VARIANT of type VT_BSTR and VT_ERROR that contains the arguments.
            /// </param>
            /// <param name="vDir">
            /// A VARIANT of type VT_BSTR and VT_ERROR that contains the working directory.
            /// </param>
            /// <param name="vOperation">
            /// A VARIANT of type VT_BSTR and VT_ERROR that contains the command to perform.
            /// </param>
            /// <param name="vShow">
            /// A VARIANT of type VT_BSTR, VT_I4, and VT_ERROR that indicates show options.
            /// </param>
            void ShellExecute(
                [MarshalAs(UnmanagedType.BStr)] string File, 
                [MarshalAs(UnmanagedType.Struct)] object vArgs,
                [MarshalAs(UnmanagedType.Struct)] object vDir, 
                [MarshalAs(UnmanagedType.Struct)] object vOperation,
                [MarshalAs(UnmanagedType.Struct)] object vShow);
        }

        /// <summary>
        /// Shell fold view object.
        /// </summary>
        [ComImport, InterfaceType(ComInterfaceType.InterfaceIsIDispatch), Guid("E7A1AF80-4D96-11CF-960C-0080C7F4EE85")]
        private interface IShellFolderViewDual
        {
            /// <summary>
            /// Gets the Application object.
            /// </summary>
            /// <returns>
            /// The Application object.
            /// </returns>
            object Application
            {
                [return: MarshalAs(UnmanagedType.IDispatch)]
                get;
            }
        }

        /// <summary>
        /// The IShellView interface provides an instance of a Shell view object.
        /// </summary>
        [ComImport, InterfaceType(ComInterfaceType.InterfaceIsIUnknown), Guid("000214E3-0000-0000-C000-000000000046")]
        interface IShellView
        {
            /// <summary>
            /// Twelve placeholders keep GetItemObject at its native slot position; calling any of
            /// them would invoke whichever native method sits in that slot.
            /// </summary>
            void VTableGap01();
            void VTableGap02();
            void VTableGap03();
            void VTableGap04();
            void VTableGap05();
            void VTableGap06();
            void VTableGap07();
            void VTableGap08();
            void VTableGap09();
            void VTableGap10();
            void VTableGap11();
            void VTableGap12();

            /// <summary>
            /// Retrieves an instance of the Shell's view object.
            /// </summary>
            /// <param name="aspectOfView">
            /// The aspect of the view for which an instance of the view object is being requested.
            /// </param>
            /// <param name="riid">
            /// The interface identifier of the requested object.
            /// </param>
            [return: MarshalAs(UnmanagedType.Interface)]
            object GetItemObject(uint aspectOfView, ref Guid riid);
        }

        /// <remarks>
        /// Used only to get desktop.  Do not call for other windows.
        /// </remarks>
        [ComImport, InterfaceType(ComInterfaceType.InterfaceIsIDispatch), Guid("85CB6900-4D95-11CF-960C-0080C7F4EE85")]
        interface IShellWindows
        {
            /// <summary>
            /// The location arguments are VARIANTs passed by reference; the window handle comes
            /// back in pHWND and its dispatch object as the result, with swClass and swfwOptions
            /// taking integers like SWC_DESKTOP and SWFO_NEEDDISPATCH above.
            /// </summary>
            [return: MarshalAs(UnmanagedType.IDispatch)]
            object FindWindowSW([MarshalAs(UnmanagedType.Struct)] ref object pvarloc,
                [MarshalAs(UnmanagedType.Struct)] ref object pvarlocRoot, int swClass, out int pHWND, int swfwOptions);
        }
    }
}
