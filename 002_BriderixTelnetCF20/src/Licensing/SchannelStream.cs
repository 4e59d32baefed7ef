/*
 * Runs TLS/SSL over an inner stream by calling the Windows SSPI Schannel functions in secur32 and
 * Crypt32 directly. ClientHandshake or ServerHandshake first builds a credential handle through
 * ApplyCertificate. It then feeds bytes read from the inner stream into ProcessHandshake, which
 * drives InitializeSecurityContext or AcceptSecurityContext and writes each produced token out,
 * until AuthenticationSuccess is set. AllocateRecordBuffers then sizes unmanaged record buffers
 * from the context, and Write encrypts plaintext into records. Read decrypts buffered ciphertext
 * through DecryptRecord and keeps surplus plaintext for later calls, while before authentication
 * both Read and Write pass bytes straight through. Close sends a shutdown alert through the same
 * handshake path before Dispose releases the context, credentials and unmanaged memory.
 */
using System;
using System.Text;
using System.IO;
using System.Runtime.InteropServices;
using System.Collections;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using Briderix.Common;
using X509CertificateCollection=Briderix.Common.X509CertificateCollection;
using X509Chain=Briderix.Common.X509Chain;
using X509RevocationMode=Briderix.Common.X509RevocationMode;
using X509RevocationFlag=Briderix.Common.X509RevocationFlag;
namespace Licensing
{
	/// <summary>
	/// Represents a Stream used for SSL transactions.
	/// </summary>
	internal class SchannelStream:StreamWrapper,IDisposable
	{
		/// <summary>
		/// Ciphertext received but not yet decrypted. Any bytes left over after the final handshake
		/// token are put here at SEC_OK, so Read decrypts them before reading the inner stream
		/// again.
		/// </summary>
		MemoryStream streamBuffer=new MemoryStream();
		/// <summary>
		/// Decrypted plaintext that did not fit in the caller's buffer on an earlier Read. It is
		/// drained before any further decryption and emptied by AllocateRecordBuffers.
		/// </summary>
		MemoryStream outBuffer=new MemoryStream();
		/// <summary>
		/// Filled once the context is complete. The header, trailer and maximum message sizes drive
		/// the record buffer allocation and how Write splits its input.
		/// </summary>
		SecPkgContext_StreamSizes StreamSizes;
		bool IsClient;
		SslProtocols Protocol=SslProtocols.Default;
		/// <summary>
		/// Switches Read and Write between pass-through and encrypted mode. DeleteContext clears
		/// it, so a closed or failed context falls back to pass-through.
		/// </summary>
		bool AuthenticationSuccess;
		string _destinationHost;
		bool clientCertRequired;
		/// <summary>
		/// A handle whose two words are both zero counts as "no handle" in FreeCredentials and
		/// DeleteContext.
		/// </summary>
		SecHandle Credential=new SecHandle();
		SecHandle ContextHandle=new SecHandle();
		/// <summary>
		/// FreeCredentials releases the credential only while this is true, so a handle injected
		/// through the Credentials setter is never freed by this class.
		/// </summary>
		bool OwnsCredential;
		/// <summary>
		/// Descriptors reused on every record: four slots for DecryptMessage and three (header,
		/// data, trailer) for EncryptMessage. Dispose releases both.
		/// </summary>
		SecBufferDesc inSecBuffers=new SecBufferDesc(4);
		SecBufferDesc outSecBuffers=new SecBufferDesc(3);
		RemoteCertificateValidationCallback _CertificateValidationCallback;
		LocalCertificateSelectionCallback _CertificateSelectionCallback;
		byte[] writeBuffer;
		bool checkCertRevocationStatus;
		/// <summary>
		/// Allocated together by AllocateRecordBuffers and reused by every Write. Dispose checks
		/// only headerPtr before freeing all three.
		/// </summary>
		IntPtr headerPtr=IntPtr.Zero;
		IntPtr messagePtr=IntPtr.Zero;
		IntPtr trailerPtr=IntPtr.Zero;
		/// <summary>
		/// Collects handshake bytes across several inner reads while SSPI reports an incomplete
		/// message. It is set back to null once a call consumes them.
		/// </summary>
		MemoryStream holdBuffer;

		/// <summary>
		/// Each SSPI entry point has two overloads: one passes the context and input as IntPtr so
		/// IntPtr.Zero can be given on the first call, and the other passes them by ref on later
		/// calls.
		/// </summary>
		[DllImport("secur32",EntryPoint="AcquireCredentialsHandle")]
		static extern uint AcquireCredentialsHandle(string principal,string package,CryptConstants credentialUse,IntPtr logonId,[In,Out] ref SCHANNEL_CRED authData,int getKeyFunction,IntPtr getKeyArgument,[In,Out] ref SecHandle credential,IntPtr expiry);

		[DllImport("secur32",EntryPoint="FreeCredentialsHandle")]
		static extern uint FreeCredentialsHandle([In,Out] ref SecHandle credential);

		[DllImport("secur32",EntryPoint="DeleteSecurityContext")]
		static extern uint DeleteSecurityContext(ref SecHandle context);

		[DllImport("secur32",EntryPoint="InitializeSecurityContext")]
		static extern uint InitializeSecurityContext(ref SecHandle credential,IntPtr context,string targetName,InitializeConstants contextRequirements,uint reserved1,uint targetDataRep,IntPtr input,uint reserved2,out SecHandle newContext,ref SecBufferDesc output,ref uint contextAttributes,IntPtr expiry);

		[DllImport("secur32",EntryPoint="InitializeSecurityContext")]
		static extern uint InitializeSecurityContext(ref SecHandle credential,ref SecHandle context,string targetName,InitializeConstants contextRequirements,uint reserved1,uint targetDataRep,ref SecBufferDesc input,uint reserved2,out SecHandle newContext,ref SecBufferDesc output,ref uint contextAttributes,IntPtr expiry);

		[DllImport("secur32",EntryPoint="FreeContextBuffer")]
		static extern CryptoAPIConstants FreeContextBuffer(IntPtr contextBuffer);

		[DllImport("secur32",EntryPoint="AcceptSecurityContext")]
		static extern uint AcceptSecurityContext(ref SecHandle credential,IntPtr context,ref SecBufferDesc input,InitializeConstants contextRequirements,uint targetDataRep,out SecHandle newContext,ref SecBufferDesc output,ref uint contextAttributes,IntPtr expiry);

		[DllImport("secur32",EntryPoint="AcceptSecurityContext")]
		static extern uint AcceptSecurityContext(ref SecHandle credential,ref SecHandle context,ref SecBufferDesc input,InitializeConstants contextRequirements,uint targetDataRep,out SecHandle newContext,ref SecBufferDesc output,ref uint contextAttributes,IntPtr expiry);

		[DllImport("secur32",EntryPoint="EncryptMessage")]
		static extern uint EncryptMessage(ref SecHandle context,uint qop,ref SecBufferDesc message,uint sequenceNumber);

		[DllImport("secur32",EntryPoint="QueryContextAttributes")]
		static extern uint QueryContextAttributes(ref SecHandle context,InitializeConstants attribute,ref SecPkgContext_StreamSizes streamSizes);

