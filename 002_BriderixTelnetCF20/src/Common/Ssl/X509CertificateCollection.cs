/*
 * A named List of X509Certificate with no members of its own.
 */
namespace Briderix.Common
{
	using System.Security.Cryptography.X509Certificates;
	using System.Collections.Generic;

	public class X509CertificateCollection : List<X509Certificate>
	{
	}
}
