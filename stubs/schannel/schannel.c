/*
 * Stand-in for Windows Schannel (secur32) and Crypt32's CertNameToStr, for running the
 * Briderix Telnet components' SSL on Linux: it hands the TLS work on to OpenSSL.
 * Built as libsecur32.so and as libCrypt32.so beside the assembly that calls it.
 * Only the entry points that SchannelStream and SslInfo call are here, with the Windows SDK's
 * layouts. A credential given a certificate takes its certificate and private key from the
 * PEM file named by the SCHANNEL_PEM environment variable.
 */
#include <stdint.h>
#include <stdlib.h>
#include <string.h>
#include <openssl/ssl.h>
#include <openssl/pem.h>
#include <openssl/x509.h>

#define SEC_E_OK 0x00000000u
#define SEC_E_INVALID_HANDLE 0x80090301u
#define SEC_E_UNSUPPORTED_FUNCTION 0x80090302u
#define SEC_E_INTERNAL_ERROR 0x80090304u
#define SEC_E_INVALID_TOKEN 0x80090308u
#define SEC_E_NO_CREDENTIALS 0x8009030Eu
#define SEC_I_CONTINUE_NEEDED 0x00090312u
#define SEC_I_CONTEXT_EXPIRED 0x00090317u
#define SEC_E_INCOMPLETE_MESSAGE 0x80090318u
#define SEC_I_INCOMPLETE_CREDENTIALS 0x00090320u
#define SEC_E_BUFFER_TOO_SMALL 0x80090321u
#define SEC_E_ILLEGAL_MESSAGE 0x80090326u
#define SEC_E_ENCRYPT_FAILURE 0x80090329u
#define SEC_E_DECRYPT_FAILURE 0x80090330u
#define SEC_E_ALGORITHM_MISMATCH 0x80090331u

#define SECBUFFER_EMPTY 0
#define SECBUFFER_DATA 1
#define SECBUFFER_TOKEN 2
#define SECBUFFER_EXTRA 5
#define SECBUFFER_STREAM_TRAILER 6
#define SECBUFFER_STREAM_HEADER 7

#define SECPKG_CRED_INBOUND 1
#define ISC_REQ_MUTUAL_AUTH 0x2
#define SP_PROT_TLS1 0xc0
#define SCHANNEL_SHUTDOWN 1
#define CERT_NAME_STR_REVERSE_FLAG 0x02000000

typedef struct { uintptr_t dwLower, dwUpper; } SecHandle;
typedef struct { uint32_t cbBuffer, BufferType; void *pvBuffer; } SecBuffer;
typedef struct { uint32_t ulVersion, cBuffers; SecBuffer *pBuffers; } SecBufferDesc;
typedef struct { uint32_t cbData; unsigned char *pbData; } CERT_NAME_BLOB;
typedef struct { uint32_t dwCertEncodingType; unsigned char *pbCertEncoded; uint32_t cbCertEncoded; void *pCertInfo, *hCertStore; } CERT_CONTEXT;
typedef struct {
	uint32_t dwVersion, cCreds; void *paCred, *hRootStore; uint32_t cMappers; void *aphMappers;
	uint32_t cSupportedAlgs; void *palgSupportedAlgs; uint32_t grbitEnabledProtocols, dwMinimumCipherStrength,
	dwMaximumCipherStrength, dwSessionLifespan, dwFlags, dwCredFormat;
} SCHANNEL_CRED;
typedef struct { uint32_t cbHeader, cbTrailer, cbMaximumMessage, cBuffers, cbBlockSize; } SecPkgContext_StreamSizes;
typedef struct { uint32_t dwProtocol, aiCipher, dwCipherStrength, aiHash, dwHashStrength, aiExch, dwExchStrength; } SecPkgContext_ConnectionInfo;
typedef struct { CERT_NAME_BLOB *aIssuers; uint32_t cIssuers; } SecPkgContext_IssuerListInfoEx;

