/*
 * Checks a file's signature through WinVerifyTrust in Wintrust.dll. The private
 * WinVerifyTrust(string) builds a WINTRUST_FILE_INFO for the path and copies the action GUID and a
 * WINTRUST_DATA into unmanaged memory owned by UnmanagedPointer. It then calls the native function
 * and frees everything when its using blocks end. IsTrusted maps the native status to a bool;
 * TrustEnums.cs names the native flag and choice values.
 */
using System;
using System.Runtime.InteropServices;

namespace Ixvera.Stushd.InstallService
{
    /// <summary>
    /// Structs default to sequential layout, so marshalling copies these fields in declared order;
    /// the order must not change.
    /// </summary>
    internal struct WINTRUST_FILE_INFO : IDisposable
    {
        public uint   cbStruct;
        [MarshalAs(UnmanagedType.LPTStr)]
        public string pcwszFilePath;
        public IntPtr hFile;
        public IntPtr pgKnownSubject;

        public WINTRUST_FILE_INFO(string fileName, Guid subject)
        {
            // cbStruct carries the marshalled size of this structure, which WinTrust reads as the
            // structure size.
            cbStruct       = (uint)Marshal.SizeOf(typeof(WINTRUST_FILE_INFO));
            pcwszFilePath  = fileName;
            // Memory for the subject GUID is allocated only when a non-empty one is given, and
            // Dispose frees it, so such an instance must be disposed.
            if(subject != Guid.Empty)
            {
                pgKnownSubject = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(Guid)));
                Marshal.StructureToPtr(subject, pgKnownSubject, true);
            }
            else
                pgKnownSubject = IntPtr.Zero;
            hFile = IntPtr.Zero;
        }
        public void Dispose()
        {
            Dispose(true);
        }

        private void Dispose(bool disposing)
        {
            if(pgKnownSubject != IntPtr.Zero)
            {
                Marshal.DestroyStructure(pgKnownSubject, typeof(Guid));
                Marshal.FreeHGlobal(pgKnownSubject);
            }
        }
    }
	
    /// <summary>
    /// Fields in Win32's order. The constructor copies the file info to unmanaged memory for
    /// pFile and asks for a file check with no UI, no revocation check and no state; Dispose
    /// frees that copy.
    /// </summary>
    internal struct WINTRUST_DATA : IDisposable
    {
        public uint                 cbStruct;
        public IntPtr               pPolicyCallbackData;
        public IntPtr               pSIPClientData;
        public UiChoice             dwUIChoice;
        public RevocationCheckFlags fdwRevocationChecks;
        public UnionChoice          dwUnionChoice;
        public IntPtr               pFile;
        public StateAction          dwStateAction;
        public IntPtr               hWVTStateData;
        public IntPtr               pwszURLReference;
        public TrustProviderFlags   dwProvFlags;
        public UiContext            dwUIContext;

        public WINTRUST_DATA(WINTRUST_FILE_INFO fileInfo)
        {
            cbStruct            = (uint)Marshal.SizeOf(typeof(WINTRUST_DATA));
            pFile               = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(WINTRUST_FILE_INFO)));
            Marshal.StructureToPtr(fileInfo, pFile, false);
            pPolicyCallbackData = IntPtr.Zero;
            pSIPClientData      = IntPtr.Zero;
            dwUIChoice          = UiChoice.NoUi;
            fdwRevocationChecks = RevocationCheckFlags.None;
            dwUnionChoice       = UnionChoice.File;
            dwStateAction       = StateAction.Ignore;
            hWVTStateData       = IntPtr.Zero;
            pwszURLReference    = IntPtr.Zero;
            dwProvFlags         = TrustProviderFlags.RevocationCheckNone;
            dwUIContext         = UiContext.Execute;
        }

        public void Dispose()
        {
            Marshal.DestroyStructure(pFile, typeof(WINTRUST_FILE_INFO));
            Marshal.FreeHGlobal(pFile);
        }
    }
	
    internal static class AuthenticodeTools
    {
        [DllImport("Wintrust.dll", PreserveSig = true, SetLastError = false)]
        private static extern uint WinVerifyTrust(
            [In] IntPtr       hWnd,
            [In] IntPtr       pgActionID,
            [In] IntPtr       pWinTrustData);
		
        // define the function to check if a file is trusted
        private static uint WinVerifyTrust(string fileName)
        {
            // The GUID held in this variable selects the verification policy that WinVerifyTrust
            // applies.
            Guid wintrust_action_generic_verify_v2 = new Guid("{00AAC56B-CD44-11d0-8CC2-00C04FC295EE}");
            uint result = 0;

            // The using blocks keep the file info, the GUID and the WINTRUST_DATA memory alive
            // across the native call, then release them in reverse order.
            using (WINTRUST_FILE_INFO fileInfo = new WINTRUST_FILE_INFO(fileName, Guid.Empty))
            using (UnmanagedPointer guidPtr = new UnmanagedPointer(Marshal.AllocHGlobal(Marshal.SizeOf(typeof(Guid))), AllocMethod.HGlobal))
            using (UnmanagedPointer wvtDataPtr = new UnmanagedPointer(Marshal.AllocHGlobal(Marshal.SizeOf(typeof(WINTRUST_DATA))), AllocMethod.HGlobal))
            using (WINTRUST_DATA wvtData = new WINTRUST_DATA(fileInfo))
            {
                Marshal.StructureToPtr(wintrust_action_generic_verify_v2, guidPtr, true);
                Marshal.StructureToPtr(wvtData, wvtDataPtr, true);

                result = WinVerifyTrust(
                    IntPtr.Zero, 
                    guidPtr,           
                    wvtDataPtr);
            }

            return result;
        }
		
        /// <summary>
        /// Only a status of zero counts as trusted; every nonzero status, whatever its cause,
        /// yields false.
        /// </summary>
        public static bool IsTrusted(string fileName)
        {
            return WinVerifyTrust(fileName) == 0;
        }
    }
}
