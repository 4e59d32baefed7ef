/*
 * Declares callback signatures for choosing and checking certificates and for log and user-state
 * notifications, used by the socket components in this namespace.
 */
using System.Security.Cryptography.X509Certificates;

namespace Briderix.Common
{
  /// <summary>
  /// Receives the target host, the available local certificates, the remote certificate and
  /// acceptable issuer names, and returns the certificate to present.
  /// </summary>
  public delegate X509Certificate LocalCertificateSelectionCallback(object sender, string targetHost, X509CertificateCollection localCertificates, X509Certificate remoteCertificate, string[] acceptableIssuers);
  public delegate void LogEventHandler(object sender, LogEventArgs e);
  public delegate bool RemoteCertificateValidationCallback(object sender, X509Certificate certificate, X509Chain chain, SslPolicyErrors sslPolicyErrors);
  public delegate void UserStateEventHandler(object sender, UserStateEventArgs e);
}