typedef struct { X509 *cert; EVP_PKEY *key; } Credential;
typedef struct {
	SSL *ssl; BIO *in, *out; Credential *credential;
	int server, asked, resume, shutdown;
	CERT_CONTEXT certificates[2]; /* remote, local */
	SecPkgContext_IssuerListInfoEx issuers;
} Context;

static Context *context_of(SecHandle *handle)
{
	return handle ? (Context *)handle->dwLower : NULL;
}

static SecBuffer *find_buffer(SecBufferDesc *desc, uint32_t type)
{
	for (uint32_t i = 0; desc && i < desc->cBuffers; i++)
		if (desc->pBuffers[i].BufferType == type)
			return &desc->pBuffers[i];
	return NULL;
}

uint32_t AcquireCredentialsHandle(const char *principal, const char *package, uint32_t credentialUse, void *logonId,
	SCHANNEL_CRED *authData, void *getKeyFunction, void *getKeyArgument, SecHandle *credential, void *expiry)
{
	if (authData->grbitEnabledProtocols && !(authData->grbitEnabledProtocols & SP_PROT_TLS1))
		return SEC_E_ALGORITHM_MISMATCH;
	Credential *c = calloc(1, sizeof *c);
	const char *path = getenv("SCHANNEL_PEM");
	BIO *pem = authData->cCreds && path ? BIO_new_file(path, "r") : NULL;
	if (pem) {
		c->cert = PEM_read_bio_X509(pem, NULL, NULL, NULL);
		BIO_reset(pem);
		c->key = PEM_read_bio_PrivateKey(pem, NULL, NULL, NULL);
		BIO_free(pem);
	}
	if ((authData->cCreds || credentialUse == SECPKG_CRED_INBOUND) && !(c->cert && c->key)) {
		X509_free(c->cert);
		EVP_PKEY_free(c->key);
		free(c);
		return SEC_E_NO_CREDENTIALS;
	}
	credential->dwLower = (uintptr_t)c;
	credential->dwUpper = 0;
	return SEC_E_OK;
}

uint32_t FreeCredentialsHandle(SecHandle *credential)
{
	Credential *c = (Credential *)credential->dwLower;
	if (!c)
		return SEC_E_INVALID_HANDLE;
	X509_free(c->cert);
	EVP_PKEY_free(c->key);
	free(c);
	return SEC_E_OK;
}

/* Asks the caller for credentials once when the server wants a client certificate and none was given. */
static int client_certificate(SSL *ssl, X509 **cert, EVP_PKEY **key)
{
	Context *c = SSL_get_app_data(ssl);
	if (c->credential->cert) {
		X509_up_ref(*cert = c->credential->cert);
		EVP_PKEY_up_ref(*key = c->credential->key);
		return 1;
	}
	if (c->asked)
		return 0;
	c->asked = 1;
	return -1;
}

/* Certificates are checked by the caller, as with SCH_CRED_MANUAL_CRED_VALIDATION. */
static int accept_certificate(int ok, X509_STORE_CTX *store)
{
	return 1;
}

static Context *new_context(Credential *credential, int server, uint32_t requirements)
{
	SSL_CTX *ctx = SSL_CTX_new(server ? TLS_server_method() : TLS_client_method());
	if (!ctx)
		return NULL;
	/* The SslProtocols enum offers TLS 1.0 alone, which OpenSSL allows at security level 0 only. */
	SSL_CTX_set_security_level(ctx, 0);
	SSL_CTX_set_min_proto_version(ctx, TLS1_VERSION);
	SSL_CTX_set_max_proto_version(ctx, TLS1_VERSION);
	/* One record a message, as EncryptMessage gives. */
	SSL_CTX_set_options(ctx, SSL_OP_DONT_INSERT_EMPTY_FRAGMENTS);
	if (server) {
		SSL_CTX_use_certificate(ctx, credential->cert);
		SSL_CTX_use_PrivateKey(ctx, credential->key);
		if (requirements & ISC_REQ_MUTUAL_AUTH)
			SSL_CTX_set_verify(ctx, SSL_VERIFY_PEER, accept_certificate);
	} else
		SSL_CTX_set_client_cert_cb(ctx, client_certificate);
	Context *c = calloc(1, sizeof *c);
	c->ssl = SSL_new(ctx);
	SSL_CTX_free(ctx);
	c->in = BIO_new(BIO_s_mem());
	c->out = BIO_new(BIO_s_mem());
	SSL_set_bio(c->ssl, c->in, c->out);
	SSL_set_app_data(c->ssl, c);
	c->server = server;
	if (server)
		SSL_set_accept_state(c->ssl);
	else
		SSL_set_connect_state(c->ssl);
	return c;
}

