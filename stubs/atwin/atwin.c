/*
 * Stand-in for the Windows security libraries secur32.dll, advapi32.dll and kernel32.dll on Linux.
 * It exports only the entry points that src/Runtime/InteropServices (ATSecur32, ATAdvapi32,
 * ATKernel32) call, with their Windows layouts (ULONG is 32 bits, strings are UTF-16), and hands
 * the security work on to GSSAPI: NTLM through the gss-ntlmssp mechanism, Negotiate through SPNEGO.
 * SIDs are kept in their binary form; accounts are this machine's users and groups, named by the
 * Unix SID convention (S-1-22-1-uid, S-1-22-2-gid), and the common well-known SIDs.
 * CALBEREL.Atlas.dll.config maps the three DLL names to this library.
 */
#include <ctype.h>
#include <grp.h>
#include <gssapi/gssapi.h>
#include <pwd.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>

typedef uint32_t ULONG;
typedef int32_t BOOL;
typedef uint16_t WCHAR;

#define SEC_E_OK 0x00000000u
#define SEC_I_CONTINUE_NEEDED 0x00090312u
#define SEC_E_INVALID_HANDLE 0x80090301u
#define SEC_E_UNSUPPORTED_FUNCTION 0x80090302u
#define SEC_E_INTERNAL_ERROR 0x80090304u
#define SEC_E_SECPKG_NOT_FOUND 0x80090305u
#define SEC_E_INVALID_TOKEN 0x80090308u
#define SEC_E_LOGON_DENIED 0x8009030Cu
#define SEC_E_NO_CREDENTIALS 0x8009030Eu
#define SEC_E_MESSAGE_ALTERED 0x8009030Fu
#define SEC_E_OUT_OF_SEQUENCE 0x80090310u
#define SEC_E_BUFFER_TOO_SMALL 0x80090321u

#define SECBUFFER_DATA 1
#define SECBUFFER_TOKEN 2
#define SECBUFFER_PADDING 9
#define SECBUFFER_STREAM 10
#define SECBUFFER_TYPE_MASK 0x0FFFFFFFu
#define SECPKG_ATTR_SIZES 0
#define SECPKG_ATTR_PACKAGE_INFO 10
#define SECQOP_WRAP_NO_ENCRYPT 0x80000001u

typedef struct { uintptr_t dwLower, dwUpper; } SecHandle;
typedef struct { ULONG cbBuffer; ULONG BufferType; void *pvBuffer; } SecBuffer;
typedef struct { ULONG ulVersion; ULONG cBuffers; SecBuffer *pBuffers; } SecBufferDesc;
typedef struct { ULONG fCapabilities; uint16_t wVersion; uint16_t wRPCID; ULONG cbMaxToken; WCHAR *Name; WCHAR *Comment; } SecPkgInfoW;

static gss_OID_desc ntlmssp_oid = { 10, "\x2b\x06\x01\x04\x01\x82\x37\x02\x02\x0a" };
static gss_OID_desc spnego_oid = { 6, "\x2b\x06\x01\x05\x05\x02" };

/* The packages this stand-in serves. */
static const struct { const char *name; const char *comment; gss_OID mech; ULONG caps; uint16_t rpcid; ULONG maxToken; } packages[] = {
    { "NTLM", "NTLM over GSSAPI (gss-ntlmssp)", &ntlmssp_oid, 0x82B37, 10, 2888 },
    { "Negotiate", "SPNEGO over GSSAPI", &spnego_oid, 0x83BB3, 9, 48256 },
};
#define PACKAGE_COUNT (int)(sizeof(packages) / sizeof(packages[0]))
#define HANDLE_MAGIC 0x4154574Eu

typedef struct { gss_cred_id_t cred; int package; } Credential;
typedef struct { gss_ctx_id_t ctx; gss_name_t source; gss_OID mech; int package; int established; } Context;
typedef struct { ULONG magic; unsigned char sid[68]; } Token;
typedef struct { void *Sid; ULONG Attributes; } SID_AND_ATTRIBUTES;

/* ---------------------------------------------------------------- strings */

