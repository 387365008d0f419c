/*
 * Owns a block of unmanaged memory and releases it with the allocator that produced it, either on
 * Dispose or otherwise from the finalizer. The implicit conversion lets an instance be passed
 * wherever an IntPtr is expected.
 */
using System;
using System.Runtime.InteropServices;

namespace Ixvera.Stushd.InstallService
{
    internal sealed class UnmanagedPointer : IDisposable
    {
        private IntPtr _mPtr;
        private readonly AllocMethod _mMeth;
        internal UnmanagedPointer(IntPtr ptr, AllocMethod method)
        {
            _mMeth = method;
            _mPtr = ptr;
        }

        ~UnmanagedPointer()
        {
            Dispose(false);
        }

        /// <summary>
        /// Zeroing the pointer makes repeated calls do nothing; an AllocMethod other than HGlobal
        /// or CoTaskMem clears the pointer without freeing it.
        /// </summary>
        private void Dispose(bool disposing)
        {
            if (_mPtr != IntPtr.Zero)
            {
                if (_mMeth == AllocMethod.HGlobal)
                {
                    Marshal.FreeHGlobal(_mPtr);
                }
                else if (_mMeth == AllocMethod.CoTaskMem)
                {
                    Marshal.FreeCoTaskMem(_mPtr);
                }
                _mPtr = IntPtr.Zero;
            }
            if (disposing)
            {
                GC.SuppressFinalize(this);
            }
        }
        public void Dispose()
        {
            Dispose(true);
        }
        public static implicit operator IntPtr(UnmanagedPointer ptr)
        {
            return ptr._mPtr;
        }
    }
}
