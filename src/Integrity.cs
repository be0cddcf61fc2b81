using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;

namespace BeastTuner
{
    // Is this copy of BeastTuner.exe the one it shipped as?  WinVerifyTrust walks
    // the embedded Authenticode signature and re-hashes the file: it fails if the
    // file was altered afterwards, or if the signature says it was never ours.  To
    // fake this, you would have to sign a modified copy with the maker's own key (a
    // forgery), or patch this function itself.
    public static class Integrity
    {
        /// <summary>
        /// Sequential layout with Unicode strings, so the path marshals as a wide string where the
        /// native struct expects it.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct WINTRUST_FILE_INFO
        {
            public uint cbStruct;
            [MarshalAs(UnmanagedType.LPWStr)] public string pcwszFilePath;
            public IntPtr hFile;
            public IntPtr pgKnownSubject;
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct WINTRUST_DATA
        {
            public uint cbStruct;
            public IntPtr pPolicyCallbackData;
            public IntPtr pSIPClientData;
            public uint dwUIChoice;
            public uint fdwRevocationChecks;
            public uint dwUnionChoice;
            public IntPtr pFile;
            public uint dwStateAction;
            public IntPtr hWVTStateData;
            public IntPtr pwszURLReference;
            public uint dwProvFlags;
            public uint dwUIContext;
            public IntPtr pSignatureSettings;
        }

        /// <summary>
        /// WinVerifyTrust returns its result as the HRESULT value, so it is read from the return
        /// value and not from the last error.
        /// </summary>
        [DllImport("wintrust.dll", SetLastError = false, CharSet = CharSet.Unicode)]
        private static extern int WinVerifyTrust(IntPtr hwnd, [MarshalAs(UnmanagedType.LPStruct)] Guid pgActionID, IntPtr pWVTData);

        private static readonly Guid WINTRUST_ACTION_GENERIC_VERIFY_V2 = new Guid("00AAC56B-CD44-11d0-8CC2-00C04FC295EE");

        private const int TRUST_E_NOSIGNATURE = unchecked((int)0x800B0100);
        private const int CERT_E_TAMPERED = unchecked((int)0x80096010);
        private const int CERT_E_UNTRUSTEDROOT = unchecked((int)0x800B0109);
        private const String Signer = "Pat Sampleton";

        // "modified" = the sig no longer matches this file, is missing, or is someone else's
        // "signed" = embedded sig is intact
        // "unknown" = couldn't determine (e.g. not Windows); we never *accuse* on uncertainty
        public static String Status = "dev";
        public static String Detail = "";

        /// <summary>
        /// Returns WinVerifyTrust's code, where 0 means a good signature.
        /// </summary>
        private static int Verify(String path)
        {
            WINTRUST_FILE_INFO fi = new WINTRUST_FILE_INFO();
            fi.cbStruct = (uint)Marshal.SizeOf(typeof(WINTRUST_FILE_INFO));
            fi.pcwszFilePath = path;
            WINTRUST_FILE_INFO fiManaged = fi;

            // Both structs go to unmanaged memory, because WINTRUST_DATA carries a pointer to the
            // file info.
            IntPtr pFile = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(WINTRUST_FILE_INFO)));
            IntPtr pData = IntPtr.Zero;
            try
            {
                Marshal.StructureToPtr(fiManaged, pFile, false);

                WINTRUST_DATA td = new WINTRUST_DATA();
                td.cbStruct = (uint)Marshal.SizeOf(typeof(WINTRUST_DATA));
                td.dwUIChoice = 2;           // WTD_UI_NONE
                td.fdwRevocationChecks = 0;  // WTD_REVOKE_NONE -- the embedded sig is CACHED, no network needed
                td.dwUnionChoice = 1;        // WTD_CHOICE_FILE
                td.pFile = pFile;
                td.dwStateAction = 1;        // WTD_STATEACTION_VERIFY
                // Keeps URL retrieval to the local cache, so an offline machine still gets an
                // answer.
                td.dwProvFlags = 0x1000;     // WTD_CACHE_ONLY_URL_RETRIEVAL -- never fail on a dead net
                WINTRUST_DATA tdManaged = td;

                pData = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(WINTRUST_DATA)));
                Marshal.StructureToPtr(tdManaged, pData, false);