		[DllImport("secur32",EntryPoint="QueryContextAttributes")]
		static extern uint QueryContextAttributes(ref SecHandle context,InitializeConstants attribute,ref SecPkgContext_IssuerListInfoEx issuerList);

		[DllImport("secur32",EntryPoint="ApplyControlToken")]
		static extern uint ApplyControlToken(ref SecHandle context,ref SecBufferDesc input);

		[DllImport("secur32",EntryPoint="DecryptMessage")]
		static extern uint DecryptMessage(ref SecHandle context,ref SecBufferDesc message,uint sequenceNumber,ref uint qop);

		[DllImport("Crypt32",EntryPoint="CertFreeCertificateChain")]
		static extern bool CertFreeCertificateChain(ref CERT_CHAIN_CONTEXT chainContext);

		[DllImport("Crypt32",EntryPoint="CertVerifyCertificateChainPolicy")]
		static extern bool CertVerifyCertificateChainPolicy(uint policyOid,ref CERT_CHAIN_CONTEXT chainContext,ref CERT_CHAIN_POLICY_PARA policyPara,ref CERT_CHAIN_POLICY_STATUS policyStatus);

		[DllImport("Crypt32",EntryPoint="CertGetCertificateChain")]
		static extern bool CertGetCertificateChain(IntPtr chainEngine,IntPtr certContext,IntPtr time,IntPtr additionalStore,ref CERT_CHAIN_PARA chainPara,uint flags,IntPtr reserved,ref IntPtr chainContext);

		[DllImport("Crypt32",EntryPoint="CertNameToStr")]
		static extern int CertNameToStr(CryptConstants certEncodingType,ref CERT_NAME_BLOB name,CryptConstants strType,IntPtr psz,int csz);

		/// <summary>
		/// With a selection callback set, ClientHandshake starts with no client certificate. The
		/// callback is asked for one only when the server requests it
		/// (SEC_I_INCOMPLETE_CREDENTIALS).
		/// </summary>
		public SchannelStream(Stream innerStream, bool leaveInnerStreamOpen,RemoteCertificateValidationCallback userCertificateValidationCallback,LocalCertificateSelectionCallback userCertificateSelectionCallback):base(innerStream)
		{
			_CertificateValidationCallback=userCertificateValidationCallback;
			_CertificateSelectionCallback=userCertificateSelectionCallback;
		}

		/// <summary>
		/// Without a selection callback, AskForClientCertificate does nothing, and ClientHandshake
		/// uses the first certificate of the supplied collection, if any.
		/// </summary>
		public SchannelStream(Stream innerStream, bool leaveInnerStreamOpen,RemoteCertificateValidationCallback userCertificateValidationCallback):base(innerStream)
		{
			_CertificateValidationCallback=userCertificateValidationCallback;
		}

		// This must be here to avoid a leak.
		~SchannelStream()
		{
			// The finalizer path still frees the unmanaged record buffers, the SSPI context and
			// the owned credentials.
			Dispose(false);
		}

		/// <summary>
		/// Release order is record buffers, then descriptors, then the context, then the
		/// credential. Zeroing each pointer after freeing it and the handle checks in DeleteContext
		/// and FreeCredentials let a second Dispose do no native frees.
		/// </summary>
		protected override void Dispose(bool disposing)
		{
			if(headerPtr!=IntPtr.Zero)
			{
				Marshal.FreeHGlobal(headerPtr);headerPtr=IntPtr.Zero;
				Marshal.FreeHGlobal(messagePtr);messagePtr=IntPtr.Zero;
				Marshal.FreeHGlobal(trailerPtr);trailerPtr=IntPtr.Zero;
			}
			outSecBuffers.Dispose();
			inSecBuffers.Dispose();
			DeleteContext();
			FreeCredentials();

			base.Dispose(disposing);
		}

		public void ClientHandshake(string targetHost,X509CertificateCollection clientCertificates,SslProtocols enabledSslProtocols,bool checkCertificateRevocationStatus)
		{
			try
			{
				// IsClient must be set before ApplyCertificate, because it selects outbound rather
				// than inbound credential use and the client-only credential flags.
				IsClient=true;
				_destinationHost=targetHost;
				Protocol=enabledSslProtocols;
				checkCertRevocationStatus=checkCertificateRevocationStatus;
				// A certificate is chosen up front only when no selection callback exists and the
				// collection is non-empty. Otherwise credentials start without a certificate.
				if(_CertificateSelectionCallback==null && clientCertificates!=null && clientCertificates.Count>0)
					ApplyCertificate(clientCertificates[0]);
				else
					ApplyCertificate(null);
				// The call with no input makes the first client token, which ProcessHandshake
				// writes to the inner stream before any server data is read.
				ProcessHandshake(null,0,null);
				// Server messages longer than this 2048-byte buffer arrive over several reads and
				// are joined in holdBuffer by ProcessHandshake.
				byte[] message=new byte[2048];
				while(!AuthenticationSuccess)
				{
					int length=InnerStream.Read(message,0,message.Length);
					// A zero-length read means the inner stream has ended before the handshake
					// finished.
					if(length==0)
						throw new InvalidOperationException("Connection terminated by server during SSL handshake.");
					ProcessHandshake(message,length,clientCertificates);
				}

				// Record sizes can only be queried from a completed context, so the buffers are
				// allocated after the loop.
				AllocateRecordBuffers();
			}
			catch(Exception e)
			{
				// DeleteContext also clears AuthenticationSuccess, so a failed handshake leaves
				// the stream in pass-through mode.
				DeleteContext();
				throw e;
			}
		}

		/// <summary>
		/// The server sends nothing first. It waits for the client's opening message and passes no
		/// certificate collection, because only the client path asks for certificates.
		/// </summary>
		public void ServerHandshake(X509Certificate serverCertificate,bool clientCertificateRequired,SslProtocols enabledSslProtocols,bool checkCertificateRevocationStatus)
		{
			try
			{
				IsClient=false;
				Protocol=enabledSslProtocols;
				// Adds the mutual-authentication requirement in ProcessHandshake and makes it
				// check the client's certificate at SEC_OK.
				clientCertRequired=clientCertificateRequired;
				checkCertRevocationStatus=checkCertificateRevocationStatus;
				ApplyCertificate(serverCertificate);

				byte[] message=new byte[1024];
				while(!AuthenticationSuccess)
				{
					int length=InnerStream.Read(message,0,message.Length);
					if(length==0)
						throw new InvalidOperationException("Connection terminated by server during SSL handshake.");

					ProcessHandshake(message,length,null);
				}

				AllocateRecordBuffers();
			}
			catch(Exception e)
			{
				DeleteContext();
				throw e;
			}
		}

		/// <summary>
		/// The data slot is the maximum message minus header and trailer. For example,
		/// cbMaximumMessage 100, cbHeader 5 and cbTrailer 20 give a 75-byte data slot and a
		/// 100-byte writeBuffer that can hold one whole record.
		/// </summary>
		void AllocateRecordBuffers()
		{
			QueryContextStreamSizes(ref StreamSizes);
			headerPtr=Marshal.AllocHGlobal(StreamSizes.cbHeader);
			messagePtr=Marshal.AllocHGlobal(StreamSizes.cbMaximumMessage-StreamSizes.cbHeader-StreamSizes.cbTrailer);
			trailerPtr=Marshal.AllocHGlobal(StreamSizes.cbTrailer);
			writeBuffer=new byte[StreamSizes.cbMaximumMessage];

			outBuffer.SetLength(0);
		}