static char *utf16_to_utf8(const WCHAR *s)
{
    size_t n = 0, i, o = 0;
    while (s && s[n]) n++;
    char *r = malloc(n * 3 + 1);
    for (i = 0; i < n; i++) {
        uint32_t c = s[i];
        if (c >= 0xD800 && c < 0xDC00 && i + 1 < n) c = 0x10000 + ((c - 0xD800) << 10) + (s[++i] - 0xDC00);
        if (c < 0x80) r[o++] = (char)c;
        else if (c < 0x800) { r[o++] = 0xC0 | (c >> 6); r[o++] = 0x80 | (c & 0x3F); }
        else if (c < 0x10000) { r[o++] = 0xE0 | (c >> 12); r[o++] = 0x80 | ((c >> 6) & 0x3F); r[o++] = 0x80 | (c & 0x3F); }
        else { r[o++] = 0xF0 | (c >> 18); r[o++] = 0x80 | ((c >> 12) & 0x3F); r[o++] = 0x80 | ((c >> 6) & 0x3F); r[o++] = 0x80 | (c & 0x3F); }
    }
    r[o] = 0;
    return r;
}

/* Length in UTF-16 units, and the conversion into a_out when it is given. */
static size_t utf8_to_utf16(const char *s, WCHAR *a_out)
{
    size_t o = 0;
    const unsigned char *p = (const unsigned char *)s;
    while (*p) {
        uint32_t c = *p++;
        if (c >= 0xF0) { c = ((c & 7) << 18) | ((p[0] & 0x3F) << 12) | ((p[1] & 0x3F) << 6) | (p[2] & 0x3F); p += 3; }
        else if (c >= 0xE0) { c = ((c & 0xF) << 12) | ((p[0] & 0x3F) << 6) | (p[1] & 0x3F); p += 2; }
        else if (c >= 0xC0) { c = ((c & 0x1F) << 6) | (p[0] & 0x3F); p += 1; }
        if (c >= 0x10000) {
            if (a_out) { a_out[o] = 0xD800 + ((c - 0x10000) >> 10); a_out[o + 1] = 0xDC00 + ((c - 0x10000) & 0x3FF); }
            o += 2;
        } else {
            if (a_out) a_out[o] = (WCHAR)c;
            o++;
        }
    }
    if (a_out) a_out[o] = 0;
    return o;
}

static int find_package(const WCHAR *a_name)
{
    char *name = utf16_to_utf8(a_name);
    int i, found = -1;
    for (i = 0; i < PACKAGE_COUNT && found < 0; i++)
        if (strcasecmp(name, packages[i].name) == 0) found = i;
    free(name);
    return found;
}

/* One block: the structure followed by its two strings, freed with FreeContextBuffer. */
static SecPkgInfoW *new_package_info(int a_package)
{
    size_t nameLen = utf8_to_utf16(packages[a_package].name, NULL) + 1;
    size_t commentLen = utf8_to_utf16(packages[a_package].comment, NULL) + 1;
    SecPkgInfoW *info = malloc(sizeof(SecPkgInfoW) + (nameLen + commentLen) * sizeof(WCHAR));
    info->fCapabilities = packages[a_package].caps;
    info->wVersion = 1;
    info->wRPCID = packages[a_package].rpcid;
    info->cbMaxToken = packages[a_package].maxToken;
    info->Name = (WCHAR *)(info + 1);
    info->Comment = info->Name + nameLen;
    utf8_to_utf16(packages[a_package].name, info->Name);
    utf8_to_utf16(packages[a_package].comment, info->Comment);
    return info;
}

static ULONG map_gss_error(OM_uint32 a_major)
{
    if (GSS_ROUTINE_ERROR(a_major) == GSS_S_BAD_SIG) return SEC_E_MESSAGE_ALTERED;
    if (GSS_ROUTINE_ERROR(a_major) == GSS_S_DEFECTIVE_TOKEN || GSS_ROUTINE_ERROR(a_major) == GSS_S_BAD_MECH) return SEC_E_INVALID_TOKEN;
    if (GSS_ROUTINE_ERROR(a_major) == GSS_S_NO_CONTEXT) return SEC_E_INVALID_HANDLE;
    if (GSS_ROUTINE_ERROR(a_major) == GSS_S_NO_CRED) return SEC_E_NO_CREDENTIALS;
    if (GSS_ROUTINE_ERROR(a_major) == GSS_S_DEFECTIVE_CREDENTIAL || GSS_ROUTINE_ERROR(a_major) == GSS_S_FAILURE) return SEC_E_LOGON_DENIED;
    if (a_major & (GSS_S_DUPLICATE_TOKEN | GSS_S_OLD_TOKEN | GSS_S_UNSEQ_TOKEN | GSS_S_GAP_TOKEN)) return SEC_E_OUT_OF_SEQUENCE;
    return SEC_E_INTERNAL_ERROR;
}

