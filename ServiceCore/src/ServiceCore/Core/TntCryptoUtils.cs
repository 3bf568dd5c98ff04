/*
 * Hashing and symmetric encryption helpers. The password is hashed with SHA-256, and the first 16
 * bytes become the AES-128 key. The IV is a new 16-byte array that the code never fills. Text is
 * encrypted as UTF-8 and decrypted back to a string with the provider's default mode and padding.
 */
using System;
using System.Text;
using System.Drawing.Imaging;
using System.ServiceModel.Web;
using System.Security.Cryptography;

namespace ServiceCore.Core
{
    public class TntCryptoUtils
    {
        public static Byte[] GetHash(String TextData)
        {
            Byte[] ret;
            // Returns the 32-byte SHA-256 digest of the UTF-8 bytes of the text.
            using (var hash = new SHA256CryptoServiceProvider())
            {
                ret = hash.ComputeHash(UTF8Encoding.UTF8.GetBytes(TextData));
            }
            return ret;
        }

        static ICryptoTransform __Get_AES128_Transform(String password, bool AsDecryptor)
        {
            Byte[] key = GetHash(password);
            Byte[] mkey = new Byte[16];
            Byte[] mIV = new Byte[16];
            // Only the first 16 of the 32 digest bytes are copied, which gives a 128-bit key.
            Buffer.BlockCopy(key, 0, mkey, 0, 16);

            if (AsDecryptor)
                return new AesCryptoServiceProvider().CreateDecryptor(mkey, mIV);
            else
                return new AesCryptoServiceProvider().CreateEncryptor(mkey, mIV);
        }

        public static Byte[] AES128_Encrypt(String Value, String Password)
        {
            Byte[] Buffer = UTF8Encoding.UTF8.GetBytes(Value);
            Byte[] ret;

            using (var T = __Get_AES128_Transform(Password, false))
            {
                // The default PKCS7 padding rounds the output up to the next 16-byte block. For
                // example, 20 input bytes encrypt to 32.
                ret = T.TransformFinalBlock(Buffer, 0, Buffer.Length);
            }
            return ret;
        }

        public static String AES128_Decrypt(Byte[] Value, String Password)
        {
            Byte[] Buffer = Value;
            Byte[] ret;
            using (ICryptoTransform T = __Get_AES128_Transform(Password, true))
            {
                // A wrong password or damaged data usually makes removing the padding throw a
                // CryptographicException, and LoadLicFile catches it.
                ret = T.TransformFinalBlock(Buffer, 0, Buffer.Length);
                return new String(UTF8Encoding.UTF8.GetChars(ret));
            }
        }
    }
}