		/// <summary>
		/// Returns null until the handshake has succeeded, so callers must check before reading
		/// connection details.
		/// </summary>
		public SslInfo GetSslInfo()
		{
			if(!AuthenticationSuccess)
				return null;
			return new SslInfo(ContextHandle);
		}

		/// <summary>
		/// True if the connection has been successfully authenticated with a secure SSL connection.
		/// </summary>
		public bool IsAuthenticated
		{
			get
			{
				return AuthenticationSuccess;
			}
		}

		/// <summary>
		/// Any owned handle is released first so the new acquisition does not leak one. The status
		/// is returned unchecked, and ApplyCertificate throws on failure.
		/// </summary>
		CryptoAPIConstants CreateCredentials(CryptConstants credentialUse,ref SCHANNEL_CRED authdata)
		{
			FreeCredentials();

			OwnsCredential=true;

			string PACKAGE_NAME="Microsoft Unified Security Protocol Provider";

			return (CryptoAPIConstants)AcquireCredentialsHandle(null,PACKAGE_NAME,credentialUse,IntPtr.Zero,ref authdata,0,IntPtr.Zero,ref Credential,IntPtr.Zero);
		}

		/// <summary>
		/// Returns SEC_OK without a native call when the handle is not owned or is empty. The
		/// finally block zeroes the handle even if the free call throws.
		/// </summary>
		CryptoAPIConstants FreeCredentials()
		{
			if(OwnsCredential)
			{
				if(Credential.dwLower!=IntPtr.Zero || Credential.dwUpper!=IntPtr.Zero)
				{
					try
					{
						return (CryptoAPIConstants)FreeCredentialsHandle(ref Credential);
					}
					finally
					{
						Credential=new SecHandle();
					}
				}
			}

			return CryptoAPIConstants.SEC_OK;
		}

		/// <summary>
		/// AuthenticationSuccess is cleared before the handle check, so it is reset even when no
		/// context exists.
		/// </summary>
		CryptoAPIConstants DeleteContext()
		{
			AuthenticationSuccess=false;

			if(ContextHandle.dwLower!=IntPtr.Zero || ContextHandle.dwUpper!=IntPtr.Zero)
			{
				try
				{
					return (CryptoAPIConstants)DeleteSecurityContext(ref ContextHandle);
				}
				finally
				{
					ContextHandle=new SecHandle();
				}
			}
			else
				return CryptoAPIConstants.SEC_OK;
		}

		/// <summary>
		/// First client call: no existing context and no input. The target host name is passed, and
		/// the new handle is written into ContextHandle.
		/// </summary>
		CryptoAPIConstants InitializeSecurityContext(string serverName,InitializeConstants contextRequirements,ref SecBufferDesc outSecBuffer)
		{
			uint outFlags=0;

			return (CryptoAPIConstants)InitializeSecurityContext(ref Credential,IntPtr.Zero,serverName,contextRequirements,0,0,IntPtr.Zero,0,out ContextHandle,ref outSecBuffer,ref outFlags,IntPtr.Zero);
		}

		/// <summary>
		/// Later client calls pass ContextHandle both in and out, with no target name.
		/// </summary>
		CryptoAPIConstants InitializeSecurityContext(InitializeConstants contextRequirements,ref SecBufferDesc inSecBuffer,ref SecBufferDesc outSecBuffer)
		{
			uint outFlags=0;

			return (CryptoAPIConstants)InitializeSecurityContext(ref Credential,ref ContextHandle,null,contextRequirements,0,0,ref inSecBuffer,0,out ContextHandle,ref outSecBuffer,ref outFlags,IntPtr.Zero);
		}

		/// <summary>
		/// First server call, made while ContextHandle is still zero.
		/// </summary>
		CryptoAPIConstants AcceptSecurityContext(ref SecBufferDesc inSecBuffer,InitializeConstants contextRequirements,ref SecBufferDesc outSecBuffer)
		{
			uint outFlags=0;

			return (CryptoAPIConstants)AcceptSecurityContext(ref Credential,IntPtr.Zero,ref inSecBuffer,contextRequirements,0,out ContextHandle,ref outSecBuffer,ref outFlags,IntPtr.Zero);
		}

		/// <summary>
		/// Later server calls continue the context passed in and write the result back into
		/// ContextHandle.
		/// </summary>
		CryptoAPIConstants AcceptSecurityContext(ref SecHandle clientSecurityContext,ref SecBufferDesc inSecBuffer,InitializeConstants contextRequirements,ref SecBufferDesc outSecBuffer)
		{
			uint outFlags=0;

			return (CryptoAPIConstants)AcceptSecurityContext(ref Credential,ref clientSecurityContext,ref inSecBuffer,contextRequirements,0,out ContextHandle,ref outSecBuffer,ref outFlags,IntPtr.Zero);
		}

		CryptoAPIConstants EncryptMessage(ref SecBufferDesc message)
		{
			return (CryptoAPIConstants)EncryptMessage(ref ContextHandle,0,ref message,0);
		}

		CryptoAPIConstants QueryContextStreamSizes(ref SecPkgContext_StreamSizes streamSizes)
		{
			return (CryptoAPIConstants)QueryContextAttributes(ref ContextHandle,InitializeConstants.SECPKG_ATTR_STREAM_SIZES,ref streamSizes);
		}

		CryptoAPIConstants QueryContextAttribute(ref SecPkgContext_IssuerListInfoEx issuerListContext)
		{
			return (CryptoAPIConstants)QueryContextAttributes(ref ContextHandle,InitializeConstants.SECPKG_ATTR_ISSUER_LIST_EX,ref issuerListContext);
		}

		CryptoAPIConstants ApplyControlToken(ref SecBufferDesc control)
		{
			return (CryptoAPIConstants)ApplyControlToken(ref ContextHandle,ref control);
		}

		CryptoAPIConstants DecryptMessage(ref SecBufferDesc message)
		{
			uint qop=0;
			return (CryptoAPIConstants)DecryptMessage(ref ContextHandle,ref message,0,ref qop);
		}

		/// <summary>
		/// The shutdown alert has to be sent while the context still exists, so CloseSsl runs
		/// before Dispose deletes it.
		/// </summary>
		public override void Close()
		{
			CloseSsl();
			Dispose(true);
		}

		/// <summary>
		/// Lets an existing credential handle be injected. Any owned one is freed first, and the
		/// injected handle is marked as not owned, so this class never releases it.
		/// </summary>
		internal SecHandle Credentials
		{
			set
			{
				FreeCredentials();

				Credential=value;
				OwnsCredential=false;
			}
		}