static SecBuffer *find_buffer(SecBufferDesc *a_desc, ULONG a_type)
{
    ULONG i;
    for (i = 0; a_desc && i < a_desc->cBuffers; i++)
        if ((a_desc->pBuffers[i].BufferType & SECBUFFER_TYPE_MASK) == a_type) return &a_desc->pBuffers[i];
    return NULL;
}

static Context *context_of(SecHandle *a_handle)
{
    return (a_handle && a_handle->dwUpper == HANDLE_MAGIC) ? (Context *)a_handle->dwLower : NULL;
}

/* ---------------------------------------------------------------- SIDs and accounts */

static size_t sid_length(const unsigned char *a_sid) { return 8 + 4 * (size_t)a_sid[1]; }

static size_t make_sid(unsigned char *a_sid, uint64_t a_authority, const uint32_t *a_subs, int a_count)
{
    int i;
    a_sid[0] = 1;
    a_sid[1] = (unsigned char)a_count;
    for (i = 0; i < 6; i++) a_sid[2 + i] = (unsigned char)(a_authority >> (8 * (5 - i)));
    for (i = 0; i < a_count; i++) memcpy(a_sid + 8 + 4 * i, &a_subs[i], 4);
    return sid_length(a_sid);
}

static const struct { const char *sid; const char *domain; const char *name; int use; } well_known[] = {
    { "S-1-1-0", "", "Everyone", 5 },
    { "S-1-5-11", "NT AUTHORITY", "Authenticated Users", 5 },
    { "S-1-5-18", "NT AUTHORITY", "SYSTEM", 5 },
    { "S-1-5-19", "NT AUTHORITY", "LOCAL SERVICE", 5 },
    { "S-1-5-20", "NT AUTHORITY", "NETWORK SERVICE", 5 },
    { "S-1-5-32-544", "BUILTIN", "Administrators", 4 },
    { "S-1-5-32-545", "BUILTIN", "Users", 4 },
};
#define WELL_KNOWN_COUNT (int)(sizeof(well_known) / sizeof(well_known[0]))

/* Parses "S-1-<authority>-<sub>…"; the authority is decimal or 0x and twelve hex digits. */
static int parse_sid(const char *a_text, unsigned char *a_sid)
{
    uint32_t subs[15];
    uint64_t authority;
    int count = 0;
    char *end;
    if ((a_text[0] != 'S' && a_text[0] != 's') || strncmp(a_text + 1, "-1-", 3) != 0) return 0;
    a_text += 4;
    if (a_text[0] == '0' && (a_text[1] == 'x' || a_text[1] == 'X')) {
        if (strspn(a_text + 2, "0123456789abcdefABCDEF") != 12) return 0;
        authority = strtoull(a_text + 2, &end, 16);
    } else {
        if (!isdigit((unsigned char)*a_text)) return 0;
        authority = strtoull(a_text, &end, 10);
        if (authority > 0xFFFFFFFFu) return 0;
    }
    while (*end == '-') {
        unsigned long long sub;
        if (count == 15 || !isdigit((unsigned char)end[1])) return 0;
        sub = strtoull(end + 1, &end, 10);
        if (sub > 0xFFFFFFFFu) return 0;
        subs[count++] = (uint32_t)sub;
    }
    if (*end != 0) return 0;
    make_sid(a_sid, authority, subs, count);
    return 1;
}

/* Finds the account of a SID: its name, domain and use. */
static int account_of_sid(const unsigned char *a_sid, char *a_name, char *a_domain, int *a_use)
{
    unsigned char known[68];
    int i;
    for (i = 0; i < WELL_KNOWN_COUNT; i++) {
        parse_sid(well_known[i].sid, known);
        if (sid_length(known) == sid_length(a_sid) && memcmp(known, a_sid, sid_length(known)) == 0) {
            strcpy(a_name, well_known[i].name);
            strcpy(a_domain, well_known[i].domain);
            *a_use = well_known[i].use;
            return 1;
        }
    }
    if (a_sid[1] == 2 && memcmp(a_sid + 2, "\0\0\0\0\0\x16", 6) == 0) {
        uint32_t kind, id;
        memcpy(&kind, a_sid + 8, 4);
        memcpy(&id, a_sid + 12, 4);
        if (kind == 1) {
            struct passwd *pw = getpwuid(id);
            if (!pw) return 0;
            snprintf(a_name, 256, "%s", pw->pw_name);
            strcpy(a_domain, "Unix User");
            *a_use = 1;
            return 1;
        }
        if (kind == 2) {
            struct group *gr = getgrgid(id);
            if (!gr) return 0;
            snprintf(a_name, 256, "%s", gr->gr_name);
            strcpy(a_domain, "Unix Group");
            *a_use = 2;
            return 1;
        }
    }
    return 0;
}

