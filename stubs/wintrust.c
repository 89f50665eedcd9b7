/* Stand-in for Windows' wintrust.dll: the four functions that SignatureVerifier calls. The
 * Authenticode check itself is osslsigncode's, which trusts the system store; the signer's
 * certificate is read from the extracted PKCS#7 with libcrypto. No revocation server can be
 * reached here, so a check of the whole chain answers as Windows does when it gets no status. */
#include <fcntl.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/wait.h>
#include <unistd.h>
#include <openssl/pkcs7.h>
#include <openssl/x509v3.h>

#define TRUST_E_NOSIGNATURE 0x800B0100u
#define TRUST_E_SUBJECT_NOT_TRUSTED 0x800B0004u
#define CRYPT_E_NO_REVOCATION_CHECK 0x80092012u
#define CRYPT_E_REVOCATION_OFFLINE 0x80092013u
#define STATE_ACTION_VERIFY 1
#define STATE_ACTION_CLOSE 2
#define REVOKE_WHOLE_CHAIN 1
#define X509_AND_PKCS7_ASN_ENCODING 0x00010001u

/* The layouts that SignatureVerifier.cs declares. */
typedef struct {
  uint32_t cbStruct;
  const uint16_t *pcwszFilePath;
  void *hFile;
  void *pgKnownSubject;
} WINTRUST_FILE_INFO;

typedef struct {
  uint32_t cbStruct;
  void *pPolicyCallbackData;
  void *pSIPClientData;
  uint32_t dwUIChoice;
  uint32_t fdwRevocationChecks;
  uint32_t dwUnionChoice;
  WINTRUST_FILE_INFO *pFile;
  uint32_t dwStateAction;
  void *hWVTStateData;
  void *pwszURLReference;
  uint32_t dwProvFlags;
  uint32_t dwUIContext;
  void *pSignatureSettings;
} WINTRUST_DATA;

typedef struct {
  uint32_t dwCertEncodingType;
  unsigned char *pbCertEncoded;
  uint32_t cbCertEncoded;
  void *pCertInfo;
  void *hCertStore;
} CERT_CONTEXT;

/* Only the leading fields of Windows' provider records that the helpers below walk. */
typedef struct {
  uint32_t cbStruct;
  CERT_CONTEXT *pCert;
} CRYPT_PROVIDER_CERT;

typedef struct {
  uint32_t cbStruct;
  uint32_t csCertChain;
  CRYPT_PROVIDER_CERT *pasCertChain;
} CRYPT_PROVIDER_SGNR;

typedef struct {
  uint32_t cbStruct;
  uint32_t csSigners;
  CRYPT_PROVIDER_SGNR *pasSigners;
} CRYPT_PROVIDER_DATA;

/* One block for the state data, so that the close action frees it at once. */
typedef struct {
  CRYPT_PROVIDER_DATA provider;
  CRYPT_PROVIDER_SGNR signer;
  CRYPT_PROVIDER_CERT cert;
  CERT_CONTEXT context;
  unsigned char *encoded;
} STATE;

/* Runs osslsigncode with the given arguments, without a shell and with its output discarded. */
static int run(char *const argv[]) {
  int status;
  pid_t child = fork();
  if (child < 0) return 0;
  if (child == 0) {
    int null = open("/dev/null", O_RDWR);
    dup2(null, 0);
    dup2(null, 1);
    dup2(null, 2);
    execvp(argv[0], argv);
    _exit(127);
  }
  while (waitpid(child, &status, 0) < 0)
    ;
  return WIFEXITED(status) && WEXITSTATUS(status) == 0;
}

/* Mono marshals LPWStr as UTF-16; the file name is passed on as UTF-8. */
static char *utf8(const uint16_t *text) {
  size_t length = 0;
  while (text[length]) length++;
  char *out = malloc(length * 3 + 1), *p = out;
  for (size_t i = 0; i < length; i++) {
    uint32_t c = text[i];
    if (c >= 0xD800 && c < 0xDC00 && i + 1 < length)
      c = 0x10000 + ((c - 0xD800) << 10) + (text[++i] - 0xDC00);
    if (c < 0x80) *p++ = c;
    else if (c < 0x800) *p++ = 0xC0 | c >> 6, *p++ = 0x80 | (c & 0x3F);
    else if (c < 0x10000) *p++ = 0xE0 | c >> 12, *p++ = 0x80 | (c >> 6 & 0x3F), *p++ = 0x80 | (c & 0x3F);
    else *p++ = 0xF0 | c >> 18, *p++ = 0x80 | (c >> 12 & 0x3F), *p++ = 0x80 | (c >> 6 & 0x3F), *p++ = 0x80 | (c & 0x3F);
  }
  *p = 0;
  return out;
}

