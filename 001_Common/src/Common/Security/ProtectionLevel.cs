/*
 * Lists three protection levels: none, signing only, and encryption with signing, numbered 0, 1
 * and 2 by declaration order.
 */
namespace Briderix.Common {
  public enum ProtectionLevel { 
    None, 
    Sign, 
    EncryptAndSign
  }
}