/* Finds the SID of "name" or "domain\name". */
static int sid_of_account(const char *a_account, unsigned char *a_sid, char *a_domain, int *a_use)
{
    const char *slash = strchr(a_account, '\\');
    const char *name = slash ? slash + 1 : a_account;
    size_t domainLen = slash ? (size_t)(slash - a_account) : 0;
    uint32_t subs[2];
    int i;
    for (i = 0; i < WELL_KNOWN_COUNT; i++) {
        if (strcasecmp(name, well_known[i].name) == 0
            && (!slash || (strlen(well_known[i].domain) == domainLen && strncasecmp(a_account, well_known[i].domain, domainLen) == 0))) {
            parse_sid(well_known[i].sid, a_sid);
            strcpy(a_domain, well_known[i].domain);
            *a_use = well_known[i].use;
            return 1;
        }
    }
    if (!slash || strncasecmp(a_account, "Unix User\\", 10) == 0) {
        struct passwd *pw = getpwnam(name);
        if (pw) {
            subs[0] = 1;
            subs[1] = pw->pw_uid;
            make_sid(a_sid, 22, subs, 2);
            strcpy(a_domain, "Unix User");
            *a_use = 1;
            return 1;
        }
    }
    if (!slash || strncasecmp(a_account, "Unix Group\\", 11) == 0) {
        struct group *gr = getgrnam(name);
        if (gr) {
            subs[0] = 2;
            subs[1] = gr->gr_gid;
            make_sid(a_sid, 22, subs, 2);
            strcpy(a_domain, "Unix Group");
            *a_use = 2;
            return 1;
        }
    }
    return 0;
}

/* Writes a_text into a_out of *a_size units; on success *a_size is the length without the null,
   else the size needed with it. */
static int put_string(const char *a_text, WCHAR *a_out, ULONG *a_size)
{
    ULONG needed = (ULONG)utf8_to_utf16(a_text, NULL) + 1;
    if (!a_out || *a_size < needed) {
        *a_size = needed;
        return 0;
    }
    utf8_to_utf16(a_text, a_out);
    *a_size = needed - 1;
    return 1;
}

/* ---------------------------------------------------------------- secur32 */

ULONG QuerySecurityPackageInfoW(const WCHAR *a_name, SecPkgInfoW **a_info)
{
    int package = find_package(a_name);
    if (package < 0) return SEC_E_SECPKG_NOT_FOUND;
    *a_info = new_package_info(package);
    return SEC_E_OK;
}

ULONG FreeContextBuffer(void *a_buffer)
{
    free(a_buffer);
    return SEC_E_OK;
}

ULONG AcquireCredentialsHandleW(const WCHAR *a_principal, const WCHAR *a_package, ULONG a_credentialUse, void *a_logonId,
    void *a_authData, void *a_getKeyFn, void *a_getKeyArgument, SecHandle *a_credential, int64_t *a_expiry)
{
    OM_uint32 major, minor;
    gss_name_t name = GSS_C_NO_NAME;
    gss_OID_set_desc mechs;
    int package = find_package(a_package);
    int usage = (a_credentialUse & 3) == 1 ? GSS_C_ACCEPT : (a_credentialUse & 3) == 2 ? GSS_C_INITIATE : GSS_C_BOTH;
    Credential *credential;
    (void)a_logonId; (void)a_authData; (void)a_getKeyFn; (void)a_getKeyArgument;
    if (package < 0) return SEC_E_SECPKG_NOT_FOUND;

    if (a_principal && a_principal[0]) {
        char *text = utf16_to_utf8(a_principal);
        gss_buffer_desc buffer = { strlen(text), text };
        major = gss_import_name(&minor, &buffer, GSS_C_NT_USER_NAME, &name);
        free(text);
        if (GSS_ERROR(major)) return SEC_E_NO_CREDENTIALS;
    }
    credential = calloc(1, sizeof(Credential));
    credential->package = package;
    mechs.count = 1;
    mechs.elements = &ntlmssp_oid;
    /* A Negotiate acceptor uses the default credentials, through which SPNEGO picks its mechanism. */
    if (package == 0 || usage != GSS_C_ACCEPT || name != GSS_C_NO_NAME) {
        major = gss_acquire_cred(&minor, name, GSS_C_INDEFINITE, &mechs, usage, &credential->cred, NULL, NULL);
        if (name != GSS_C_NO_NAME) gss_release_name(&minor, &name);
        if (GSS_ERROR(major)) {
            free(credential);
            return SEC_E_NO_CREDENTIALS;
        }
    }
    a_credential->dwLower = (uintptr_t)credential;
    a_credential->dwUpper = HANDLE_MAGIC;
    if (a_expiry) *a_expiry = INT64_MAX;
    return SEC_E_OK;
}