		void ReceivedRemoteCertificate()
		{
			SslInfo sslInfo=new SslInfo(ContextHandle);

			string subject=sslInfo.RemoteCertificate.GetName();

			bool hostNameMatch=true;

			if(IsClient)
			{
			   string host=_destinationHost.ToLowerInvariant();
			   hostNameMatch=false;
			   foreach(string name in subject.ToLowerInvariant().Split(new string[]{", "},StringSplitOptions.None))
			      hostNameMatch|=name=="cn="+host||(name.StartsWith("cn=*.")&&host.IndexOf('.')>0&&host.Substring(host.IndexOf('.'))==name.Substring(4));
			}

			// Revocation is checked online only when the handshake asked for it, and the root
			// certificate is always left out of the revocation check.
			X509Chain chain=new X509Chain();

			chain.ChainPolicy.RevocationMode=checkCertRevocationStatus?X509RevocationMode.Online:X509RevocationMode.NoCheck;
			chain.ChainPolicy.RevocationFlag=X509RevocationFlag.ExcludeRoot;
			chain.Build(sslInfo.RemoteCertificate);

			// With a callback, all problems are combined into one flags value and the callback
			// alone decides whether to go on. Without one, the first failed check throws, in this
			// order: chain, then name, then missing certificate.
			if(_CertificateValidationCallback!=null)
			{
				SslPolicyErrors sslPolicyErrors=SslPolicyErrors.None;

				if(chain.ChainStatus.Length>0)
					sslPolicyErrors|=SslPolicyErrors.RemoteCertificateChainErrors;
				if(!hostNameMatch)
					sslPolicyErrors|=SslPolicyErrors.RemoteCertificateNameMismatch;
				if(sslInfo.RemoteCertificate==null)
					sslPolicyErrors|=SslPolicyErrors.RemoteCertificateNotAvailable;

				if(!_CertificateValidationCallback(this,sslInfo.RemoteCertificate,null,sslPolicyErrors))
					throw new AuthenticationException("User chose not to authenticate remote certificate.");
			}
			else
			{
				if(chain.ChainStatus.Length>0)
					throw new AuthenticationException("The remote certificate is invalid according to the validation procedure.");
				else if(!hostNameMatch)
					throw new AuthenticationException("Target name <"+_destinationHost+"> does not match server certificate name <"+subject+">. Authentication failed.");
				else if(sslInfo.RemoteCertificate==null)
					throw new AuthenticationException("The remote certificate is missing.");
			}
		}

		/// <summary>
		/// Runs only when a selection callback exists. The server's list of acceptable issuers is
		/// read from the context and turned into strings, then the callback picks a certificate,
		/// which replaces the current credentials. A null result means no certificate.
		/// </summary>
		void AskForClientCertificate(X509CertificateCollection clientCertificates)
		{
			if(_CertificateSelectionCallback!=null)
			{
				SslInfo sslInfo=new SslInfo(ContextHandle);

				SecPkgContext_IssuerListInfoEx issuerList=new SecPkgContext_IssuerListInfoEx();
				QueryContextAttribute(ref issuerList);

				ArrayList issuers=new ArrayList();
				int size=Marshal.SizeOf(typeof(CERT_NAME_BLOB));
				for(int i=0;i<issuerList.cIssuers;++i)
				{
					// The issuer blobs form a contiguous array, so blob i sits at paIssuers plus i
					// times the struct size.
					CERT_NAME_BLOB issuerBlob=(CERT_NAME_BLOB)Marshal.PtrToStructure(new IntPtr(issuerList.paIssuers.ToInt64()+size*i),typeof(CERT_NAME_BLOB));

					// CertNameToStr is called twice: first with a null buffer to learn the size,
					// then to fill a block of that size. The block is read byte by byte and
					// decoded as ASCII.
					int cbSize=CertNameToStr(CryptConstants.X509_ASN_ENCODING,ref issuerBlob,CryptConstants.CERT_X500_NAME_STR_REVERSED,IntPtr.Zero,0);
					IntPtr distinguishedName=Marshal.AllocHGlobal(cbSize);
					CertNameToStr(CryptConstants.X509_ASN_ENCODING,ref issuerBlob,CryptConstants.CERT_X500_NAME_STR_REVERSED,distinguishedName,cbSize);
					byte[] bytes=new byte[cbSize];
					for(int j=0;j<cbSize;j++)
						bytes[j]=Marshal.ReadByte(distinguishedName,j);
					issuers.Add(Encoding.ASCII.GetString(bytes,0,cbSize));
					Marshal.FreeHGlobal(distinguishedName);
				}

				X509Certificate clientCertificate=_CertificateSelectionCallback(this,_destinationHost,clientCertificates,sslInfo.RemoteCertificate,(string[])issuers.ToArray(typeof(string)));

				ApplyCertificate(clientCertificate);
			}
		}

		/// <summary>
		/// Used when the peer renegotiates during Read. It feeds the given bytes if there are any
		/// (or always on the client), then keeps reading 8192-byte chunks until the handshake
		/// completes again.
		/// </summary>
		void ProcessHandshake(byte[] framesFromInnerStream,int countBytesRead)
		{
			if(IsClient || countBytesRead>0)
				ProcessHandshake(framesFromInnerStream,countBytesRead,null);

			byte[] temp=new byte[8192];
			while(!AuthenticationSuccess)
			{
				countBytesRead=InnerStream.Read(temp,0,temp.Length);
				if(countBytesRead==0)
					throw new InvalidOperationException("Connection terminated by server during SSL handshake.");
				ProcessHandshake(temp,countBytesRead,null);
			}
		}

		/// <summary>
		/// Protocol and IsClient must already be set, because they go into the credential. A
		/// certificate is passed as a one-element array holding its handle in unmanaged memory.
		/// </summary>
		CryptoAPIConstants ApplyCertificate(X509Certificate certificate)
		{
			FreeCredentials();

			SCHANNEL_CRED authData=new SCHANNEL_CRED();
			authData.dwVersion = 4;//SCHANNEL_CRED.SCHANNEL_CRED_VERSION;
			authData.grbitEnabledProtocols = Protocol;
			if(certificate!=null)
			{
				authData.cCreds=1;
				authData.paCred=Marshal.AllocHGlobal(IntPtr.Size);
				// paCred points to a single pointer-sized slot that holds the certificate's native
				// handle.
				Marshal.WriteIntPtr(authData.paCred,certificate.Handle);
			}

			CryptConstants credentialUse;
			if(IsClient)
			{
				credentialUse=CryptConstants.SECPKG_CRED_OUTBOUND;
				authData.dwFlags = 0x00000010 | 0x00000008;//SCH_CRED_NO_DEFAULT_CREDS | SCH_CRED_MANUAL_CRED_VALIDATION;
			}
			else
				credentialUse=CryptConstants.SECPKG_CRED_INBOUND;

			CryptoAPIConstants status=CreateCredentials(credentialUse,ref authData);

			// The unmanaged array is freed whether or not acquisition succeeded, and before
			// ThrowIfError can throw, so it is released on both paths.
			if(authData.paCred!=IntPtr.Zero)
				Marshal.FreeHGlobal(authData.paCred);
			ThrowIfError(status);

			return status;
		}

