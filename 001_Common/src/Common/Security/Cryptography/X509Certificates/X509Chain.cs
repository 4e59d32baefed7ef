/*
 * Declares an X509Chain type with no members; inside this namespace it takes precedence over the
 * imported framework class of that name.
 */
using System.Security.Cryptography.X509Certificates;

namespace Briderix.Common {
  public class X509Chain {
  }
}