ULONG FreeCredentialsHandle(SecHandle *a_credential)
{
    OM_uint32 minor;
    Credential *credential;
    if (!a_credential || a_credential->dwUpper != HANDLE_MAGIC) return SEC_E_INVALID_HANDLE;
    credential = (Credential *)a_credential->dwLower;
    if (credential->cred != GSS_C_NO_CREDENTIAL) gss_release_cred(&minor, &credential->cred);
    free(credential);
    a_credential->dwLower = a_credential->dwUpper = (uintptr_t)-1;
    return SEC_E_OK;
}

ULONG AcceptSecurityContext(SecHandle *a_credential, SecHandle *a_context, SecBufferDesc *a_input, ULONG a_contextReq,
    ULONG a_targetDataRep, SecHandle *a_newContext, SecBufferDesc *a_output, ULONG *a_contextAttr, int64_t *a_expiry)
{
    OM_uint32 major, minor, flags = 0;
    gss_buffer_desc in = GSS_C_EMPTY_BUFFER, out = GSS_C_EMPTY_BUFFER;
    SecBuffer *inToken = find_buffer(a_input, SECBUFFER_TOKEN), *outToken = find_buffer(a_output, SECBUFFER_TOKEN);
    Context *context = context_of(a_context);
    Credential *credential;
    ULONG status;
    (void)a_contextReq; (void)a_targetDataRep;
    if (!a_credential || a_credential->dwUpper != HANDLE_MAGIC || (a_context && !context)) return SEC_E_INVALID_HANDLE;
    credential = (Credential *)a_credential->dwLower;
    if (!context) {
        context = calloc(1, sizeof(Context));
        context->package = credential->package;
    }
    if (inToken) {
        in.length = inToken->cbBuffer;
        in.value = inToken->pvBuffer;
    }

    major = gss_accept_sec_context(&minor, &context->ctx, credential->cred, &in, GSS_C_NO_CHANNEL_BINDINGS,
        &context->source, &context->mech, &out, &flags, NULL, NULL);
    if (GSS_ERROR(major)) {
        status = map_gss_error(major);
    } else if (out.length > 0 && (!outToken || out.length > outToken->cbBuffer)) {
        status = SEC_E_BUFFER_TOO_SMALL;
    } else {
        if (outToken) {
            memcpy(outToken->pvBuffer, out.value, out.length);
            outToken->cbBuffer = (ULONG)out.length;
        }
        context->established = major == GSS_S_COMPLETE;
        status = context->established ? SEC_E_OK : SEC_I_CONTINUE_NEEDED;
    }
    gss_release_buffer(&minor, &out);

    if (status != SEC_E_OK && status != SEC_I_CONTINUE_NEEDED && !a_context) {
        if (context->ctx != GSS_C_NO_CONTEXT) gss_delete_sec_context(&minor, &context->ctx, GSS_C_NO_BUFFER);
        free(context);
        return status;
    }
    a_newContext->dwLower = (uintptr_t)context;
    a_newContext->dwUpper = HANDLE_MAGIC;
    if (a_contextAttr) *a_contextAttr = flags;
    if (a_expiry) *a_expiry = INT64_MAX;
    return status;
}

ULONG CompleteAuthToken(SecHandle *a_context, SecBufferDesc *a_token)
{
    (void)a_token;
    return context_of(a_context) ? SEC_E_OK : SEC_E_INVALID_HANDLE;
}

