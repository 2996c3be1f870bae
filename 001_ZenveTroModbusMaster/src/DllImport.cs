/*
 * Preloads the native Modbus master library from a subfolder matching the process bitness, so
 * later imports that name DLL_NAME can resolve to it; BusProtocolErrors' static constructor calls
 * loadDll for this.
 */
using System;
using System.Runtime.InteropServices;

namespace ZenveTro.Modbus.Master
{
    public class DllImport
    {
        public const String DLL_NAME = "libmbusmaster";

        [System.Runtime.InteropServices.DllImport("kernel32.dll", EntryPoint = "LoadLibrary")]
        private static extern IntPtr LoadLibraryWin32(String dllName);
        [System.Runtime.InteropServices.DllImport("coredll.dll", EntryPoint = "LoadLibrary")]
        private static extern IntPtr LoadLibraryCE(String dllName);

        public static void loadDll()
        {
            try
            {
                // IntPtr.Size is 4 in a 32-bit process and 8 in a 64-bit one, which selects the
                // x86 or x64 folder.
                if (is32Bit())
                {
                    LoadLibraryWin32(".\\x86\\" + DLL_NAME);
                }
                else if (is64Bit())
                {
                    LoadLibraryWin32(".\\x64\\" + DLL_NAME);
                }
            }
            catch (Exception )
            {
                // If the kernel32 call throws, coredll's LoadLibrary is tried with the bare name,
                // and any exception it throws is caught here.
                try
                {
                    LoadLibraryCE(DLL_NAME);
                }
                catch (Exception )
                {
                    //Web / Mobile Enviorment   
                }
            }
        }

        private static bool is64Bit()
        {
            return System.IntPtr.Size == 8;
        }
        private static bool is32Bit()
        {
            return System.IntPtr.Size == 4;
        }

    }
}
