/*
 * Stand-in for the ECDSA part of Windows' ncrypt.dll, for Wine 8: Wine's own ncrypt cannot import an
 * ECC public blob with a parameter list and has no ECDSA_P256 keys, while its bcrypt.dll verifies
 * P-256 signatures. For P-256 public keys only, this does what .NET asks of NCrypt on the launcher's
 * paths by calling bcrypt: open the storage provider, import the ECC public blob (curve name
 * parameter included), answer the key properties .NET reads, export the public blob, verify a
 * signature and free handles. No private keys, no signing. start.sh builds it with
 * x86_64-w64-mingw32-gcc; Wine loads it with WINEDLLOVERRIDES=ncrypt=n,b. What it refuses is
 * reported on standard error.
 */
#include <windows.h>
#include <bcrypt.h>
#include <stdio.h>
#include <wchar.h>

/* Not every mingw-w64 header names the parameter type of a curve name. */
#ifndef NCRYPTBUFFER_ECC_CURVE_NAME
#define NCRYPTBUFFER_ECC_CURVE_NAME 60
#endif

enum kind { PROVIDER = 1, KEY = 2 };
struct object { enum kind kind; BCRYPT_ALG_HANDLE algorithm; BCRYPT_KEY_HANDLE key; BOOL marked; BYTE ephemeral; DWORD policy; };

static void refuse(const WCHAR *what, const WCHAR *name)
{
    char text[200];
    DWORD written;
    int length = snprintf(text, sizeof text, "ncrypt stand-in: %ls not supported: %ls\n", what, name ? name : L"(null)");
    WriteFile(GetStdHandle(STD_ERROR_HANDLE), text, length > 0 && length < (int)sizeof text ? length : 0, &written, NULL);
}

static struct object *object(NCRYPT_HANDLE handle, enum kind kind)
{
    struct object *found = (struct object *)handle;
    return found && found->kind == kind ? found : NULL;
}

static SECURITY_STATUS status(NTSTATUS value)
{
    if (value == 0) return ERROR_SUCCESS;
    if (value == (NTSTATUS)0xC0000023) return NTE_BUFFER_TOO_SMALL;
    if (value == (NTSTATUS)0xC000A000) return NTE_BAD_SIGNATURE;
    return NTE_BAD_DATA;
}

static SECURITY_STATUS answer(const void *value, DWORD size, BYTE *output, DWORD capacity, DWORD *result)
{
    *result = size;
    if (!output) return ERROR_SUCCESS;
    if (capacity < size) return NTE_BUFFER_TOO_SMALL;
    memcpy(output, value, size);
    return ERROR_SUCCESS;
}

SECURITY_STATUS WINAPI NCryptOpenStorageProvider(NCRYPT_PROV_HANDLE *provider, const WCHAR *name, DWORD flags)
{
    struct object *created;
    if (!provider) return NTE_INVALID_PARAMETER;
    if (!(created = HeapAlloc(GetProcessHeap(), HEAP_ZERO_MEMORY, sizeof *created))) return NTE_NO_MEMORY;
    created->kind = PROVIDER;
    *provider = (NCRYPT_PROV_HANDLE)created;
    return ERROR_SUCCESS;
}

SECURITY_STATUS WINAPI NCryptImportKey(NCRYPT_PROV_HANDLE provider, NCRYPT_KEY_HANDLE import_key, const WCHAR *type,
    NCryptBufferDesc *parameters, NCRYPT_KEY_HANDLE *handle, BYTE *data, DWORD size, DWORD flags)
{
    BCRYPT_ECCKEY_BLOB *header = (BCRYPT_ECCKEY_BLOB *)data;
    BYTE blob[sizeof(BCRYPT_ECCKEY_BLOB) + 64];
    const WCHAR *curve = NULL;
    struct object *key;
    NTSTATUS result;
    ULONG i;

    if (!object(provider, PROVIDER) || !type || !handle || !data) return NTE_INVALID_PARAMETER;
    if (wcscmp(type, L"ECCPUBLICBLOB") || size != sizeof blob || header->cbKey != 32)
    {
        refuse(L"key blob", type);
        return NTE_NOT_SUPPORTED;
    }
    for (i = 0; parameters && i < parameters->cBuffers; i++)
        if (parameters->pBuffers[i].BufferType == NCRYPTBUFFER_ECC_CURVE_NAME) curve = parameters->pBuffers[i].pvBuffer;
    // A generic ECDSA blob names its curve in the parameter list; only P-256 is taken.
    if (header->dwMagic == BCRYPT_ECDSA_PUBLIC_GENERIC_MAGIC ? !curve || (_wcsicmp(curve, L"nistP256") && _wcsicmp(curve, L"secP256r1"))
                                                      : header->dwMagic != BCRYPT_ECDSA_PUBLIC_P256_MAGIC)
    {
        refuse(L"curve", curve ? curve : L"(no curve name)");
        return NTE_NOT_SUPPORTED;
    }
    memcpy(blob, data, size);
    ((BCRYPT_ECCKEY_BLOB *)blob)->dwMagic = BCRYPT_ECDSA_PUBLIC_P256_MAGIC;
    if (!(key = HeapAlloc(GetProcessHeap(), HEAP_ZERO_MEMORY, sizeof *key))) return NTE_NO_MEMORY;
    key->kind = KEY;
    if ((result = BCryptOpenAlgorithmProvider(&key->algorithm, BCRYPT_ECDSA_P256_ALGORITHM, NULL, 0)) ||
        (result = BCryptImportKeyPair(key->algorithm, NULL, BCRYPT_ECCPUBLIC_BLOB, &key->key, blob, size, 0)))
    {
        if (key->algorithm) BCryptCloseAlgorithmProvider(key->algorithm, 0);
        HeapFree(GetProcessHeap(), 0, key);
        return status(result);
    }
    *handle = (NCRYPT_KEY_HANDLE)key;
    return ERROR_SUCCESS;
}