		/// <summary>
		/// Copies all of input into one unmanaged DATA buffer with three EMPTY slots.
		/// DecryptMessage decrypts the first record in place and retypes the slots. Returns how
		/// many input bytes were consumed and puts the plaintext in output. On
		/// SEC_E_INCOMPLETE_MESSAGE it returns 0 with empty output, so Read fetches more data.
		/// </summary>
		protected internal int DecryptRecord(byte[] input,ref byte[] output)
		{
			CryptoAPIConstants status;

			int start=0;
			int count=input.Length;

			MemoryStream nextChunk=new MemoryStream();

			SecBuffer[] buffers=new SecBuffer[4];

			buffers[0].pvBuffer=Marshal.AllocHGlobal(count);
			Marshal.Copy(input,0,buffers[0].pvBuffer,count);
			buffers[0].cbBuffer=count;

			buffers[0].BufferType=BufferType.SECBUFFER_DATA;
			buffers[1].BufferType=BufferType.SECBUFFER_EMPTY;
			buffers[2].BufferType=BufferType.SECBUFFER_EMPTY;
			buffers[3].BufferType=BufferType.SECBUFFER_EMPTY;

			inSecBuffers.SetBuffers(buffers);

			status=DecryptMessage(ref inSecBuffers);

			buffers=inSecBuffers.GetBuffers();

			switch(status)
			{
				case CryptoAPIConstants.SEC_OK:
				case CryptoAPIConstants.SEC_I_CONTEXT_EXPIRED:
				case CryptoAPIConstants.SEC_E_CONTEXT_EXPIRED:
				// On renegotiation, AuthenticationSuccess is cleared so ProcessHandshake treats
				// the whole input as new handshake data and loops until the context is
				// re-established.
				case CryptoAPIConstants.SEC_I_RENEGOTIATE:
					if(status==CryptoAPIConstants.SEC_I_RENEGOTIATE)
					{
						AuthenticationSuccess=false;
						ProcessHandshake(input,input.Length);
					}
					count=0;
					//The server has issued a close notify token informing us that it wants to close the connection.
					if(status==CryptoAPIConstants.SEC_E_CONTEXT_EXPIRED || status==CryptoAPIConstants.SEC_I_CONTEXT_EXPIRED)
					{
						DeleteContext();
						status=CryptoAPIConstants.SEC_OK;
						break;
					}
					// Slot positions are not fixed after decryption, so the data and extra slots
					// are found by their type.
					int dataIndex=-1;
					int extraIndex=-1;
					for (int i=0;i<4;i++) 
					{
						if(buffers[i].BufferType==BufferType.SECBUFFER_DATA) 
							dataIndex=i;
						if(buffers[i].BufferType==BufferType.SECBUFFER_EXTRA) 
							extraIndex=i;
					}
					if(dataIndex!=-1)
						buffers[dataIndex].WriteTo(nextChunk);
					if(extraIndex!=-1) 
					{
						// EXTRA points into the copied block, so its offset from the block's start
						// is the count consumed. For example, 100 input bytes whose first record
						// is 60 bytes give start 60, and Read keeps the last 40 for the next call.
						start=(int)(buffers[extraIndex].pvBuffer.ToInt64()-buffers[0].pvBuffer.ToInt64());
						break;
					}
					// No EXTRA slot means the whole input formed complete records and was
					// consumed.
					start=input.Length;
				break;
				case CryptoAPIConstants.SEC_E_INCOMPLETE_MESSAGE:
				break;
				default:
					ThrowIfError(status);
					break;
			}

			Marshal.FreeHGlobal(buffers[0].pvBuffer);
			output=nextChunk.ToArray();
			return start;
		}

