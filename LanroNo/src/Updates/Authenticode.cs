/*
 * Checks a file's Authenticode signature through WinTrust and, when it passes, returns the subject
 * of the first signer's certificate. VerifiedSigner copies a file-info struct into unmanaged
 * memory, points a WINTRUST_DATA at it and calls WinVerifyTrust with the verify state action. The
 * state handle that call leaves behind is then walked through the WTHelper functions, from
 * provider data to signer to certificate. A second WinVerifyTrust call with the close state action
 * always follows the verify call, and the unmanaged buffer is freed last.
 */
using System.Runtime.InteropServices;

namespace LanroNo.Updates;

/// <summary>
/// Verifies a file's Authenticode signature and reports who signed it.
///
/// <para>Uses the WinTrust API directly: no UI, revocation not checked.</para>
/// </summary>
internal static class Authenticode
{
    /// <summary>
    /// The action GUID for "standard authenticode" signature verification:
    /// WINTRUST_ACTION_GENERIC_VERIFY_V2.
    /// </summary>
    private static readonly Guid WINTRUST_ACTION_GENERIC_VERIFY_V2 = new("00AAC56B-CD44-11d0-8CC2-00C04FC295EE");

    private const uint WTD_UI_NONE = 2;
    private const uint WTD_REVOKE_NONE = 0;
    private const uint WTD_CHOICE_FILE = 1;
    private const uint WTD_STATEACTION_VERIFY = 1;
    private const uint WTD_STATEACTION_CLOSE = 2;
    private const uint WTD_REVOCATION_CHECK_NONE = 0x00000010;

    /// <summary>
    /// The Unicode charset makes the path marshal as a wide-string pointer, as the native struct
    /// expects.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct WINTRUST_FILE_INFO
    {
        public uint cbStruct;
        [MarshalAs(UnmanagedType.LPWStr)]
        public string pcwszFilePath;
        public nint hFile;
        public nint pgKnownSubject;
    }

    /// <summary>
    /// Field order and widths must match the native layout, since cbStruct is taken from this
    /// struct's marshaled size.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct WINTRUST_DATA
    {
        public uint cbStruct;
        public nint pPolicyCallbackData;
        public nint pSIPClientData;
        public uint dwUIChoice;
        public uint fdwRevocationChecks;
        public uint dwUnionChoice;
        public nint pFile;
        public uint dwStateAction;
        public nint hWVTStateData;
        public nint pwszURLReference;
        public uint dwProvFlags;
        public uint dwUIContext;
        public nint pSignatureSettings;
    }

    [DllImport("wintrust.dll", ExactSpelling = true)]
    private static extern int WinVerifyTrust(nint hwnd, ref Guid pgActionID, ref WINTRUST_DATA pWVTData);

    [DllImport("wintrust.dll", ExactSpelling = true)]
    private static extern nint WTHelperProvDataFromStateData(nint hStateData);

    [DllImport("wintrust.dll", ExactSpelling = true)]
    private static extern nint WTHelperGetProvSignerFromChain(
        nint pProvData,
        uint idxSigner,
        [MarshalAs(UnmanagedType.Bool)] bool fCounterSigner,
        uint idxCounterSigner);

    [DllImport("wintrust.dll", ExactSpelling = true)]
    private static extern nint WTHelperGetProvCertFromChain(nint pSgnr, uint idxCert);

    /// <summary>
    /// Verify the signature at <paramref name="path"/>. Returns the signer's
    /// subject on success; on failure <paramref name="error"/> says why.
    ///
    /// <para>Revocation is not checked.</para>
    /// </summary>
    public static string? VerifiedSigner(string path, out string error)
    {
        // Stays empty on success and is set only on the paths that return null.
        error = "";
        var fileInfo = new WINTRUST_FILE_INFO
        {
            cbStruct = (uint)Marshal.SizeOf<WINTRUST_FILE_INFO>(),
            pcwszFilePath = path,
        };

        // The native data refers to the file info by pointer, so the struct is copied into memory
        // that the outer finally frees.
        var fileInfoPtr = Marshal.AllocHGlobal(Marshal.SizeOf<WINTRUST_FILE_INFO>());
        try
        {
            // fDeleteOld is false because the buffer is freshly allocated and holds nothing to
            // release.
            Marshal.StructureToPtr(fileInfo, fileInfoPtr, false);

            var data = new WINTRUST_DATA
            {
                cbStruct = (uint)Marshal.SizeOf<WINTRUST_DATA>(),
                dwUIChoice = WTD_UI_NONE,
                fdwRevocationChecks = WTD_REVOKE_NONE,
                dwUnionChoice = WTD_CHOICE_FILE,
                pFile = fileInfoPtr,
                dwStateAction = WTD_STATEACTION_VERIFY,
                dwProvFlags = WTD_REVOCATION_CHECK_NONE,
            };

            var action = WINTRUST_ACTION_GENERIC_VERIFY_V2;
            // With the verify state action, the call stores a state handle in data.hWVTStateData,
            // which the helper calls below read.
            var status = WinVerifyTrust(IntPtr.Zero, ref action, ref data);
            try
            {
                // Any nonzero status is reported as eight hex digits without interpretation.
                if (status != 0)
                {
                    error = $"signature not valid (WinVerifyTrust 0x{status:X8})";
                    return null;
                }

                var prov = WTHelperProvDataFromStateData(data.hWVTStateData);
                // Index 0 with fCounterSigner false picks the primary signer; each step yields
                // zero when the one before did, so no helper is called with a null pointer.
                var signer = prov == IntPtr.Zero
                    ? IntPtr.Zero
                    : WTHelperGetProvSignerFromChain(prov, 0, false, 0);
                var cert = signer == IntPtr.Zero ? IntPtr.Zero : WTHelperGetProvCertFromChain(signer, 0);

                // The certificate context pointer follows the size field of the provider cert.
                var certContext = cert == IntPtr.Zero ? IntPtr.Zero : Marshal.ReadIntPtr(cert, IntPtr.Size);
                if (certContext == IntPtr.Zero)
                {
                    error = "signature valid but the signer certificate could not be read";
                    return null;
                }

                // The using disposes the managed certificate before the finally closes the state
                // it was read from.
                using var signerCert = new System.Security.Cryptography.X509Certificates.X509Certificate2(certContext);
                return signerCert.Subject;
            }
            finally
            {
                // Releases the state from the verify call on every path, including a failed
                // verification.
                data.dwStateAction = WTD_STATEACTION_CLOSE;
                WinVerifyTrust(IntPtr.Zero, ref action, ref data);
            }
        }
        finally
        {
            Marshal.FreeHGlobal(fileInfoPtr);
        }
    }
}