ULONG DeleteSecurityContext(SecHandle *a_context)
{
    OM_uint32 minor;
    Context *context = context_of(a_context);
    if (!context) return SEC_E_INVALID_HANDLE;
    if (context->ctx != GSS_C_NO_CONTEXT) gss_delete_sec_context(&minor, &context->ctx, GSS_C_NO_BUFFER);
    if (context->source != GSS_C_NO_NAME) gss_release_name(&minor, &context->source);
    free(context);
    a_context->dwLower = a_context->dwUpper = (uintptr_t)-1;
    return SEC_E_OK;
}

ULONG QueryContextAttributesW(SecHandle *a_context, ULONG a_attribute, void *a_buffer)
{
    OM_uint32 major, minor, maxInput = 0;
    Context *context = context_of(a_context);
    int i, package;
    if (!context || !context->established) return SEC_E_INVALID_HANDLE;
    if (a_attribute == SECPKG_ATTR_SIZES) {
        ULONG *sizes = a_buffer;
        /* The trailer is what wrapping adds to a message. */
        major = gss_wrap_size_limit(&minor, context->ctx, 1, GSS_C_QOP_DEFAULT, 4096, &maxInput);
        if (GSS_ERROR(major)) return map_gss_error(major);
        sizes[0] = packages[context->package].maxToken;
        sizes[1] = 4096 - maxInput;
        sizes[2] = 0;
        sizes[3] = 4096 - maxInput;
        return SEC_E_OK;
    }
    if (a_attribute == SECPKG_ATTR_PACKAGE_INFO) {
        /* The package of the mechanism that was actually negotiated. */
        package = context->package;
        for (i = 0; i < PACKAGE_COUNT; i++)
            if (context->mech && context->mech->length == packages[i].mech->length && memcmp(context->mech->elements, packages[i].mech->elements, context->mech->length) == 0) package = i;
        *(SecPkgInfoW **)a_buffer = new_package_info(package);
        return SEC_E_OK;
    }
    return SEC_E_UNSUPPORTED_FUNCTION;
}

/* The user of an authenticated context, as a handle that CloseHandle releases. */
ULONG QuerySecurityContextToken(SecHandle *a_context, void **a_token)
{
    OM_uint32 major, minor;
    gss_buffer_desc display = GSS_C_EMPTY_BUFFER;
    Context *context = context_of(a_context);
    Token *token;
    char *name, *account, domain[256];
    int use;
    if (!context || !context->established) return SEC_E_INVALID_HANDLE;
    major = gss_display_name(&minor, context->source, &display, NULL);
    if (GSS_ERROR(major)) return map_gss_error(major);
    name = strndup(display.value, display.length);
    gss_release_buffer(&minor, &display);
    /* The NTLM domain of "DOMAIN\user" is the peer's; the user is looked up on this machine. */
    account = strrchr(name, '\\') ? strrchr(name, '\\') + 1 : name;
    if (strchr(account, '@')) *strchr(account, '@') = 0;
    token = calloc(1, sizeof(Token));
    token->magic = HANDLE_MAGIC;
    if (!sid_of_account(account, token->sid, domain, &use)) {
        free(name);
        free(token);
        return SEC_E_LOGON_DENIED;
    }
    free(name);
    *a_token = token;
    return SEC_E_OK;
}

/* The data buffers of a message, joined into one GSS buffer. */
static gss_buffer_desc message_data(SecBufferDesc *a_message)
{
    gss_buffer_desc data = GSS_C_EMPTY_BUFFER;
    ULONG i;
    for (i = 0; i < a_message->cBuffers; i++)
        if ((a_message->pBuffers[i].BufferType & SECBUFFER_TYPE_MASK) == SECBUFFER_DATA) data.length += a_message->pBuffers[i].cbBuffer;
    data.value = malloc(data.length + 1);
    data.length = 0;
    for (i = 0; i < a_message->cBuffers; i++)
        if ((a_message->pBuffers[i].BufferType & SECBUFFER_TYPE_MASK) == SECBUFFER_DATA) {
            memcpy((char *)data.value + data.length, a_message->pBuffers[i].pvBuffer, a_message->pBuffers[i].cbBuffer);
            data.length += a_message->pBuffers[i].cbBuffer;
        }
    return data;
}