		/// <summary>
		/// Performs one handshake step. It builds a one-slot output token and two input slots
		/// (token plus an empty slot that SSPI may mark as EXTRA), calls the client or server SSPI
		/// function, and writes any produced token to the inner stream unencrypted. Continuation
		/// needs, extra bytes and credential requests are handled by recursion.
		/// </summary>
		void ProcessHandshake(byte[] received,int len,X509CertificateCollection clientCertificates)
		{
			SecBufferDesc SendBuffers=new SecBufferDesc(1);
			SecBufferDesc ReceivedBuffers=new SecBufferDesc(2);
			SecBuffer[] ReceivedToken=new SecBuffer[2];
			SecBuffer[] SendToken=new SecBuffer[1];

			try
			{
				CryptoAPIConstants status;

				InitializeConstants contextRequirements=
					InitializeConstants.ISC_REQ_EXTENDED_ERROR|
					InitializeConstants.ISC_REQ_ALLOCATE_MEMORY|
					InitializeConstants.ISC_REQ_CONFIDENTIALITY|
					InitializeConstants.ISC_REQ_STREAM|
					InitializeConstants.ISC_REQ_REPLAY_DETECT|
					InitializeConstants.ISC_REQ_SEQUENCE_DETECT;
				// Mutual authentication is requested only by a server that requires a client
				// certificate.
				if(clientCertRequired && !IsClient)
					contextRequirements|=InitializeConstants.ISC_REQ_MUTUAL_AUTH;

				SendToken[0].BufferType=BufferType.SECBUFFER_TOKEN;
				ReceivedToken[0].BufferType=BufferType.SECBUFFER_TOKEN;

				// When already authenticated, a shutdown control token is applied first, so the
				// next SSPI call produces a close alert instead of handshake data. CloseSsl relies
				// on this path.
				if(AuthenticationSuccess)
				{
					SecBufferDesc ControlBuffers=new SecBufferDesc(1);
					SecBuffer[] ControlToken=new SecBuffer[1];
					ControlToken[0].BufferType=BufferType.SECBUFFER_TOKEN;
					ControlToken[0].pvBuffer=Marshal.AllocHGlobal(Marshal.SizeOf(typeof(uint)));
					uint shutdown=1; // SCHANNEL_SHUTDOWN
					Marshal.StructureToPtr(shutdown,ControlToken[0].pvBuffer,false);
					ControlToken[0].cbBuffer=Marshal.SizeOf(typeof(IntPtr));
					ControlBuffers.SetBuffers(ControlToken);
					ThrowIfError(ApplyControlToken(ref ControlBuffers));
					Marshal.FreeHGlobal(ControlToken[0].pvBuffer);
					ControlBuffers.Dispose();
				}

				SendToken[0].cbBuffer=0;
				SendToken[0].pvBuffer=IntPtr.Zero;
				SendBuffers.SetBuffers(SendToken);

				// Input is appended to any bytes held from an incomplete earlier message, so SSPI
				// always sees the message from its start.
				if(received!=null)
				{
					if(holdBuffer==null)
						holdBuffer=new MemoryStream();
					holdBuffer.Write(received,0,len);
					received=holdBuffer.ToArray();
					len=received.Length;

					ReceivedToken[0].cbBuffer=len;
					ReceivedToken[0].BufferType=BufferType.SECBUFFER_TOKEN;

					ReceivedToken[1].cbBuffer=0;
					ReceivedToken[1].BufferType=BufferType.SECBUFFER_EMPTY;

					ReceivedToken[0].pvBuffer=Marshal.AllocHGlobal(len);
					Marshal.Copy(received,0,ReceivedToken[0].pvBuffer,len);

					ReceivedBuffers.SetBuffers(ReceivedToken);

					if(IsClient)
						status=InitializeSecurityContext(contextRequirements,ref ReceivedBuffers,ref SendBuffers);
					else
					{
						// A zero lower handle word marks the server's first call, before any
						// context exists.
						if(ContextHandle.dwLower==IntPtr.Zero)
							status=AcceptSecurityContext(ref ReceivedBuffers,contextRequirements,ref SendBuffers);
						else
							status=AcceptSecurityContext(ref ContextHandle,ref ReceivedBuffers,contextRequirements,ref SendBuffers);
					}

					// holdBuffer is kept so the next read is appended to it. The finally block
					// still frees this call's unmanaged copy.
					if(status == CryptoAPIConstants.SEC_E_INCOMPLETE_MESSAGE)
						return;

					holdBuffer=null;
					ReceivedToken=ReceivedBuffers.GetBuffers();

					if(status==CryptoAPIConstants.SEC_I_CONTINUE_NEEDED)
					{
						// The input held the end of one handshake message plus the start of
						// another. The trailing extra bytes are moved to the front and processed
						// on their own. For example, with len 300 and 40 extra bytes, bytes 260 to
						// 299 move to 0 to 39 and the recursion gets len 40.
						if(ReceivedToken[1].BufferType==BufferType.SECBUFFER_EXTRA)
						{
							for(int i=0;i<ReceivedToken[1].cbBuffer;i++)
							{
								received[i]=received[i+len-ReceivedToken[1].cbBuffer];
							}
							ProcessHandshake(received,ReceivedToken[1].cbBuffer,clientCertificates);
							return;
						}
					}
					else if(status==CryptoAPIConstants.SEC_I_INCOMPLETE_CREDENTIALS)
					{
						AskForClientCertificate(clientCertificates);
						ProcessHandshake(received,len,clientCertificates);
						return;
					}
					else switch(status)
					{
						case CryptoAPIConstants.SEC_OK:
							{
								// Bytes after the final handshake message are already encrypted
								// application data, so they are saved as the first ciphertext for
								// Read.
								if(BufferType.SECBUFFER_NEGOTIATION_INFO<ReceivedToken[1].BufferType || ReceivedToken[1].BufferType==BufferType.SECBUFFER_EXTRA)
									streamBuffer.Write(received,(len-ReceivedToken[1].cbBuffer),ReceivedToken[1].cbBuffer);
								// A server checks the client certificate only when it required
								// one. A client always checks the server's certificate.
								if(IsClient || clientCertRequired)
									ReceivedRemoteCertificate();
								AuthenticationSuccess=true;
								break;
							}
					}
					ThrowIfError(status);
				}
				else
				{
					// No input and not yet authenticated means the client's opening call, which
					// names the target host.
					if(!AuthenticationSuccess)
					{
						status=InitializeSecurityContext(_destinationHost,contextRequirements,ref SendBuffers);
						ThrowIfError(status);
					}
					else
					{
						// No input while authenticated is the shutdown path. The input token has
						// zero length and a null pointer, and the call yields the close alert to
						// send.
						ReceivedBuffers.SetBuffers(ReceivedToken);
						if(IsClient)
							status=InitializeSecurityContext(contextRequirements,ref ReceivedBuffers,ref SendBuffers);
						else
							status=AcceptSecurityContext(ref ContextHandle,ref ReceivedBuffers,contextRequirements,ref SendBuffers);
					}
				}

				// The output token is allocated by SSPI, because ISC_REQ_ALLOCATE_MEMORY is
				// requested. It is copied into managed memory and written to the inner stream,
				// bypassing encryption.
				SendToken=SendBuffers.GetBuffers();
				if(SendToken[0].pvBuffer!=IntPtr.Zero)
				{
					MemoryStream curBytes=new MemoryStream(SendToken[0].cbBuffer);
					SendToken[0].WriteTo(curBytes);
					base.Write(curBytes.GetBuffer(),0,(int)curBytes.Length);
				}
			}
			finally
			{
				// Both descriptors, this call's unmanaged input copy and the SSPI-allocated output
				// token are released on every exit, including early returns and exceptions.
				SendBuffers.Dispose();
				ReceivedBuffers.Dispose();
				if(ReceivedToken[0].pvBuffer!=IntPtr.Zero)
					Marshal.FreeHGlobal(ReceivedToken[0].pvBuffer);

				if(SendToken[0].pvBuffer!=null)
					ThrowIfError(FreeContextBuffer(SendToken[0].pvBuffer));
			}
		}

		/// <summary>
		/// Before authentication, reads pass straight through. After it, leftover plaintext is
		/// returned first. Otherwise the loop decrypts buffered ciphertext, and only when that
		/// yields nothing and the buffer did not shrink does it read more from the inner stream.
		/// The loop ends on plaintext or when the inner read returns 0.
		/// </summary>
		public override int Read(byte[] buffer,int offset,int size)
		{
			int count=0;
			// Requests below 1 byte are rejected, so a 0 return always means no data is available.
			if(size<1)
				throw new ArgumentOutOfRangeException("count","Value must be greater than 0.");
			if(!AuthenticationSuccess)
			{
				return InnerStream.Read(buffer,offset,size);
			}

			count=outBuffer.Read(buffer,offset,size);
			if(count>0)
				return count;

			count=(int)streamBuffer.Length;
			byte[] decrypted=null;
			int decryptedLength=0;
			do
			{
				long lengthBefore=streamBuffer.Length;
				if(count>0)
				{
					int consumed=DecryptRecord(streamBuffer.ToArray(),ref decrypted);
					decryptedLength=decrypted.Length;
					// Unconsumed bytes (a partial or further record) are moved into a fresh buffer
					// so the next DecryptRecord starts at a record boundary.
					if(consumed<streamBuffer.Length)
					{
						MemoryStream remaining=new MemoryStream();
						remaining.Write(streamBuffer.GetBuffer(),consumed,(int)streamBuffer.Length-consumed);
						streamBuffer=remaining;
					}
					else
						streamBuffer.SetLength(0);
				}
				if(decryptedLength==0)
				{
					// An empty buffer, or one that did not shrink, means more ciphertext is needed
					// before anything can be decrypted.
					if(streamBuffer.Length==0 || lengthBefore==streamBuffer.Length)
					{
						// If the context ended during decryption (close notify), the read is
						// retried in pass-through mode.
						if(!AuthenticationSuccess)
						{
							return Read(buffer,offset,size);
						}
						// The caller's buffer serves as scratch space for the raw ciphertext,
						// which is then appended to streamBuffer.
						count=InnerStream.Read(buffer,offset,size);
						streamBuffer.Write(buffer,offset,count);
					}
				}
			}
			while(InnerStream.CanRead && count>0 && decryptedLength==0);

			// Plaintext longer than the request is split. For example, 5000 decrypted bytes with
			// size 4096 return 4096 now and store 904 in outBuffer, rewound to Position 0 for the
			// next Read.
			if(decryptedLength>size)
			{
				outBuffer.SetLength(0);
				outBuffer.Write(decrypted,size,decryptedLength-size);
				outBuffer.Position=0;
				Array.Copy(decrypted,0,buffer,offset,size);
				count=size;
			}
			else
			{
				if(decryptedLength>0)
					Array.Copy(decrypted,0,buffer,offset,decryptedLength);
				count=decryptedLength;
			}
			return count;
		}

