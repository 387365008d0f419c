/*
 * Stand-in for WinVerifyTrust in Wintrust.dll, built as libWintrust.so by stubs/winrun. It reads
 * the file path from the WINTRUST_FILE_INFO that pFile points to and checks only that the file is
 * a PE whose certificate table holds a PKCS#7 (Authenticode) signature; it does not recompute the
 * digest. Returns 0 for such a file, TRUST_E_NOSIGNATURE where the PE holds no signature and
 * TRUST_E_SUBJECT_FORM_UNKNOWN where the file is not a readable PE.
 */
#include <stdint.h>
#include <stdio.h>
#include <string.h>

#define TRUST_E_NOSIGNATURE 0x800B0100u
#define TRUST_E_SUBJECT_FORM_UNKNOWN 0x800B0003u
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

static uint32_t check_signature(FILE *file)
{
    unsigned char header[4], optional[2], entry[8], certificate[8];
    uint32_t pe, directories;
    uint16_t magic;
    long optional_at;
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
    if (!read_at(file, optional_at + (magic == 0x10b ? 96 : 112) + CERTIFICATE_TABLE * 8, entry, 8))
        return TRUST_E_SUBJECT_FORM_UNKNOWN;
    if (u32(entry + 4) < 8 || !read_at(file, u32(entry), certificate, 8))
        return TRUST_E_NOSIGNATURE;
    return (certificate[6] | certificate[7] << 8) == WIN_CERT_TYPE_PKCS_SIGNED_DATA ? 0 : TRUST_E_NOSIGNATURE;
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