/* The DER signature that osslsigncode extracts from the file, or NULL when it has none. */
static PKCS7 *extract_signature(char *path) {
  char folder[] = "/tmp/wintrust-XXXXXX", out[64];
  if (!mkdtemp(folder)) return NULL;
  snprintf(out, sizeof out, "%s/signature", folder);
  char *argv[] = { "osslsigncode", "extract-signature", "-in", path, "-out", out, NULL };
  PKCS7 *signature = NULL;
  if (run(argv)) {
    BIO *in = BIO_new_file(out, "rb");
    if (in) signature = d2i_PKCS7_bio(in, NULL);
    BIO_free(in);
  }
  unlink(out);
  rmdir(folder);
  return signature;
}

/* Verifies the file and, on a valid signature, opens state data that holds its signer. */
static uint32_t verify(WINTRUST_DATA *data) {
  char *path = utf8(data->pFile->pcwszFilePath);
  PKCS7 *signature = extract_signature(path);
  char *argv[] = { "osslsigncode", "verify", "-in", path, NULL };
  uint32_t result = !signature ? TRUST_E_NOSIGNATURE : !run(argv) ? TRUST_E_SUBJECT_NOT_TRUSTED : 0;
  free(path);
  STACK_OF(X509) *signers = result ? NULL : PKCS7_get0_signers(signature, NULL, 0);
  X509 *certificate = sk_X509_num(signers) > 0 ? sk_X509_value(signers, 0) : NULL;
  if (!result && !certificate) result = TRUST_E_NOSIGNATURE;
  if (!result && data->fdwRevocationChecks == REVOKE_WHOLE_CHAIN) {
    void *points = X509_get_ext_d2i(certificate, NID_crl_distribution_points, NULL, NULL);
    result = points ? CRYPT_E_REVOCATION_OFFLINE : CRYPT_E_NO_REVOCATION_CHECK;
    CRL_DIST_POINTS_free(points);
  }
  if (!result) {
    STATE *state = calloc(1, sizeof *state);
    int length = i2d_X509(certificate, &state->encoded);
    state->context = (CERT_CONTEXT) { X509_AND_PKCS7_ASN_ENCODING, state->encoded, length, NULL, NULL };
    state->cert = (CRYPT_PROVIDER_CERT) { sizeof state->cert, &state->context };
    state->signer = (CRYPT_PROVIDER_SGNR) { sizeof state->signer, 1, &state->cert };
    state->provider = (CRYPT_PROVIDER_DATA) { sizeof state->provider, 1, &state->signer };
    data->hWVTStateData = state;
  }
  sk_X509_free(signers);
  PKCS7_free(signature);
  return result;
}

uint32_t WinVerifyTrust(void *window, void *action, WINTRUST_DATA *data) {
  (void) window;
  (void) action;
  if (data->dwStateAction == STATE_ACTION_VERIFY) return verify(data);
  if (data->dwStateAction == STATE_ACTION_CLOSE && data->hWVTStateData) {
    STATE *state = data->hWVTStateData;
    OPENSSL_free(state->encoded);
    free(state);
    data->hWVTStateData = NULL;
  }
  return 0;
}

CRYPT_PROVIDER_DATA *WTHelperProvDataFromStateData(STATE *state) {
  return state ? &state->provider : NULL;
}

CRYPT_PROVIDER_SGNR *WTHelperGetProvSignerFromChain(CRYPT_PROVIDER_DATA *provider, uint32_t signer,
                                                    int counterSigner, uint32_t counterSignerIndex) {
  (void) counterSignerIndex;
  if (!provider || counterSigner || signer >= provider->csSigners) return NULL;
  return &provider->pasSigners[signer];
}

CRYPT_PROVIDER_CERT *WTHelperGetProvCertFromChain(CRYPT_PROVIDER_SGNR *signer, uint32_t cert) {
  if (!signer || cert >= signer->csCertChain) return NULL;
  return &signer->pasCertChain[cert];
}