static void free_issuers(Context *c)
{
	for (uint32_t i = 0; i < c->issuers.cIssuers; i++)
		OPENSSL_free(c->issuers.aIssuers[i].pbData);
	free(c->issuers.aIssuers);
	memset(&c->issuers, 0, sizeof c->issuers);
}

uint32_t DeleteSecurityContext(SecHandle *context)
{
	Context *c = context_of(context);
	if (!c)
		return SEC_E_INVALID_HANDLE;
	SSL_free(c->ssl);
	OPENSSL_free(c->certificates[0].pbCertEncoded);
	OPENSSL_free(c->certificates[1].pbCertEncoded);
	free_issuers(c);
	free(c);
	return SEC_E_OK;
}

/* One step of the handshake: the input token goes in, the token to send comes out. */
static uint32_t handshake(SecHandle *credential, SecHandle *context, int server, uint32_t requirements,
	SecBufferDesc *input, SecHandle *newContext, SecBufferDesc *output)
{
	Credential *cred = (Credential *)credential->dwLower;
	Context *c = context_of(context);
	int created = !c;
	uint32_t status;
	if (!cred)
		return SEC_E_INVALID_HANDLE;
	if (created && !(c = new_context(cred, server, requirements)))
		return SEC_E_INTERNAL_ERROR;
	c->credential = cred;
	SecBuffer *token = find_buffer(input, SECBUFFER_TOKEN);
	if (c->shutdown) {
		SSL_shutdown(c->ssl);
		status = SEC_E_OK;
	} else {
		/* After SEC_I_INCOMPLETE_CREDENTIALS the caller gives the same input again: it is in already. */
		if (token && token->cbBuffer && !c->resume)
			BIO_write(c->in, token->pvBuffer, token->cbBuffer);
		c->resume = 0;
		int result = SSL_do_handshake(c->ssl);
		if (result == 1) {
			status = SEC_E_OK;
			int extra = BIO_pending(c->in);
			if (extra && token && input->cBuffers > 1) {
				SecBuffer *rest = &input->pBuffers[1];
				rest->BufferType = SECBUFFER_EXTRA;
				rest->cbBuffer = extra;
				rest->pvBuffer = (unsigned char *)token->pvBuffer + token->cbBuffer - extra;
			}
			BIO_reset(c->in);
		} else switch (SSL_get_error(c->ssl, result)) {
		case SSL_ERROR_WANT_READ:
			status = SEC_I_CONTINUE_NEEDED;
			break;
		case SSL_ERROR_WANT_X509_LOOKUP:
			c->resume = 1;
			status = SEC_I_INCOMPLETE_CREDENTIALS;
			break;
		default:
			status = SEC_E_ILLEGAL_MESSAGE;
			break;
		}
	}
	if (status >= 0x80000000u) {
		if (created) {
			SecHandle handle = { (uintptr_t)c, 0 };
			DeleteSecurityContext(&handle);
		}
		return status;
	}
	SecBuffer *out = find_buffer(output, SECBUFFER_TOKEN);
	int pending = BIO_pending(c->out);
	if (out && pending > 0) {
		out->pvBuffer = malloc(pending);
		out->cbBuffer = BIO_read(c->out, out->pvBuffer, pending);
	}
	newContext->dwLower = (uintptr_t)c;
	newContext->dwUpper = 0;
	return status;
}

