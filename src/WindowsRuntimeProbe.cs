/*
 * Answers one request per run with a JSON object on standard output and an exit code. It can check
 * whether runtime DLLs in the system directory load, test-load a plugin DLL with an extra search
 * directory, run a hash-checked installer elevated, read a file's product version, or list
 * processes with three fixed names. Exit code 0 means JSON was written, 2 means the arguments or
 * checks were rejected, and 1 means an exception was caught, with its type name on standard error.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Web.Script.Serialization;

public static class WindowsRuntimeProbe
{
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    static extern IntPtr LoadLibraryEx(string file, IntPtr reserved, uint flags);

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    static extern IntPtr AddDllDirectory(string directory);

    [DllImport("kernel32.dll")]
    static extern bool FreeLibrary(IntPtr module);

    [DllImport("kernel32.dll")]
    static extern bool RemoveDllDirectory(IntPtr cookie);

    [DllImport("kernel32.dll")]
    static extern uint SetErrorMode(uint mode);

    /// <summary>
    /// Loads the library with the given search flags only to see whether it resolves. On failure
    /// the Win32 error is read right after the call, before another call can overwrite it, and on
    /// success the handle is freed at once; ok is true exactly when error is 0.
    /// </summary>
    static object Load(string file, uint flags)
    {
        var module = LoadLibraryEx(file, IntPtr.Zero, flags);
        var error = module == IntPtr.Zero ? Marshal.GetLastWin32Error() : 0;
        if (module != IntPtr.Zero) FreeLibrary(module);
        return new { dll = Path.GetFileName(file), ok = error == 0, error = error };
    }

    public static int Main(string[] args)
    {
        var json = new JavaScriptSerializer();
        try
        {
            // 0x8001 combines SEM_FAILCRITICALERRORS and SEM_NOOPENFILEERRORBOX, so a missing DLL
            // gives an error code instead of a system dialog.
            SetErrorMode(0x8001);
            if (args.Length == 1 && args[0] == "native-runtime")
            {
                var runtimes = new List<object>();
                foreach (string name in new[] { "msvcp140.dll", "vcruntime140.dll", "vcruntime140_1.dll" })
                {
                    var file = Path.Combine(Environment.SystemDirectory, name);
                    // 0x0800 limits the search to the system directory, so a DLL of the same name
                    // elsewhere cannot satisfy the check.
                    var module = LoadLibraryEx(file, IntPtr.Zero, 0x0800);
                    var error = module == IntPtr.Zero ? Marshal.GetLastWin32Error() : 0;
                    if (module != IntPtr.Zero) FreeLibrary(module);
                    // Version stays null when the file is absent; the load result is reported
                    // independently of it.
                    var info = File.Exists(file) ? FileVersionInfo.GetVersionInfo(file) : null;
                    var version = info == null ? null : String.Format("{0}.{1}.{2}.{3}", info.FileMajorPart, info.FileMinorPart, info.FileBuildPart, info.FilePrivatePart);
                    runtimes.Add(new { name = name, ok = error == 0, error = error, version = version });
                }
                Console.Write(json.Serialize(new { result = runtimes }));
                return 0;
            }
            if (args.Length == 3 && args[0] == "native-client")
            {
                var file = Path.GetFullPath(args[1]);
                var directory = Path.GetFullPath(args[2]);
                // Only a file with exactly this name is accepted, and the comparison is
                // case-sensitive.
                if (Path.GetFileName(file) != "MpClientPlugin.dll" || !Directory.Exists(directory))
                {
                    return 2;
                }
                // The directory is searched only by loads using the user-directories flag; the
                // finally block removes it even if loading or serialization throws.
                var cookie = AddDllDirectory(directory);
                if (cookie == IntPtr.Zero)
                {
                    throw new System.ComponentModel.Win32Exception();
                }
                try
                {
                    // Flags 0x0100, 0x0400 and 0x0800 search the DLL's own folder, the added
                    // directories and the system directory, so dependencies resolve only from
                    // those places.
                    Console.Write(json.Serialize(Load(file, 0x0100 | 0x0400 | 0x0800)));
                }
                finally
                {
                    RemoveDllDirectory(cookie);
                }
                return 0;
            }
            if (args.Length == 4 && args[0] == "install-runtime")
            {
                const string hash = "843068991daaa1f73ad9f6239bce4d0f6a07a51f18c37ea2a867e9beca71295c";
                var file = Path.GetFullPath(args[1]);
                if (Path.GetExtension(file) != ".exe" || (args[3] != "install" && args[3] != "repair"))
                {
                    return 2;
                }
                using (var stream = File.Open(file, FileMode.Open, FileAccess.Read, FileShare.Read))
                {
                    string observed;
                    using (var sha = System.Security.Cryptography.SHA256.Create())
                        observed = BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", "").ToLowerInvariant();
                    // The lowercase hex SHA-256 must equal both the caller's expected hash and the
                    // built-in constant. The stream stays open with read sharing until the
                    // installer has finished.
                    if (observed != args[2] || observed != hash)
                    {
                        return 2;
                    }
                    try
                    {
                        // For example, args[3] = repair gives the arguments /repair /passive
                        // /norestart.
                        var info = new ProcessStartInfo(file, "/" + args[3] + " /passive /norestart");
                        info.UseShellExecute = true;
                        // Shell execute with runas requests elevation; if starting fails, the
                        // Win32Exception's native code is reported as exitCode instead.
                        info.Verb = "runas";
                        info.WorkingDirectory = Path.GetDirectoryName(file);
                        info.WindowStyle = ProcessWindowStyle.Hidden;
                        using (var process = Process.Start(info))
                        {
                            process.WaitForExit();
                            Console.Write(json.Serialize(new { exitCode = process.ExitCode }));
                        }
                    }
                    catch (System.ComponentModel.Win32Exception error)
                    {
                        Console.Write(json.Serialize(new { exitCode = error.NativeErrorCode }));
                    }
                }
                return 0;
            }

            if (args.Length == 2 && args[0] == "version")
            {
                // A missing file makes this throw, which the outer catch turns into exit code 1.
                var info = FileVersionInfo.GetVersionInfo(args[1]);
                Console.Write(json.Serialize(new { productVersion = info.ProductVersion }));
                return 0;
            }
            // Any request not matched above, including no arguments, returns 2 unless it is
            // exactly processes.
            if (args.Length != 1 || args[0] != "processes")
            {
                return 2;
            }
            var result = new List<object>();
            foreach (var name in new[] { "SkyrimSE", "skse64_loader", "ModOrganizer" })
            {
                foreach (var process in Process.GetProcessesByName(name))
                {
                    using (process)
                    {
                        // Reading MainModule can fail: InvalidOperationException drops the entry,
                        // while a Win32Exception for a still-running process records it with a
                        // null path and pathAccessDenied set.
                        try { result.Add(new { pid = process.Id, name = name, path = process.MainModule.FileName, pathAccessDenied = false }); }
                        catch (InvalidOperationException) { }
                        catch (System.ComponentModel.Win32Exception) { if (!process.HasExited) result.Add(new { pid = process.Id, name = name, path = (string)null, pathAccessDenied = true }); }
                    }
                }
            }
            Console.Write(json.Serialize(new { result = result }));
            return 0;
        }
        catch (Exception error)
        {
            Console.Error.Write(error.GetType().Name);
            return 1;
        }
    }
}
