/*
 * Supplies an encrypting or decrypting transform on request.
 */
using System.Security.Cryptography;

namespace Licensing
{
    internal interface ICryptoTransformSource
    {
        ICryptoTransform GetCryptoTransform(bool encrypt);
    }
}