uint32_t InitializeSecurityContext(SecHandle *credential, SecHandle *context, const char *targetName, uint32_t contextReq,
	uint32_t reserved1, uint32_t targetDataRep, SecBufferDesc *input, uint32_t reserved2, SecHandle *newContext,
	SecBufferDesc *output, uint32_t *contextAttr, void *expiry)
{
	return handshake(credential, context, 0, contextReq, input, newContext, output);
}

uint32_t AcceptSecurityContext(SecHandle *credential, SecHandle *context, SecBufferDesc *input, uint32_t contextReq,
	uint32_t targetDataRep, SecHandle *newContext, SecBufferDesc *output, uint32_t *contextAttr, void *expiry)
{
	return handshake(credential, context, 1, contextReq, input, newContext, output);
}

uint32_t FreeContextBuffer(void *buffer)
{
	free(buffer);
	return SEC_E_OK;
}

uint32_t ApplyControlToken(SecHandle *context, SecBufferDesc *input)
{
	Context *c = context_of(context);
	SecBuffer *token = find_buffer(input, SECBUFFER_TOKEN);
	if (!c)
		return SEC_E_INVALID_HANDLE;
	if (!token || token->cbBuffer < sizeof(uint32_t) || *(uint32_t *)token->pvBuffer != SCHANNEL_SHUTDOWN)
		return SEC_E_UNSUPPORTED_FUNCTION;
	c->shutdown = 1;
	return SEC_E_OK;
}

/* Fills header, data and trailer with one TLS record of the data. */
uint32_t EncryptMessage(SecHandle *context, uint32_t qop, SecBufferDesc *message, uint32_t sequenceNumber)
{
	Context *c = context_of(context);
	SecBuffer *header = find_buffer(message, SECBUFFER_STREAM_HEADER);
	SecBuffer *data = find_buffer(message, SECBUFFER_DATA);
	SecBuffer *trailer = find_buffer(message, SECBUFFER_STREAM_TRAILER);
	if (!c)
		return SEC_E_INVALID_HANDLE;
	if (!header || !data || !trailer || header->cbBuffer < SSL3_RT_HEADER_LENGTH)
		return SEC_E_INVALID_TOKEN;
	if (SSL_write(c->ssl, data->pvBuffer, data->cbBuffer) <= 0)
		return SEC_E_ENCRYPT_FAILURE;
	int length = BIO_pending(c->out);
	if (length - SSL3_RT_HEADER_LENGTH - data->cbBuffer > trailer->cbBuffer) {
		BIO_reset(c->out);
		return SEC_E_BUFFER_TOO_SMALL;
	}
	header->cbBuffer = BIO_read(c->out, header->pvBuffer, SSL3_RT_HEADER_LENGTH);
	BIO_read(c->out, data->pvBuffer, data->cbBuffer);
	trailer->cbBuffer = BIO_read(c->out, trailer->pvBuffer, length - header->cbBuffer - data->cbBuffer);
	return SEC_E_OK;
}

