/*
 * Stores and loads license data. LicenseData holds a set of licensed object names and turns it
 * into semicolon-separated key=value text. The text is padded at both ends with random GUIDs.
 * LicenseProcessor encrypts that text through TntCryptoUtils using its key constant, then writes
 * it as Base64 ASCII. Loading reverses each step. The hex helpers are separate conversions that
 * these paths do not use.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.IO;

namespace ServiceCore.Core
{
    public class LicenseData
    {
        /// <summary>
        /// Used as a set, so every value is true. IsLic lowercases its query, which means it finds
        /// only keys stored in lower case. Parse lowercases the keys it stores, while SetLic stores
        /// them as given.
        /// </summary>
        private Dictionary<String, Boolean> LicenseObjects = new Dictionary<String, Boolean>();

        public LicenseData()
        {
        }

        public String[] GetLicensed()
        {
            var lst = new List<String>();
            lst.AddRange(LicenseObjects.Keys);
            return lst.ToArray();
        }

        public void SetLic(String LicObject)
        {
            LicenseObjects[LicObject] = true;
        }

        public bool IsLic(String LecensingObject)
        {
            return LicenseObjects.ContainsKey(LecensingObject.ToLower()); ;
        }

        /// <summary>
        /// Output looks like "&lt;guid&gt;;LicenseObjects=a,b;after=&lt;guid&gt;". New GUIDs on
        /// every call make the encrypted file differ each time. Parse skips both GUID parts,
        /// because the first has no '=' and the second has another key.
        /// </summary>
        public override string ToString()
        {
            var ret = new StringBuilder();
            ret.Append(Guid.NewGuid().ToString()+";");
            ret.Append("LicenseObjects=");
            String comma = "";
            foreach (var lic in LicenseObjects.Keys)
            {
                ret.Append(comma + lic);
                comma = ",";
            }
            ret.Append(";after=" + Guid.NewGuid().ToString());
            return ret.ToString();
        }

        /// <summary>
        /// Any segment that does not split into exactly one key and one value is skipped. An empty
        /// LicenseObjects value stores a single empty-string key.
        /// </summary>
        public static LicenseData Parse(String Data)
        {
            LicenseData ret = new LicenseData();
            foreach (var pair in Data.Split(';'))
            {
                var pair2 = pair.Split('=');
                if (pair2.Length != 2)
                    continue;
                var key = pair2[0];
                var value = pair2[1];
                if (key == "LicenseObjects")
                {
                    foreach (var v in value.Split(',')) 
                        ret.LicenseObjects[v.ToLower()] = true;
                }
            }
            return ret;
        }
    }

    public class LicenseProcessor 
    {
        private const string key = "LICENSE_KEY_PLACEHOLDER";

        /// <summary>
        /// Writes two lowercase hex digits per byte, high nibble first. 0x61 - 10 maps 10..15 to
        /// 'a'..'f'. For example, 0x3F becomes '3' then 'f'.
        /// </summary>
        public static String ToHex(byte[] bytes)
        {
            char[] c = new char[bytes.Length * 2];
            byte b;
            for (int bx = 0, cx = 0; bx < bytes.Length; ++bx, ++cx)
            {
                b = (byte)(bytes[bx] >> 4);
                c[cx] = (char)(b > 9 ? b + (0x61 - 10) : b + 0x30);

                b = (byte)(bytes[bx] & 0x0F);
                c[++cx] = (char)(b > 9 ? b + (0x61 - 10) : b + 0x30);
            }
            return new string(c);
        }

        /// <summary>
        /// Returns an empty array for empty or odd-length input and accepts either letter case. For
        /// example, "3F" gives ('3'-'0')&lt;&lt;4 = 0x30, then 'F'-'A'+10 = 15 is OR-ed in, giving
        /// 0x3F.
        /// </summary>
        public static byte[] HexToBytes(string str)
        {
            if (str.Length == 0 || str.Length % 2 != 0)
                return new byte[0];

            byte[] buffer = new byte[str.Length / 2];
            char c;
            for (int bx = 0, sx = 0; bx < buffer.Length; ++bx, ++sx)
            {
                // Convert first half of byte
                c = str[sx];
                buffer[bx] = (byte)((c > '9' ? (c > 'Z' ? (c - 'a' + 10) : (c - 'A' + 10)) : (c - '0')) << 4);

                // Convert second half of byte
                c = str[++sx];
                buffer[bx] |= (byte)(c > '9' ? (c > 'Z' ? (c - 'a' + 10) : (c - 'A' + 10)) : (c - '0'));
            }
            return buffer;
        }

        static string Decrypt(byte[] ENC)
        {
            return TntCryptoUtils.AES128_Decrypt(ENC, key);
        }

        public static byte[] Encrypt(string DATA)
        {
            return TntCryptoUtils.AES128_Encrypt(DATA, key);
        }

        public static String ReadFile(String filePath)
        {
            Byte[] data;
            var f = new FileStream(filePath, FileMode.Open, FileAccess.Read);
            try
            {
                // Read may return fewer bytes than asked for, so the loop keeps reading until it
                // returns 0.
                int readed, size = (int)f.Length; int rpos = 0; data = new byte[size];
                while ((readed = f.Read(data, rpos, size - rpos)) > 0)
                    rpos += readed;
            }
            finally
            {
                f.Close();
            }
            return Encoding.ASCII.GetString(data);
        }

        /// <summary>
        /// Whatever was in the file before is replaced with Base64 text of the encrypted ToString
        /// output.
        /// </summary>
        public static void CreateLicFile(String filename, LicenseData license)
        {
            var str = license.ToString();
            using (BinaryWriter binWriter =
                new BinaryWriter(
                    new FileStream(filename, FileMode.Create)))
            {
                binWriter.Write(Encoding.ASCII.GetBytes(Convert.ToBase64String(LicenseProcessor.Encrypt(str))));
            }
        }

        /// <summary>
        /// Any failure leaves license null and returns false. That includes a missing file, bad
        /// Base64, or an exception from decryption.
        /// </summary>
        public static bool LoadLicFile(String filename, out LicenseData license)
        {
            license = null;
            try
            {
                var str = ReadFile(filename);
                var buf = Convert.FromBase64String(str);
                var decrypted = LicenseProcessor.Decrypt(buf);
                license = LicenseData.Parse(decrypted);
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }
    }
}
