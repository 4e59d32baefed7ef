/*
 * Defines cipher algorithm values for this namespace; several names share one numeric value and so
 * compare equal.
 */
using System.Security.Cryptography.X509Certificates;

namespace Briderix.Common {
  public enum CipherAlgorithmType {
    None = 0,
    Null = 24576,
    Rc2 = 26114,
    Rc4 = 26625, 
    Des = 26113,
    Aes128 = 26126,
    Rc = 26625,
    Aes192 = 26127,
    Rijndael192 = 26127, 
    Aes256 = 26128,
    Rijndael256 = 26128, 
    TripleDes = 26115,
  }
}