/* Decrypts the first record in place: header, data and trailer, and the rest as extra. */
uint32_t DecryptMessage(SecHandle *context, SecBufferDesc *message, uint32_t sequenceNumber, uint32_t *qop)
{
	Context *c = context_of(context);
	SecBuffer *buffers = message->pBuffers;
	if (!c)
		return SEC_E_INVALID_HANDLE;
	if (message->cBuffers < 4 || buffers[0].BufferType != SECBUFFER_DATA)
		return SEC_E_INVALID_TOKEN;
	unsigned char *record = buffers[0].pvBuffer;
	uint32_t available = buffers[0].cbBuffer;
	if (available < SSL3_RT_HEADER_LENGTH)
		return SEC_E_INCOMPLETE_MESSAGE;
	uint32_t length = SSL3_RT_HEADER_LENGTH + (record[3] << 8 | record[4]);
	if (available < length)
		return SEC_E_INCOMPLETE_MESSAGE;
	BIO_write(c->in, record, length);
	int count = SSL_read(c->ssl, record + SSL3_RT_HEADER_LENGTH, length - SSL3_RT_HEADER_LENGTH);
	uint32_t status = SEC_E_OK;
	if (count <= 0) {
		int error = SSL_get_error(c->ssl, count);
		if (error == SSL_ERROR_ZERO_RETURN)
			status = SEC_I_CONTEXT_EXPIRED;
		else if (error != SSL_ERROR_WANT_READ)
			return SEC_E_DECRYPT_FAILURE;
		count = 0;
	}
	buffers[0] = (SecBuffer){ SSL3_RT_HEADER_LENGTH, SECBUFFER_STREAM_HEADER, record };
	buffers[1] = (SecBuffer){ count, SECBUFFER_DATA, record + SSL3_RT_HEADER_LENGTH };
	buffers[2] = (SecBuffer){ length - SSL3_RT_HEADER_LENGTH - count, SECBUFFER_STREAM_TRAILER, record + SSL3_RT_HEADER_LENGTH + count };
	buffers[3] = available > length ? (SecBuffer){ available - length, SECBUFFER_EXTRA, record + length } : (SecBuffer){ 0, SECBUFFER_EMPTY, NULL };
	return status;
}

/* The CALG_* ids of the ciphers, hashes and key exchanges that TLS 1.0 can negotiate here. */
static uint32_t algorithm_id(int nid)
{
	switch (nid) {
	case NID_des_ede3_cbc: return 0x6603;
	case NID_aes_128_cbc: return 0x660e;
	case NID_aes_256_cbc: return 0x6610;
	case NID_sha1: return 0x8004;
	case NID_kx_rsa: return 0xa400;
	case NID_kx_dhe: return 0xaa02;
	case NID_kx_ecdhe: return 0xae06;
	default: return 0;
	}
}

static uint32_t connection_info(Context *c, SecPkgContext_ConnectionInfo *info)
{
	const SSL_CIPHER *cipher = SSL_get_current_cipher(c->ssl);
	if (!cipher)
		return SEC_E_INVALID_HANDLE;
	info->dwProtocol = (c->server ? 0x40 : 0x80) << 2 * (SSL_version(c->ssl) - TLS1_VERSION);
	info->aiCipher = algorithm_id(SSL_CIPHER_get_cipher_nid(cipher));
	info->dwCipherStrength = SSL_CIPHER_get_bits(cipher, NULL);
	info->aiHash = algorithm_id(SSL_CIPHER_get_digest_nid(cipher));
	const EVP_MD *hash = EVP_get_digestbynid(SSL_CIPHER_get_digest_nid(cipher));
	info->dwHashStrength = hash ? EVP_MD_get_size(hash) * 8 : 0;
	int exchange = SSL_CIPHER_get_kx_nid(cipher);
	info->aiExch = algorithm_id(exchange);
	EVP_PKEY *key = NULL;
	if (exchange == NID_kx_rsa)
		key = X509_get_pubkey(c->server ? SSL_get_certificate(c->ssl) : SSL_get0_peer_certificate(c->ssl));
	else if (c->server)
		SSL_get_tmp_key(c->ssl, &key);
	else
		SSL_get_peer_tmp_key(c->ssl, &key);
	info->dwExchStrength = key ? EVP_PKEY_get_bits(key) : 0;
	EVP_PKEY_free(key);
	return SEC_E_OK;
}