		/// <summary>
		/// Before authentication, bytes pass straight through. Afterwards the input is cut into
		/// chunks no larger than the data slot, each chunk is encrypted in place in the unmanaged
		/// buffers, and all records are joined and sent in one base write. For example, with a
		/// 75-byte slot, 200 bytes become records of 75, 75 and 50 bytes.
		/// </summary>
		public override void Write(byte[] buffer,int offset,int count)
		{
			if(!AuthenticationSuccess)
				base.Write(buffer,offset,count);
			else
			{
				int recordLength;
				MemoryStream memoryStream=new MemoryStream();
				SecBuffer[] buffers=new SecBuffer[3];

				buffers[0].BufferType=BufferType.SECBUFFER_STREAM_HEADER;
				buffers[0].cbBuffer=StreamSizes.cbHeader;
				buffers[0].pvBuffer=headerPtr;

				buffers[1].BufferType=BufferType.SECBUFFER_DATA;
				buffers[1].pvBuffer=messagePtr;

			
				buffers[2].BufferType=BufferType.SECBUFFER_STREAM_TRAILER;
				buffers[2].cbBuffer=StreamSizes.cbTrailer;
				buffers[2].pvBuffer=trailerPtr;

				while(count>0)
				{
					int countToEncrypt=Math.Min(count,StreamSizes.cbMaximumMessage-StreamSizes.cbHeader-StreamSizes.cbTrailer);
					Marshal.Copy(buffer,offset,messagePtr,countToEncrypt);
					buffers[1].cbBuffer=countToEncrypt;
					// EncryptMessage writes back the trailer size it used, so the full trailer
					// length is restored before each chunk.
					buffers[2].cbBuffer=StreamSizes.cbTrailer;
					outSecBuffers.SetBuffers(buffers);
					ThrowIfError(EncryptMessage(ref outSecBuffers));
					buffers=outSecBuffers.GetBuffers();

					// The record length is taken from the sizes SSPI returned, not from the
					// requested ones.
					recordLength=buffers[0].cbBuffer+buffers[1].cbBuffer+buffers[2].cbBuffer;
					Marshal.Copy(headerPtr,writeBuffer,0,buffers[0].cbBuffer);
					Marshal.Copy(messagePtr,writeBuffer,buffers[0].cbBuffer,buffers[1].cbBuffer);
					Marshal.Copy(trailerPtr,writeBuffer,buffers[0].cbBuffer+buffers[1].cbBuffer,buffers[2].cbBuffer);
					memoryStream.Write(writeBuffer,0,recordLength);

					offset+=countToEncrypt;
					count-=countToEncrypt;
				}
				base.Write(memoryStream.ToArray(),0,(int)memoryStream.Length);
			}
		}

		/// <summary>
		/// Terminates the ssl connection.
		/// </summary>
		void CloseSsl()
		{
			// Only an authenticated stream sends a close alert. The handshake call with no input
			// takes the shutdown path, and the thread then pauses 10 ms before Close goes on to
			// dispose.
			if(AuthenticationSuccess)
			{
				ProcessHandshake(null,0,null);
				Thread.Sleep(10);
			}
		}

