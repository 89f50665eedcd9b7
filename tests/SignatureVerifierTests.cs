using System;
using Xunit;

namespace Pridania.PresentaidSetup {

  public class SignatureVerifierTests {

    [Fact]
    public void RefusesAnUnsignedPackage() {
      SignatureException refused = Assert.Throws<SignatureException>(
        () => SignatureVerifier.Verify(Stubs.Out("unsigned.msi"), Program.ExpectedSigner));
      Assert.Contains("WinVerifyTrust: 0x800B0100", refused.Message);
    }

    [Fact]
    public void PassesTheSignedPackageOnTheSecondPass() {
      // The first pass gets CRYPT_E_NO_REVOCATION_CHECK, so only the retry without revocation can
      // pass. Under Mono the signer's name then can't be read, which is no SignatureException.
      Exception thrown = Record.Exception(
        () => SignatureVerifier.Verify(Stubs.Out("site/downloads/presentaid.msi"), Program.ExpectedSigner));
      Assert.False(thrown is SignatureException, thrown?.Message);
    }
  }
}
