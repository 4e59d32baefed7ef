/*
 * Declares a sealed, member-less X509ChainPolicy type that takes precedence over the framework
 * class of that name inside this namespace.
 */
using System.Security.Cryptography.X509Certificates;

namespace Briderix.Common {
  public sealed class X509ChainPolicy { 
  }
}
