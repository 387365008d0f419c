/*
 * Stand-in for WinVerifyTrust in Wintrust.dll, built as libWintrust.so (with -lcrypto) by
 * stubs/winrun. It reads the file path from the WINTRUST_FILE_INFO that pFile points to and, with
 * libcrypto, verifies the PE's Authenticode signature: it recomputes the image digest (the file
 * without the optional header's CheckSum, the certificate table's directory entry and the table
 * itself) with the algorithm the signature names, compares it with the digest in the signed
 * SpcIndirectDataContent and verifies the PKCS#7 signature over that content, without building the
 * certificate chain (the chain and the subject are the library's own checks). Returns 0 when both
 * hold, TRUST_E_BAD_DIGEST when either fails, TRUST_E_NOSIGNATURE where the PE holds no signature
 * and TRUST_E_SUBJECT_FORM_UNKNOWN where the file is not a readable PE.
 */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <openssl/evp.h>
#include <openssl/pkcs7.h>
#include <openssl/x509.h>

#define TRUST_E_NOSIGNATURE 0x800B0100u
#define TRUST_E_SUBJECT_FORM_UNKNOWN 0x800B0003u
#define TRUST_E_BAD_DIGEST 0x80096010u
#define WIN_CERT_TYPE_PKCS_SIGNED_DATA 2
#define CERTIFICATE_TABLE 4

typedef struct {
    uint32_t cbStruct;
    const char *pcwszFilePath;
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
} WINTRUST_DATA;

static int read_at(FILE *file, long offset, void *buf, size_t size)
{
    return fseek(file, offset, SEEK_SET) == 0 && fread(buf, 1, size, file) == size;
}

static uint32_t u32(const unsigned char *p)
{
    return p[0] | p[1] << 8 | p[2] << 16 | (uint32_t)p[3] << 24;
}

/* Adds bytes from..to of the file to the digest. */
static int hash_range(FILE *file, EVP_MD_CTX *ctx, long from, long to)
{
    unsigned char buf[65536];
    size_t n;
    if (from > to || fseek(file, from, SEEK_SET) != 0)
        return 0;
    while (from < to && (n = fread(buf, 1, to - from < (long)sizeof buf ? (size_t)(to - from) : sizeof buf, file)) > 0)
    {
        EVP_DigestUpdate(ctx, buf, n);
        from += n;
    }
    return from == to;
}

/*
 * Checks the PKCS#7 signature in blob for the file: the digest in its SpcIndirectDataContent must
 * be the image digest, and the signature must hold over that content's octets (the SEQUENCE
 * without its tag and length, as Authenticode signs it).
 */
static int verify_signed(FILE *file, long checksum_at, long entry_at, long table_at, long table_end, const unsigned char *blob, long size)
{
    PKCS7 *p7 = d2i_PKCS7(NULL, &blob, size);
    ASN1_OBJECT *indirect_data = OBJ_txt2obj("1.3.6.1.4.1.311.2.1.4", 1);
    X509_SIG *digest_info = NULL;
    const X509_ALGOR *algorithm;
    const ASN1_OCTET_STRING *digest;
    const EVP_MD *md = NULL;
    EVP_MD_CTX *ctx = EVP_MD_CTX_new();
    unsigned char image[EVP_MAX_MD_SIZE];
    unsigned int image_size;
    const unsigned char *content = NULL, *p;
    long content_size = 0, item, file_size;
    int tag, class, ok = 0;
    BIO *signed_content;
    if (p7 && PKCS7_type_is_signed(p7) && p7->d.sign->contents && OBJ_cmp(p7->d.sign->contents->type, indirect_data) == 0
        && p7->d.sign->contents->d.other && p7->d.sign->contents->d.other->type == V_ASN1_SEQUENCE)
    {
        p = p7->d.sign->contents->d.other->value.sequence->data;
        if (!(ASN1_get_object(&p, &content_size, &tag, &class, p7->d.sign->contents->d.other->value.sequence->length) & 0x80))
        {
            content = p;
            /* Skip the SpcAttributeTypeAndOptionalValue; the DigestInfo follows it. */
            if (!(ASN1_get_object(&p, &item, &tag, &class, content_size) & 0x80))
            {
                p += item;
                digest_info = d2i_X509_SIG(NULL, &p, content + content_size - p);
            }
        }
    }
    if (digest_info)
    {
        X509_SIG_get0(digest_info, &algorithm, &digest);
        md = EVP_get_digestbyobj(algorithm->algorithm);
    }
    if (md && ctx && fseek(file, 0, SEEK_END) == 0 && (file_size = ftell(file)) >= 0)
    {
        ok = EVP_DigestInit_ex(ctx, md, NULL)
            && hash_range(file, ctx, 0, checksum_at) && hash_range(file, ctx, checksum_at + 4, entry_at)
            && hash_range(file, ctx, entry_at + 8, table_at) && hash_range(file, ctx, table_end, file_size)
            && EVP_DigestFinal_ex(ctx, image, &image_size)
            && (int)image_size == digest->length && memcmp(image, digest->data, image_size) == 0;
        signed_content = BIO_new_mem_buf(content, content_size);
        ok = ok && signed_content && PKCS7_verify(p7, NULL, NULL, signed_content, NULL, PKCS7_NOVERIFY) == 1;
        BIO_free(signed_content);
    }
    EVP_MD_CTX_free(ctx);
    X509_SIG_free(digest_info);
    ASN1_OBJECT_free(indirect_data);
    PKCS7_free(p7);
    return ok;
}