                // A handle of -1 asks for no interactive window.
                int rc = WinVerifyTrust(new IntPtr(-1), WINTRUST_ACTION_GENERIC_VERIFY_V2, pData);

                // Read the struct back to pick up hWVTStateData, which the verify call filled in;
                // the close call needs it to release that state.
                tdManaged = (WINTRUST_DATA)Marshal.PtrToStructure(pData, typeof(WINTRUST_DATA));
                tdManaged.dwStateAction = 2;  // WTD_STATEACTION_CLOSE
                Marshal.StructureToPtr(tdManaged, pData, true);
                // The close call's result is ignored; only the verify result counts.
                WinVerifyTrust(new IntPtr(-1), WINTRUST_ACTION_GENERIC_VERIFY_V2, pData);

                return rc;
            }
            finally
            {
                // Freed in finally, so an exception between the allocations leaks nothing; pData
                // is freed only once it has been allocated, and is allocated only after the file
                // info (with the path string it marshals) was written to pFile.
                if (pData != IntPtr.Zero) Marshal.DestroyStructure(pFile, typeof(WINTRUST_FILE_INFO));
                Marshal.FreeHGlobal(pFile);
                if (pData != IntPtr.Zero) Marshal.FreeHGlobal(pData);
            }
        }

        /// <summary>
        /// Returns false only for a positive finding; every uncertain path sets "unknown" and
        /// returns true.
        /// </summary>
        public static bool Check()
        {
            // Mono (Mac/Linux): no WinVerifyTrust -- don't cry wolf.
            if (Type.GetType("Mono.Runtime") != null) { Status = "unknown"; Detail = "not Windows"; return true; }

            string path = "";
            try { path = Process.GetCurrentProcess().MainModule.FileName; } catch { }
            if (string.IsNullOrEmpty(path)) { Status = "unknown"; Detail = "own path not readable"; return true; }

            int rc;
            try { rc = Verify(path); }
            catch (Exception e) { Status = "unknown"; Detail = e.GetType().Name; return true; }

            // Checked before the signer, because no certificate can be read from an unsigned or
            // altered file.
            if (rc == TRUST_E_NOSIGNATURE || rc == CERT_E_TAMPERED)
            {
                // no embedded sig at all, or the hashes don't match the stored
                // signature -- the exe was patched after it was signed
                Status = "modified"; Detail = rc == CERT_E_TAMPERED ? "file changed after signing" : "no signature";
                return false;
            }

            // Otherwise look at WHO signed it.  An unrelated copy with a totally different
            // but genuine sig must also be a Modified hit; scripts can't forge our cert.
            string signer = "";
            try { signer = X509Certificate.CreateFromSignedFile(path).Subject ?? ""; } catch { }
            // An empty subject means unreadable, not foreign, so it never counts against the file.
            if (signer.Length > 0 && signer.IndexOf("CN=" + Signer, StringComparison.OrdinalIgnoreCase) < 0)
            {
                Status = "modified"; Detail = "signed by someone else";
                return false;
            }

            if (rc == 0) { Status = "signed"; Detail = ""; return true; }
            // A certificate that chains to no trusted root is a self-made one, whatever name it
            // carries: the signature is not ours.
            if (rc == CERT_E_UNTRUSTEDROOT) { Status = "modified"; Detail = "signature not trusted"; return false; }
            // Any other nonzero code is not a good signature, whoever the signer, so it reads as "unknown".
            Status = "unknown";  // e.g. trust check refused, sig not cached
            Detail = "WinVerifyTrust 0x" + rc.ToString("X8");
            return true;
        }
    }
}
