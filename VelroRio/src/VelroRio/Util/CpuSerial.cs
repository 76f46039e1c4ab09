using System;

namespace VelroRio.Util
{
    /// <summary>
    /// Runs x86 machine code to read CPUID values, so it works only in a 32-bit process; the code
    /// page must be released with Dispose.
    /// </summary>
    internal class CpuSerial : IDisposable
    {        
        #region Win32

        /// <summary>
        /// The stub writes CPUID leaf 1 EAX, 4 bytes, to the address given as its argument; the
        /// leaf 3 values are read into locals but are not written out.
        /// </summary>
        private static readonly byte[] x86CpuIdBytes = 
            {0x55,  //push ebp
            0x8B, 0xEC, //mov ebp, esp
            0x83, 0xEC, 0x0C, //sub esp, 0Ch
            0x53, //push ebx
            0xC7, 0x45, 0xF4, 0x00, 0x00, 0x00, 0x00, //mov dword ptr [var_C], 0
            0xC7, 0x45, 0xF8, 0x00, 0x00, 0x00, 0x00, //mov dword ptr [var_8], 0
            0xC7, 0x45, 0xFC, 0x00, 0x00, 0x00, 0x00, //mov dword ptr [var_4], 0
            0x33, 0xC0, //xor eax, eax
            0xB8, 0x01, 0x00, 0x00, 0x00, //mov eax, 1
            0x0F, 0xA2, //cpuid
            0x89, 0x45, 0xFC, //mov [var_4], eax
            0xB8, 0x03, 0x00, 0x00, 0x00, //mov eax, 3
            0x0F, 0xA2, //cpuid
            0x89, 0x55, 0xF8, //mov [var_8], edx
            0x89, 0x4D, 0xF4, //mov [var_C], ecx
            0x8B, 0x45, 0x08, //mov eax, arg_0
            0x8B, 0x4D, 0xFC, //mov ecx, [var_4]
            0x89, 0x08, //mov [eax], ecx
            0xB8, 0x01, 0x00, 0x00, 0x00, //mov eax, 1
            0x5B, //pop ebx
            0x8B, 0xE5, //mov esp,ebp
            0x5D, //pop ebp
            0xC3};//retn

        [Flags]
        enum AllocationType : uint
        {
            COMMIT = 0x1000,
            RESERVE = 0x2000,
            RESET = 0x80000,
            LARGE_PAGES = 0x20000000,
            PHYSICAL = 0x400000,
            TOP_DOWN = 0x100000,
            WRITE_WATCH = 0x200000
        }

        [Flags]
        public enum MemoryProtection : uint
        {
            EXECUTE = 0x10,
            EXECUTE_READ = 0x20,
            EXECUTE_READWRITE = 0x40,
            EXECUTE_WRITECOPY = 0x80,
            NOACCESS = 0x01,
            READONLY = 0x02,
            READWRITE = 0x04,
            WRITECOPY = 0x08,
            GUARD_Modifierflag = 0x100,
            NOCACHE_Modifierflag = 0x200,
            WRITECOMBINE_Modifierflag = 0x400
        }

        [System.Runtime.InteropServices.DllImport("kernel32.dll", SetLastError = true)]
        static extern IntPtr VirtualAlloc(IntPtr lpAddress, UIntPtr dwSize,
           AllocationType flAllocationType, MemoryProtection flProtect);

        [System.Runtime.InteropServices.DllImport("kernel32")]
        static extern bool VirtualFree(IntPtr lpAddress, uint dwSize, uint dwFreeType);

        [System.Runtime.InteropServices.UnmanagedFunctionPointer(System.Runtime.InteropServices.CallingConvention.Cdecl)]
        private delegate void CpuIDDelegate(byte[] buffer);
        #endregion

        private IntPtr _codePointer;
        private CpuIDDelegate _cpuIdDelg;
        /// <summary>
        /// Allocates an unmanaged code page for the CPU id code and delegate
        /// to the function in the code page.
        /// If the architecture and operating mode aren't compatible, throws a not supported exception.
        /// </summary>
        public CpuSerial()
        {
            byte[] codeBytes = CpuSerial.x86CpuIdBytes;
            // The stub uses 32-bit stack-frame code and cdecl, so it cannot run in a 64-bit
            // process.
            if (IntPtr.Size != 4)// for 64 bit..
            {
                throw new NotSupportedException();
            }
            // The page must be executable for the delegate call to run the copied bytes.
            this._codePointer = CpuSerial.VirtualAlloc(IntPtr.Zero, new UIntPtr((uint)codeBytes.Length), AllocationType.COMMIT | AllocationType.RESERVE, MemoryProtection.EXECUTE_READWRITE);
            System.Runtime.InteropServices.Marshal.Copy(codeBytes, 0, this._codePointer, codeBytes.Length);
            this._cpuIdDelg = (CpuIDDelegate)System.Runtime.InteropServices.Marshal.GetDelegateForFunctionPointer(this._codePointer, typeof(CpuIDDelegate));
        }
        /// <summary>
        /// Releases the managed and unmanaged resources used
        /// </summary>
        public void Dispose()
        {
            if (this._codePointer != IntPtr.Zero)
            {
                const uint MEM_RELEASE = 0x8000;
                // With MEM_RELEASE the size must be 0, which frees the whole allocation.
                CpuSerial.VirtualFree(this._codePointer, 0, MEM_RELEASE);
                this._codePointer = IntPtr.Zero;
                this._cpuIdDelg = null;
            }
        }
        /// <summary>
        /// Fills the given buffer with the CPU ID.
        /// If the class has already been disposed, throws an ObjectDisposedException 
        /// </summary>
        internal void GetCpuId(byte[] cpuIdBytes)
        {
            if (this._cpuIdDelg == null)
            {
                throw new ObjectDisposedException("GetCpu");
            }
            System.Runtime.InteropServices.GCHandle pinnedArray = new System.Runtime.InteropServices.GCHandle();
            try
            {
                // Pinning keeps the array still while native code writes through its address.
                pinnedArray = System.Runtime.InteropServices.GCHandle.Alloc(cpuIdBytes, System.Runtime.InteropServices.GCHandleType.Pinned);
                this._cpuIdDelg.Invoke(cpuIdBytes);
            }
            finally
            {
                if (pinnedArray != default(System.Runtime.InteropServices.GCHandle))
                {
                    pinnedArray.Free();
                }
            }
        }
    }
}