ULONG MakeSignature(SecHandle *a_context, ULONG a_qop, SecBufferDesc *a_message, ULONG a_sequence)
{
    OM_uint32 major, minor;
    Context *context = context_of(a_context);
    SecBuffer *token = find_buffer(a_message, SECBUFFER_TOKEN);
    gss_buffer_desc data, mic = GSS_C_EMPTY_BUFFER;
    ULONG status = SEC_E_OK;
    (void)a_qop; (void)a_sequence;
    if (!context || !context->established) return SEC_E_INVALID_HANDLE;
    if (!token) return SEC_E_INVALID_TOKEN;
    data = message_data(a_message);
    major = gss_get_mic(&minor, context->ctx, GSS_C_QOP_DEFAULT, &data, &mic);
    free(data.value);
    if (GSS_ERROR(major)) return map_gss_error(major);
    if (mic.length > token->cbBuffer) status = SEC_E_BUFFER_TOO_SMALL;
    else {
        memcpy(token->pvBuffer, mic.value, mic.length);
        token->cbBuffer = (ULONG)mic.length;
    }
    gss_release_buffer(&minor, &mic);
    return status;
}

ULONG VerifySignature(SecHandle *a_context, SecBufferDesc *a_message, ULONG a_sequence, ULONG *a_qop)
{
    OM_uint32 major, minor;
    Context *context = context_of(a_context);
    SecBuffer *token = find_buffer(a_message, SECBUFFER_TOKEN);
    gss_buffer_desc data, mic;
    (void)a_sequence;
    if (!context || !context->established) return SEC_E_INVALID_HANDLE;
    if (!token) return SEC_E_INVALID_TOKEN;
    data = message_data(a_message);
    mic.length = token->cbBuffer;
    mic.value = token->pvBuffer;
    major = gss_verify_mic(&minor, context->ctx, &data, &mic, NULL);
    free(data.value);
    if (a_qop) *a_qop = 0;
    return major == GSS_S_COMPLETE ? SEC_E_OK : map_gss_error(major);
}

/* Seals the DATA buffer in place; the security trailer that wrapping adds goes to the TOKEN buffer. */
ULONG EncryptMessage(SecHandle *a_context, ULONG a_qop, SecBufferDesc *a_message, ULONG a_sequence)
{
    OM_uint32 major, minor;
    Context *context = context_of(a_context);
    SecBuffer *token = find_buffer(a_message, SECBUFFER_TOKEN), *data = find_buffer(a_message, SECBUFFER_DATA);
    SecBuffer *padding = find_buffer(a_message, SECBUFFER_PADDING);
    gss_buffer_desc in, out = GSS_C_EMPTY_BUFFER;
    size_t trailer;
    ULONG status = SEC_E_OK;
    (void)a_sequence;
    if (!context || !context->established) return SEC_E_INVALID_HANDLE;
    if (!token || !data) return SEC_E_INVALID_TOKEN;
    in.length = data->cbBuffer;
    in.value = data->pvBuffer;
    major = gss_wrap(&minor, context->ctx, a_qop != SECQOP_WRAP_NO_ENCRYPT, GSS_C_QOP_DEFAULT, &in, NULL, &out);
    if (GSS_ERROR(major)) return map_gss_error(major);
    trailer = out.length - in.length;
    if (out.length < in.length || trailer > token->cbBuffer) status = SEC_E_BUFFER_TOO_SMALL;
    else {
        memcpy(token->pvBuffer, out.value, trailer);
        token->cbBuffer = (ULONG)trailer;
        memcpy(data->pvBuffer, (char *)out.value + trailer, in.length);
        if (padding) padding->cbBuffer = 0;
    }
    gss_release_buffer(&minor, &out);
    return status;
}

/* Unseals the STREAM buffer in place and points the DATA buffer at the message inside it. */
ULONG DecryptMessage(SecHandle *a_context, SecBufferDesc *a_message, ULONG a_sequence, ULONG *a_qop)
{
    OM_uint32 major, minor;
    int confidential = 0;
    Context *context = context_of(a_context);
    SecBuffer *stream = find_buffer(a_message, SECBUFFER_STREAM), *data = find_buffer(a_message, SECBUFFER_DATA);
    gss_buffer_desc in, out = GSS_C_EMPTY_BUFFER;
    ULONG status = SEC_E_OK;
    (void)a_sequence;
    if (!context || !context->established) return SEC_E_INVALID_HANDLE;
    if (!stream || !data) return SEC_E_INVALID_TOKEN;
    in.length = stream->cbBuffer;
    in.value = stream->pvBuffer;
    major = gss_unwrap(&minor, context->ctx, &in, &out, &confidential, NULL);
    if (major != GSS_S_COMPLETE) return map_gss_error(major);
    if (out.length > in.length) status = SEC_E_BUFFER_TOO_SMALL;
    else {
        char *start = (char *)stream->pvBuffer + (in.length - out.length);
        memcpy(start, out.value, out.length);
        data->pvBuffer = start;
        data->cbBuffer = (ULONG)out.length;
        if (a_qop) *a_qop = confidential ? 0 : SECQOP_WRAP_NO_ENCRYPT;
    }
    gss_release_buffer(&minor, &out);
    return status;
}

