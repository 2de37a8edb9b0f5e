/*
 * Checks a base64 ECDSA signature over raw bytes, using NIST P-256 with SHA-256 and one built-in
 * public key given by its X and Y coordinates. Null data, a blank signature, malformed base64,
 * wrong lengths and a key the platform rejects all return false instead of throwing.
 */
using System;
using System.Security.Cryptography;

namespace Lunar.Delivery
{
    public static class Signing
    {
        public const string PublicX = "4QAv62NmHR5xUz4GPwh2CvuJ/XeLi+uHhz1QZ/TQUoY=";
        public const string PublicY = "sD1xfkYgECDPSYkv/f5XUBiM6fTKlFoDLXr8znK6Vig=";

        public static bool Verify(byte[] data, string signatureBase64)
        {
            if (data == null || string.IsNullOrWhiteSpace(signatureBase64))
            {
                return false;
            }

            byte[] signature, x, y;
            try
            {
                signature = Convert.FromBase64String(signatureBase64.Trim());
                x = Convert.FromBase64String(PublicX);
                y = Convert.FromBase64String(PublicY);
            }
            catch (FormatException)
            {
                return false;
            }

            // 64 bytes is the raw r‖s form that VerifyData takes for P-256, 32 bytes per half; a
            // DER-encoded signature has another length and is refused here.
            if (signature.Length != 64 || x.Length != 32 || y.Length != 32)
            {
                return false;
            }

            ECParameters parameters = new ECParameters
            {
                Curve = ECCurve.NamedCurves.nistP256,
                Q = new ECPoint { X = x, Y = y }
            };

            try
            {
                using (ECDsa key = ECDsa.Create(parameters))
                {
                    return key.VerifyData(data, signature, HashAlgorithmName.SHA256);
                }
            }
            catch (CryptographicException)
            {
                return false;
            }
        }
    }
}
