using System;
using System.Runtime.InteropServices;

namespace SOLROTIA.AutoUpdate
{
    /// <summary>
    /// How an unmanaged block was allocated, so it is freed the same way.
    /// </summary>
    enum AllocMethod
    {
        HGlobal,
        CoTaskMem
    }

    /// <summary>
    /// Owns an unmanaged block and frees it on Dispose.
    /// </summary>
    sealed class UnmanagedPointer : IDisposable
    {
        private IntPtr pointer;
        private readonly AllocMethod method;

        public UnmanagedPointer(IntPtr pointer, AllocMethod method)
        {
            this.pointer = pointer;
            this.method = method;
        }

        public static explicit operator IntPtr(UnmanagedPointer unmanagedPointer)
        {
            return unmanagedPointer.pointer;
        }

        public void Dispose()
        {
            if (pointer == IntPtr.Zero)
                return;

            if (method == AllocMethod.HGlobal)
                Marshal.FreeHGlobal(pointer);
            else
                Marshal.FreeCoTaskMem(pointer);
            pointer = IntPtr.Zero;
        }
    }
}