		/// <summary>
		/// A status counts as an error only when its unsigned value is above 0x80000000, so success
		/// and informational codes such as SEC_I_CONTINUE_NEEDED return silently. Each error throws
		/// InvalidOperationException with a message chosen by its code.
		/// </summary>
		internal static void ThrowIfError(CryptoAPIConstants errorCode)
		{
			if((uint)errorCode>0x80000000)
			{
				string errormsg;

				switch(errorCode)
				{
					//Provided credentials have been rejected by the Remote Security Authority. Authentication may require a valid certificate.
					//requires a certificate to be provided to authenticate
					case CryptoAPIConstants.SEC_I_INCOMPLETE_CREDENTIALS:
						errormsg="Provided credentials have been rejected by the Remote Security Authority. Authentication may require a valid certificate.";
						break;
					case CryptoAPIConstants.SEC_E_INSUFFICIENT_MEMORY:
						errormsg="Not enough memory is available to complete this request";
						break;
					case CryptoAPIConstants.SEC_E_INVALID_HANDLE:
						errormsg="The handle specified is invalid";
						break;
					case CryptoAPIConstants.SEC_E_UNSUPPORTED_FUNCTION:
						errormsg="The function requested is not supported";
						break;
					case CryptoAPIConstants.SEC_E_TARGET_UNKNOWN:
						errormsg="The specified target is unknown or unreachable";
						break;
					case CryptoAPIConstants.SEC_E_INTERNAL_ERROR:
						errormsg="The Local Security Authority cannot be contacted";
						break;
					case CryptoAPIConstants.SEC_E_SECPKG_NOT_FOUND:
						errormsg="The requested security package does not exist";
						break;
					case CryptoAPIConstants.SEC_E_NOT_OWNER:
						errormsg="The caller is not the owner of the desired credentials";
						break;
					case CryptoAPIConstants.SEC_E_CANNOT_INSTALL:
						errormsg="The security package failed to initialize, and cannot be installed";
						break;
					case CryptoAPIConstants.SEC_E_INVALID_TOKEN:
						errormsg="The token supplied to the function is invalid";
						break;
					case CryptoAPIConstants.SEC_E_CANNOT_PACK:
						errormsg="The security package is not able to marshal the logon buffer, so the logon attempt has failed";
						break;
					case CryptoAPIConstants.SEC_E_QOP_NOT_SUPPORTED:
						errormsg="The per-message Quality of Protection is not supported by the security package";
						break;
					case CryptoAPIConstants.SEC_E_NO_IMPERSONATION:
						errormsg="The security context does not allow impersonation of the client";
						break;
					case CryptoAPIConstants.SEC_E_LOGON_DENIED:
						errormsg="The logon attempt failed";
						break;
					case CryptoAPIConstants.SEC_E_UNKNOWN_CREDENTIALS:
						errormsg="The credentials supplied to the package were not recognized";
						break;
					case CryptoAPIConstants.SEC_E_NO_CREDENTIALS:
						errormsg="No credentials are available in the security package";
						break;
					case CryptoAPIConstants.SEC_E_MESSAGE_ALTERED:
						errormsg="The message supplied for verification has been altered";
						break;
					case CryptoAPIConstants.SEC_E_OUT_OF_SEQUENCE:
						errormsg="The message supplied for verification is out of sequence";
						break;
					case CryptoAPIConstants.SEC_E_NO_AUTHENTICATING_AUTHORITY:
						errormsg="No authority could be contacted for authentication";
						break;
					case CryptoAPIConstants.SEC_E_BAD_PKGID:
						errormsg="The requested security package does not exist";
						break;
					case CryptoAPIConstants.SEC_E_CONTEXT_EXPIRED:
						errormsg="The context has expired and can no longer be used";
						break;
					case CryptoAPIConstants.SEC_E_INCOMPLETE_CREDENTIALS:
						errormsg="The credentials supplied were not complete, and could not be verified. The context could not be initialized.";
						break;
					case CryptoAPIConstants.SEC_E_BUFFER_TOO_SMALL:
						errormsg="The buffers supplied to a function was too small";
						break;
					case CryptoAPIConstants.SEC_E_WRONG_PRINCIPAL:
						errormsg="The context data must be renegotiated with the peer";
						break;
					case CryptoAPIConstants.SEC_E_TIME_SKEW:
						errormsg="The clocks on the client and server machines are skewed.";
						break;
					case CryptoAPIConstants.SEC_E_UNTRUSTED_ROOT:
						errormsg="The certificate chain was issued by an authority that is not trusted";
						break;
					case CryptoAPIConstants.SEC_E_ILLEGAL_MESSAGE:
						errormsg="The message received was unexpected or badly formatted";
						break;
					case CryptoAPIConstants.SEC_E_CERT_UNKNOWN:
						errormsg="An unknown error occurred while processing the certificate";
						break;
					case CryptoAPIConstants.SEC_E_CERT_EXPIRED:
						errormsg="The received certificate has expired";
						break;
					case CryptoAPIConstants.SEC_E_ENCRYPT_FAILURE:
						errormsg="The specified data could not be encrypted";
						break;
					case CryptoAPIConstants.SEC_E_DECRYPT_FAILURE:
						errormsg="The specified data could not be decrypted";
						break;
					case CryptoAPIConstants.SEC_E_ALGORITHM_MISMATCH:
						errormsg="The client and server cannot communicate, because they do not possess a common algorithm";
						break;
					case CryptoAPIConstants.SEC_E_SECURITY_QOS_FAILED:
						errormsg="The security context could not be established due to a failure in the requested quality of service (e.g. mutual authentication or delegation).";
						break;
					case CryptoAPIConstants.SEC_E_UNFINISHED_CONTEXT_DELETED:
						errormsg="A security context was deleted before the context was completed.  This is considered a logon failure.";
						break;
					case CryptoAPIConstants.SEC_E_NO_TGT_REPLY:
						errormsg="The client is trying to negotiate a context and the server requires user-to-user but didn't send a TGT reply.";
						break;
					case CryptoAPIConstants.SEC_E_NO_IP_ADDRESSES:
						errormsg="Unable to accomplish the requested task because the local machine does not have any IP addresses.";
						break;
					case CryptoAPIConstants.SEC_E_WRONG_CREDENTIAL_HANDLE:
						errormsg="The supplied credential handle does not match the credential associated with the security context.";
						break;
					case CryptoAPIConstants.SEC_E_CRYPTO_SYSTEM_INVALID:
						errormsg="The crypto system or checksum function is invalid because a required function is unavailable";
						break;
					case CryptoAPIConstants.SEC_E_MAX_REFERRALS_EXCEEDED:
						errormsg="The number of maximum ticket referrals has been exceeded";
						break;
					case CryptoAPIConstants.SEC_E_MUST_BE_KDC:
						errormsg="The local machine must be a Kerberos KDC (domain controller) and it is not";
						break;
					case CryptoAPIConstants.SEC_E_STRONG_CRYPTO_NOT_SUPPORTED:
						errormsg="The other end of the security negotiation is requires strong crypto but it is not supported on the local machine";
						break;
					case CryptoAPIConstants.SEC_E_TOO_MANY_PRINCIPALS:
						errormsg="The KDC reply contained more than one principal name";
						break;
					case CryptoAPIConstants.SEC_E_NO_PA_DATA:
						errormsg="Expected to find PA data for a hint of what etype to use, but it was not found";
						break;
					case CryptoAPIConstants.SEC_E_PKINIT_NAME_MISMATCH:
						errormsg="The client certificate does not contain a valid UPN, or does not match the client name in the logon request.  Please contact your administrator.";
						break;
					case CryptoAPIConstants.SEC_E_SMARTCARD_LOGON_REQUIRED:
						errormsg="Smartcard logon is required and was not used";
						break;
					case CryptoAPIConstants.SEC_E_SHUTDOWN_IN_PROGRESS:
						errormsg="A system shutdown is in progress";
						break;
					case CryptoAPIConstants.SEC_E_KDC_INVALID_REQUEST:
						errormsg="An invalid request was sent to the KDC";
						break;
					case CryptoAPIConstants.SEC_E_KDC_UNABLE_TO_REFER:
						errormsg="The KDC was unable to generate a referral for the service requested";
						break;
					case CryptoAPIConstants.SEC_E_KDC_UNKNOWN_ETYPE:
						errormsg="The encryption type requested is not supported by the KDC";
						break;
					case CryptoAPIConstants.SEC_E_UNSUPPORTED_PREAUTH:
						errormsg="An unsupported preauthentication mechanism was presented to the kerberos package";
						break;
					case CryptoAPIConstants.SEC_E_DELEGATION_REQUIRED:
						errormsg="The requested operation cannot be completed.  The computer must be trusted for delegation and the current user account must be configured to allow delegation.";
						break;
					case CryptoAPIConstants.SEC_E_BAD_BINDINGS:
						errormsg="Client's supplied SSPI channel bindings were incorrect";
						break;
					case CryptoAPIConstants.SEC_E_MULTIPLE_ACCOUNTS:
						errormsg="The received certificate was mapped to multiple accounts";
						break;
					case CryptoAPIConstants.SEC_E_NO_KERB_KEY:
						errormsg="SEC_E_NO_KERB_KEY";
						break;
					case CryptoAPIConstants.SEC_E_CERT_WRONG_USAGE:
						errormsg="The certificate is not valid for the requested usage";
						break;
					case CryptoAPIConstants.SEC_E_DOWNGRADE_DETECTED:
						errormsg="The system detected a possible attempt to compromise security.  Please ensure that you can contact the server that authenticated you.";
						break;
					case CryptoAPIConstants.SEC_E_SMARTCARD_CERT_REVOKED:
						errormsg="The smartcard certificate used for authentication has been revoked. Please contact your system administrator.  There may be additional information in the event log.";
						break;
					case CryptoAPIConstants.SEC_E_ISSUING_CA_UNTRUSTED:
						errormsg="An untrusted certificate authority was detected While processing the smartcard certificate used for authentication.  Please contact your system administrator.";
						break;
					case CryptoAPIConstants.SEC_E_REVOCATION_OFFLINE_C:
						errormsg="The revocation status of the smartcard certificate used for authentication could not be determined. Please contact your system administrator.";
						break;
					case CryptoAPIConstants.SEC_E_PKINIT_CLIENT_FAILURE:
						errormsg="The smartcard certificate used for authentication was not trusted.  Please contact your system administrator.";
						break;
					case CryptoAPIConstants.SEC_E_SMARTCARD_CERT_EXPIRED:
						errormsg="The smartcard certificate used for authentication has expired.  Please contact your system administrator.";
						break;
					case CryptoAPIConstants.SEC_E_NO_S4U_PROT_SUPPORT:
						errormsg="The Kerberos subsystem encountered an error.  A service for user protocol request was made against a domain controller which does not support service for user.";
						break;
					case CryptoAPIConstants.SEC_E_CROSSREALM_DELEGATION_FAILURE:
						errormsg="An attempt was made by this server to make a Kerberos constrained delegation request for a target outside of the server's realm.  This is not supported, and indicates a misconfiguration on this server's allowed to delegate to list.  Please contact your administrator.";
						break;
					// Codes not listed here still throw, with a generic message.
					default:
						errormsg="Unknown handshaking error.";
						break;
				}
				throw new InvalidOperationException(errormsg);
			}
		}
	}
}