/* A CERT_CONTEXT of the DER that the handshake carried, kept until the context is deleted. */
static uint32_t certificate_context(Context *c, int local, CERT_CONTEXT **result)
{
	CERT_CONTEXT *context = &c->certificates[local];
	X509 *cert = local ? SSL_get_certificate(c->ssl) : SSL_get0_peer_certificate(c->ssl);
	if (!cert)
		return SEC_E_NO_CREDENTIALS;
	if (!context->pbCertEncoded) {
		context->dwCertEncodingType = 0x00010001; /* X509_ASN_ENCODING | PKCS_7_ASN_ENCODING */
		context->cbCertEncoded = i2d_X509(cert, &context->pbCertEncoded);
	}
	*result = context;
	return SEC_E_OK;
}

/* The names of the certificate authorities that the server sent with its certificate request. */
static uint32_t issuer_list(Context *c, SecPkgContext_IssuerListInfoEx *info)
{
	STACK_OF(X509_NAME) *names = SSL_get_client_CA_list(c->ssl);
	free_issuers(c);
	c->issuers.cIssuers = names ? sk_X509_NAME_num(names) : 0;
	c->issuers.aIssuers = calloc(c->issuers.cIssuers + 1, sizeof(CERT_NAME_BLOB));
	for (uint32_t i = 0; i < c->issuers.cIssuers; i++)
		c->issuers.aIssuers[i].cbData = i2d_X509_NAME(sk_X509_NAME_value(names, i), &c->issuers.aIssuers[i].pbData);
	*info = c->issuers;
	return SEC_E_OK;
}

uint32_t QueryContextAttributes(SecHandle *context, uint32_t attribute, void *buffer)
{
	Context *c = context_of(context);
	if (!c)
		return SEC_E_INVALID_HANDLE;
	switch (attribute) {
	case 0x04: { /* SECPKG_ATTR_STREAM_SIZES */
		SecPkgContext_StreamSizes *sizes = buffer;
		const EVP_CIPHER *cipher = EVP_get_cipherbynid(SSL_CIPHER_get_cipher_nid(SSL_get_current_cipher(c->ssl)));
		sizes->cbHeader = SSL3_RT_HEADER_LENGTH;
		sizes->cbTrailer = SSL3_RT_MAX_ENCRYPTED_OVERHEAD;
		sizes->cbMaximumMessage = SSL3_RT_MAX_PLAIN_LENGTH;
		sizes->cBuffers = 4;
		sizes->cbBlockSize = cipher ? EVP_CIPHER_get_block_size(cipher) : 1;
		return SEC_E_OK;
	}
	case 0x53: /* SECPKG_ATTR_REMOTE_CERT_CONTEXT */
		return certificate_context(c, 0, buffer);
	case 0x54: /* SECPKG_ATTR_LOCAL_CERT_CONTEXT */
		return certificate_context(c, 1, buffer);
	case 0x59: /* SECPKG_ATTR_ISSUER_LIST_EX */
		return issuer_list(c, buffer);
	case 0x5a: /* SECPKG_ATTR_CONNECTION_INFO */
		return connection_info(c, buffer);
	default:
		return SEC_E_UNSUPPORTED_FUNCTION;
	}
}

/* Crypt32: a DER name as an X.500 string, the count of its characters with the closing NUL. */
int32_t CertNameToStr(uint32_t encodingType, CERT_NAME_BLOB *name, uint32_t strType, char *psz, uint32_t csz)
{
	const unsigned char *der = name->pbData;
	X509_NAME *parsed = d2i_X509_NAME(NULL, &der, name->cbData);
	BIO *text = BIO_new(BIO_s_mem());
	if (parsed)
		X509_NAME_print_ex(text, parsed, 0, XN_FLAG_SEP_CPLUS_SPC | ASN1_STRFLGS_RFC2253 |
			(strType & CERT_NAME_STR_REVERSE_FLAG ? XN_FLAG_DN_REV : 0));
	char *chars;
	uint32_t count = BIO_get_mem_data(text, &chars) + 1;
	if (psz && csz) {
		count = count < csz ? count : csz;
		memcpy(psz, chars, count - 1);
		psz[count - 1] = 0;
	}
	BIO_free(text);
	X509_NAME_free(parsed);
	return count;
}
