/*
 * Before any SDK use, checks that the process is 64-bit and that the required libraries load.
 * These are the Visual C++ runtime DLLs from the system folder, then the three Rimage SDK DLLs
 * from the application folder. A missing or unloadable library becomes an exception naming the
 * file and the Win32 error.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Runtime.InteropServices;

namespace MeltaFen.RimageBridge.Configuration {
    internal static class RimageNativeRuntime {
        [DllImport("kernel32.dll", CharSet=CharSet.Unicode, SetLastError=true)] private static extern IntPtr LoadLibraryEx(string file, IntPtr reserved, uint flags);
        [DllImport("kernel32.dll")] private static extern uint SetErrorMode(uint mode);
        public static void Verify() {
            if (!Environment.Is64BitProcess) throw new InvalidOperationException("Rimage SDK 9.5.2 bridge requires an x64 process.");
            // The previous error mode is restored in finally, whether every load succeeds or one
            // throws.
            uint old = SetErrorMode(0x8001);
            try {
                string system = Environment.GetFolderPath(Environment.SpecialFolder.System);
                foreach (string n in new[]{"MSVCP140.dll","VCRUNTIME140.dll","VCRUNTIME140_1.dll"}) {
                    Load(Path.Combine(system, n));
                }
                foreach (string n in new[]{"RmDiscover_1_5_n_2.dll","RmRms_1_8_n_2.dll","RmClient_9_5_n_8_u.dll"}) {
                    Load(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, n));
                }
            } finally { SetErrorMode(old); }
        }
        private static void Load(string file) {
            if (!File.Exists(file)) {
                throw new FileNotFoundException("Rimage runtime unavailable: required DLL missing: " + file, file);
            }
            // SetLastError on the import is what lets GetLastWin32Error report the loader's code;
            // the returned handle is not kept.
            if (LoadLibraryEx(file, IntPtr.Zero, 0x1100) != IntPtr.Zero) return;
            int error = Marshal.GetLastWin32Error();
            throw new InvalidOperationException("Rimage runtime unavailable: cannot load " + file + "; Win32=" + error + " (" + new Win32Exception(error).Message + "). Check matching x64 SDK dependencies and Microsoft Visual C++ 2015-2022 x64 runtime.");
        }
    }
}
