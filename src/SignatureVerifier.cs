/*
 * Verifies with WinVerifyTrust that a file carries a valid Authenticode signature and that its
 * first signer's simple name exactly equals the expected string. Verify first checks revocation
 * over the chain excluding the root. For one of three revocation results, it repeats the check
 * without revocation. Any other failing result, or a name mismatch, raises SignatureException.
 * Each VerifyAndGetSigner call pairs a verify action with a close action, reads the signer between
 * them, and frees its unmanaged file info.
 */
using System;
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;

namespace Pridania.PresentaidSetup {

  /// <summary>No valid digital signature on the downloaded file.</summary>
  sealed class SignatureException : Exception {
    /// <summary>
    /// The message is the localized sentence, a newline, then the detail; SetupForm displays it
    /// through exc.Message.
    /// </summary>
    internal SignatureException(string detail) : base(Strings.SignatureFailed + "\n" + detail) { }
  }

  /// <summary>
  /// Verifies the Authenticode signature of a file via WinVerifyTrust.
  /// </summary>
  static class SignatureVerifier {

    static readonly Guid GenericVerifyV2 = new Guid("00AAC56B-CD44-11d0-8CC2-00C04FC295EE");
    /// <summary>
    /// Verify leaves provider state open in StateData; Close releases it and must follow every
    /// Verify.
    /// </summary>
    const uint StateActionVerify = 1;
    const uint StateActionClose = 2;
    const uint UiNone = 2;
    const uint ChoiceFile = 1;
    const uint RevokeNone = 0;
    const uint RevokeWholeChain = 1;
    /// <summary>
    /// Set in ProviderFlags only when revocation is checked.
    /// </summary>
    const uint RevocationCheckChainExcludeRoot = 0x80;
    const int Success = 0;
    /// <summary>
    /// These three results make Verify retry without revocation checking.
    /// </summary>
    static readonly int RevocationUnknown = unchecked((int) 0x800B010E);
    static readonly int RevocationOffline = unchecked((int) 0x80092013);
    /// <summary>Nothing to check revocation against: benign for an unrevoked file.</summary>
    static readonly int NoRevocationCheck = unchecked((int) 0x80092012);

    /// <summary>
    /// Field order must mirror the native WINTRUST_FILE_INFO and WINTRUST_DATA layouts, since both
    /// are passed to wintrust.dll as raw memory.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    struct WinTrustFileInfo {
      public uint StructSize;
      [MarshalAs(UnmanagedType.LPWStr)] public string FilePath;
      public IntPtr FileHandle;
      public IntPtr KnownSubject;
    }

    [StructLayout(LayoutKind.Sequential)]
    struct WinTrustData {
      public uint StructSize;
      public IntPtr PolicyCallbackData;
      public IntPtr SipClientData;
      public uint UiChoice;
      public uint RevocationChecks;
      public uint UnionChoice;
      public IntPtr FileInfo;
      public uint StateAction;
      public IntPtr StateData;
      public IntPtr UrlReference;
      public uint ProviderFlags;
      public uint UiContext;
      public IntPtr SignatureSettings;
    }

    [DllImport("wintrust.dll", CharSet = CharSet.Unicode)]
    static extern int WinVerifyTrust(IntPtr window, ref Guid action, ref WinTrustData data);

    [DllImport("wintrust.dll")]
    static extern IntPtr WTHelperProvDataFromStateData(IntPtr stateData);

    [DllImport("wintrust.dll")]
    static extern IntPtr WTHelperGetProvSignerFromChain(IntPtr providerData, uint signerIndex,
                                                        [MarshalAs(UnmanagedType.Bool)] bool counterSigner,
                                                        uint counterSignerIndex);

    [DllImport("wintrust.dll")]
    static extern IntPtr WTHelperGetProvCertFromChain(IntPtr signer, uint certIndex);

    /// <summary>
    /// Checks that the file carries a valid signature by <paramref name="expectedSigner"/>,
    /// retrying without the revocation check when no revocation server could be reached.
    /// </summary>
    internal static void Verify(string path, string expectedSigner) {
      // For example, a RevocationOffline result triggers a second call with RevokeNone, and that
      // call's result and signer replace the first. Any other result is used as is.
      string signer = VerifyAndGetSigner(path, RevokeWholeChain, out int result);
      // An unreachable revocation service must not block the install; a missing revocation
      // entry for a fresh MSI is just as benign.
      if (result == RevocationUnknown || result == RevocationOffline || result == NoRevocationCheck)
        signer = VerifyAndGetSigner(path, RevokeNone, out result);
      // The failing result is shown as eight uppercase hex digits after the 0x prefix.
      if (result != Success) throw new SignatureException(string.Format("WinVerifyTrust: 0x{0:X8}", result));
      // Ordinal comparison is case-sensitive and exact; signer is non-null here because a
      // successful result always comes with a name.
      if (!string.Equals(signer, expectedSigner, StringComparison.Ordinal))
        throw new SignatureException(Strings.UnexpectedSigner + " " + signer);
    }

    static string VerifyAndGetSigner(string path, uint revocationCheck, out int result) {
      WinTrustFileInfo fileInfo = new WinTrustFileInfo {
        StructSize = (uint) Marshal.SizeOf(typeof(WinTrustFileInfo)),
        FilePath = path
      };
      // WinTrustData can refer to the file info only by pointer, so it is copied into unmanaged
      // memory.
      IntPtr fileInfoPtr = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(WinTrustFileInfo)));
      WinTrustData data = new WinTrustData {
        StructSize = (uint) Marshal.SizeOf(typeof(WinTrustData)),
        UiChoice = UiNone,
        RevocationChecks = revocationCheck,
        UnionChoice = ChoiceFile,
        FileInfo = fileInfoPtr,
        StateAction = StateActionVerify,
        ProviderFlags = revocationCheck == RevokeNone ? 0 : RevocationCheckChainExcludeRoot
      };
      Guid action = GenericVerifyV2;
      try {
        Marshal.StructureToPtr(fileInfo, fileInfoPtr, false);
        result = WinVerifyTrust(IntPtr.Zero, ref action, ref data);
        // The signer must be read before the finally block closes the state data it comes from.
        return result == Success ? ReadSignerName(data.StateData) : null;
      } finally {
        // A successful verification keeps state data open; always release it.
        data.StateAction = StateActionClose;
        WinVerifyTrust(IntPtr.Zero, ref action, ref data);
        // DestroyStructure frees the native path string that StructureToPtr allocated.
        Marshal.DestroyStructure(fileInfoPtr, typeof(WinTrustFileInfo));
        Marshal.FreeHGlobal(fileInfoPtr);
      }
    }

    static string ReadSignerName(IntPtr stateData) {
      IntPtr provider = WTHelperProvDataFromStateData(stateData);
      // Signer index 0 and certificate index 0 select the first signer's own certificate rather
      // than a chain certificate.
      IntPtr signer = WTHelperGetProvSignerFromChain(provider, 0, false, 0);
      IntPtr certificate = signer == IntPtr.Zero ? IntPtr.Zero : WTHelperGetProvCertFromChain(signer, 0);
      if (certificate == IntPtr.Zero) throw new SignatureException("No signer certificate.");
      // CRYPT_PROVIDER_CERT holds the certificate context right after its size field.
      using (X509Certificate2 parsed = new X509Certificate2(Marshal.ReadIntPtr(certificate, IntPtr.Size)))
        return parsed.GetNameInfo(X509NameType.SimpleName, false);
    }
  }
}