static uint32_t check_signature(FILE *file)
{
    unsigned char header[4], optional[2], entry[8], certificate[8], *blob;
    uint32_t pe, directories, table_at;
    uint16_t magic;
    long optional_at, entry_at;
    int ok;
    if (!read_at(file, 0, header, 2) || memcmp(header, "MZ", 2) != 0 || !read_at(file, 0x3C, header, 4))
        return TRUST_E_SUBJECT_FORM_UNKNOWN;
    pe = u32(header);
    if (!read_at(file, pe, header, 4) || memcmp(header, "PE\0\0", 4) != 0)
        return TRUST_E_SUBJECT_FORM_UNKNOWN;
    optional_at = pe + 4 + 20;
    if (!read_at(file, optional_at, optional, 2))
        return TRUST_E_SUBJECT_FORM_UNKNOWN;
    magic = optional[0] | optional[1] << 8;
    if (magic != 0x10b && magic != 0x20b)
        return TRUST_E_SUBJECT_FORM_UNKNOWN;
    /* NumberOfRvaAndSizes, then the data directories, sit 92/108 and 96/112 bytes in. */
    if (!read_at(file, optional_at + (magic == 0x10b ? 92 : 108), header, 4))
        return TRUST_E_SUBJECT_FORM_UNKNOWN;
    directories = u32(header);
    if (directories <= CERTIFICATE_TABLE)
        return TRUST_E_NOSIGNATURE;
    entry_at = optional_at + (magic == 0x10b ? 96 : 112) + CERTIFICATE_TABLE * 8;
    if (!read_at(file, entry_at, entry, 8))
        return TRUST_E_SUBJECT_FORM_UNKNOWN;
    table_at = u32(entry);
    if (u32(entry + 4) < 8 || !read_at(file, table_at, certificate, 8))
        return TRUST_E_NOSIGNATURE;
    if ((certificate[6] | certificate[7] << 8) != WIN_CERT_TYPE_PKCS_SIGNED_DATA)
        return TRUST_E_NOSIGNATURE;
    /* The WIN_CERTIFICATE's dwLength counts its 8-byte header; the DER signature follows it. */
    if (u32(certificate) < 8 || u32(certificate) > u32(entry + 4) || !(blob = malloc(u32(certificate) - 8)))
        return TRUST_E_BAD_DIGEST;
    /* The CheckSum field sits 64 bytes into the optional header. */
    ok = read_at(file, table_at + 8, blob, u32(certificate) - 8)
        && verify_signed(file, optional_at + 64, entry_at, table_at, table_at + u32(entry + 4), blob, u32(certificate) - 8);
    free(blob);
    return ok ? 0 : TRUST_E_BAD_DIGEST;
}

uint32_t WinVerifyTrust(void *hWnd, void *pgActionID, WINTRUST_DATA *pWinTrustData)
{
    FILE *file;
    uint32_t result;
    (void)hWnd;
    (void)pgActionID;
    if (!pWinTrustData || !pWinTrustData->pFile || !pWinTrustData->pFile->pcwszFilePath)
        return TRUST_E_SUBJECT_FORM_UNKNOWN;
    file = fopen(pWinTrustData->pFile->pcwszFilePath, "rb");
    if (!file)
        return TRUST_E_SUBJECT_FORM_UNKNOWN;
    result = check_signature(file);
    fclose(file);
    return result;
}