/* ---------------------------------------------------------------- advapi32 */

BOOL IsValidSid(const unsigned char *a_sid) { return a_sid && a_sid[0] == 1 && a_sid[1] <= 15; }

ULONG GetLengthSid(const unsigned char *a_sid) { return (ULONG)sid_length(a_sid); }

uint32_t *GetSidSubAuthority(unsigned char *a_sid, ULONG a_index) { return (uint32_t *)(a_sid + 8 + 4 * (size_t)a_index); }

BOOL ConvertStringSidToSidW(const WCHAR *a_text, unsigned char **a_sid)
{
    unsigned char sid[68];
    char *text = utf16_to_utf8(a_text);
    int ok = parse_sid(text, sid);
    free(text);
    if (!ok) return 0;
    *a_sid = malloc(sid_length(sid));
    memcpy(*a_sid, sid, sid_length(sid));
    return 1;
}

BOOL LookupAccountNameW(const WCHAR *a_system, const WCHAR *a_account, unsigned char *a_sid, ULONG *a_sidSize,
    WCHAR *a_domain, ULONG *a_domainSize, int *a_use)
{
    unsigned char sid[68];
    char domain[256], *account = utf16_to_utf8(a_account);
    int use, found = sid_of_account(account, sid, domain, &use), fits;
    (void)a_system;
    free(account);
    if (!found) return 0;
    fits = a_sid && *a_sidSize >= sid_length(sid);
    if (fits) memcpy(a_sid, sid, sid_length(sid));
    *a_sidSize = (ULONG)sid_length(sid);
    fits = put_string(domain, a_domain, a_domainSize) && fits;
    *a_use = use;
    return fits;
}

BOOL LookupAccountSidW(const WCHAR *a_system, const unsigned char *a_sid, WCHAR *a_name, ULONG *a_nameSize,
    WCHAR *a_domain, ULONG *a_domainSize, int *a_use)
{
    char name[256], domain[256];
    int use, fits;
    (void)a_system;
    if (!IsValidSid(a_sid) || !account_of_sid(a_sid, name, domain, &use)) return 0;
    fits = put_string(name, a_name, a_nameSize);
    fits = put_string(domain, a_domain, a_domainSize) && fits;
    *a_use = use;
    return fits;
}

/* TokenUser (1): a TOKEN_USER followed by the SID it points to. */
BOOL GetTokenInformation(Token *a_token, int a_class, unsigned char *a_buffer, ULONG a_length, ULONG *a_returnLength)
{
    size_t header = sizeof(SID_AND_ATTRIBUTES);
    ULONG needed;
    if (!a_token || a_token->magic != HANDLE_MAGIC || a_class != 1) return 0;
    needed = (ULONG)(header + sid_length(a_token->sid));
    *a_returnLength = needed;
    if (!a_buffer || a_length < needed) return 0;
    memset(a_buffer, 0, header);
    *(unsigned char **)a_buffer = a_buffer + header;
    memcpy(a_buffer + header, a_token->sid, sid_length(a_token->sid));
    return 1;
}

/* ---------------------------------------------------------------- kernel32 */

void RtlMoveMemory(void *a_destination, const void *a_source, ULONG a_length) { memmove(a_destination, a_source, a_length); }

void CopyMemory(void *a_destination, const void *a_source, ULONG a_length) { memmove(a_destination, a_source, a_length); }

BOOL CloseHandle(Token *a_handle)
{
    if (!a_handle || a_handle->magic != HANDLE_MAGIC) return 0;
    a_handle->magic = 0;
    free(a_handle);
    return 1;
}

void *LocalFree(void *a_memory)
{
    free(a_memory);
    return NULL;
}