SECURITY_STATUS WINAPI NCryptGetProperty(NCRYPT_HANDLE handle, const WCHAR *property, BYTE *output, DWORD capacity,
    DWORD *result, DWORD flags)
{
    static const WCHAR group[] = L"ECDSA", algorithm[] = L"ECDSA_P256", curve[] = L"nistP256";
    static const DWORD bits = 256;

    struct object *key = object(handle, KEY);
    if (!property || !result) return NTE_INVALID_PARAMETER;
    if (!key) return NTE_INVALID_HANDLE;
    if (!wcscmp(property, L"Algorithm Group")) return answer(group, sizeof group, output, capacity, result);
    if (!wcscmp(property, L"Algorithm Name")) return answer(algorithm, sizeof algorithm, output, capacity, result);
    if (!wcscmp(property, L"ECCCurveName")) return answer(curve, sizeof curve, output, capacity, result);
    if (!wcscmp(property, L"Length") || !wcscmp(property, L"PublicKeyLength")) return answer(&bits, sizeof bits, output, capacity, result);
    if (!wcscmp(property, L"Export Policy")) return answer(&key->policy, sizeof key->policy, output, capacity, result);
    if (!wcscmp(property, L"CLR IsEphemeral"))
        return key->marked ? answer(&key->ephemeral, 1, output, capacity, result) : NTE_NOT_FOUND;
    refuse(L"property", property);
    return NTE_NOT_SUPPORTED;
}

/* .NET marks the keys it imports as ephemeral, with a property of its own, and sets their export policy. */
SECURITY_STATUS WINAPI NCryptSetProperty(NCRYPT_HANDLE handle, const WCHAR *property, BYTE *input, DWORD size, DWORD flags)
{
    struct object *key = object(handle, KEY);
    if (!property || !input) return NTE_INVALID_PARAMETER;
    if (!key) return NTE_INVALID_HANDLE;
    if (!wcscmp(property, L"CLR IsEphemeral") && size == 1)
    {
        key->ephemeral = *input;
        key->marked = TRUE;
        return ERROR_SUCCESS;
    }
    if (!wcscmp(property, L"Export Policy") && size == sizeof key->policy)
    {
        memcpy(&key->policy, input, size);
        return ERROR_SUCCESS;
    }
    refuse(L"property change", property);
    return NTE_NOT_SUPPORTED;
}

SECURITY_STATUS WINAPI NCryptExportKey(NCRYPT_KEY_HANDLE handle, NCRYPT_KEY_HANDLE export_key, const WCHAR *type,
    NCryptBufferDesc *parameters, BYTE *output, DWORD capacity, DWORD *result, DWORD flags)
{
    struct object *key = object(handle, KEY);
    if (!key) return NTE_INVALID_HANDLE;
    if (!type || !result) return NTE_INVALID_PARAMETER;
    if (wcscmp(type, L"ECCPUBLICBLOB"))
    {
        refuse(L"export blob", type);
        return NTE_NOT_SUPPORTED;
    }
    return status(BCryptExportKey(key->key, NULL, BCRYPT_ECCPUBLIC_BLOB, output, capacity, result, 0));
}

SECURITY_STATUS WINAPI NCryptVerifySignature(NCRYPT_KEY_HANDLE handle, void *padding, BYTE *hash, DWORD hash_size,
    BYTE *signature, DWORD signature_size, DWORD flags)
{
    struct object *key = object(handle, KEY);
    if (!key) return NTE_INVALID_HANDLE;
    return status(BCryptVerifySignature(key->key, NULL, hash, hash_size, signature, signature_size, 0));
}

SECURITY_STATUS WINAPI NCryptFreeObject(NCRYPT_HANDLE handle)
{
    struct object *found = (struct object *)handle;
    if (!object(handle, PROVIDER) && !object(handle, KEY)) return NTE_INVALID_HANDLE;
    if (found->key) BCryptDestroyKey(found->key);
    if (found->algorithm) BCryptCloseAlgorithmProvider(found->algorithm, 0);
    found->kind = 0;
    HeapFree(GetProcessHeap(), 0, found);
    return ERROR_SUCCESS;
}
