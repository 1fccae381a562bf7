/*
 * Verifies that a block of bytes carries an RSA signature over its SHA-256 hash, checked against a
 * public key embedded as XML. FirmaInvalida is the exception type a caller can raise when that
 * check fails.
 */
using System;

namespace DrateVio
{
    // La clave privada nunca llega al cliente; solo la publica valida el manifiesto.
    internal class FirmaInvalida : Exception
    {
        public FirmaInvalida() : base("manifest signature is not valid") { }
    }

    internal static class FirmaManifiesto
    {
        private const string PUBLICA = "<RSAKeyValue><Modulus>r5wSANQUWj6evQzi8wgV6m7NHdtxfy7xiEZiPwQBackyBoFTruvfO7l3w7mDl/XKuRJzg4pCUnNjmQmo5bwrTwWSsgNzwJBHsFANkfhEL483hLjMSCQFRLYdIS5VIvfDdQ1ny8PJMc0iskl2G+dN/5aa/ONC4oTzS/XGsIOg52S+Ue5x9tmj4OFhjaaDps3SJpe2yvH+X/SMLge8WIWIEIeDh+9QBbFLpuhIlke1cHicXH40PeuFrznMzcgUE2xtnxb7YeYLfRAni3YWAoeYUTBa5AAr3g2B1/4eMqTJ5DAsVSd74aqinxUG8jjTQTMz6sGphVEFTTp4/UAODLjrepjNbz9NgYzbWuzYwRl4m0rLJ9hm4BJdD8Z37eayMUuEk2+WG1ySCQpedFnIGQpJwbWk3B+5zz4eu856G+C2k2RQ53TxHoTLQAN7mmne3XoWJPUpKtFyQumzYvhHhUe2fVT/bcmxEwiQKrf0CKFu2npMfDX8IQVHwKrGhQpXbNqh</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>";

        /// <summary>
        /// Returns a single yes or no. A wrong signature returns false directly. Malformed base64,
        /// a null signature (read as an empty string) or a crypto failure is logged and also
        /// returns false, so no exception reaches the caller.
        /// </summary>
        public static bool Valida(byte[] datos, string firmaB64)
        {
            try
            {
                byte[] firma = Convert.FromBase64String((firmaB64 ?? "").Trim());
                using (var rsa = new System.Security.Cryptography.RSACryptoServiceProvider(
                    new System.Security.Cryptography.CspParameters(24))) // PROV_RSA_AES: acepta SHA-256
                {
                    // The imported public key is not stored in a persistent key container, so
                    // nothing is left behind after dispose.
                    rsa.PersistKeyInCsp = false;
                    rsa.FromXmlString(PUBLICA);
                    return rsa.VerifyData(datos, "SHA256", firma);
                }
            }
            catch (Exception ex) { Programa.Log("Firma: " + ex.Message); return false; }
        }
    }
}
