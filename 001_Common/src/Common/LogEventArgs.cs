/*
 * Defines the argument type for log events and read-only accessors for SSL session details: the
 * cipher, hash and key-exchange algorithms with their strengths, the local and remote
 * certificates, and the protocol. Each SslInfo property returns its backing field directly, with
 * no computation or checks.
 */
using System;
using System.Security.Cryptography.X509Certificates;
using System.Security.Principal;

namespace Briderix.Common
{
  public class LogEventArgs : EventArgs
  {
    public LogEventArgs()
    {
    }
  }

  public partial class SslInfo
  {
    /// <summary>
    /// The type resolves to the CipherAlgorithmType enum declared in this namespace, not a
    /// framework type.
    /// </summary>
    public CipherAlgorithmType CipherAlgorithm
    {
      get
      {
        return cipherAlgorithm;
      }
    }

    public int CipherStrength
    {
      get
      {
        return cipherStrength;
      }
    }

    public HashAlgorithmType HashAlgorithm
    {
      get
      {
        return hashAlgorithm;
      }
    }

    public int HashStrength
    {
      get
      {
        return hashStrength;
      }
    }

    public ExchangeAlgorithmType KeyExchangeAlgorithm
    {
      get
      {
        return keyExchangeAlgorithm;
      }
    }

    public int KeyExchangeStrength
    {
      get
      {
        return keyExchangeStrength;
      }
    }

    public X509Certificate LocalCertificate
    {
      get
      {
        return localCertificate;
      }
    }

    public X509Certificate RemoteCertificate
    {
      get
      {
        return remoteCertificate;
      }
    }

    public SslProtocols Protocol
    {
      get
      {
        return protocol;
      }
    }
  }
}
