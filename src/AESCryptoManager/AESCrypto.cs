using System;
using System.Text;
using System.IO;
using System.Security.Cryptography;

namespace ALRILIX.AESCryptoManager
{
    /********************************************************** 
	 * Class:  AESCrypto
	 * Desc:   This class handles data encryption using AES. 
	 * Inputs: Byte array and its length to encrypt 
	 * Returns: Encrypted byte array or decrypted string 
	 **********************************************************/
    public class AESCrypto
    {

        /// <summary>
        /// KEYSIZE is in bits. KEYSIZE / 8 asks the derivation for 32 bytes, which makes the cipher
        /// AES-256.
        /// </summary>
        private const int KEYSIZE = 256;
        private string _initialVectorString = "IV__PLACEHOLDER_";
        private string _saltValueString = "SALT_PLACEHOLDER";
        private byte[] _initialVectorBytes = new byte[16];
        private byte[] _saltValueBytes = new byte[16];
        private byte[] _keyBytes = new byte[32];
               
        public AESCrypto(string passWord)
        {
            try
            {
                // These ASCII strings replace the 16-byte arrays above. The IV must be exactly 16
                // bytes, the AES block size, or CreateEncryptor/CreateDecryptor throws. Salt and
                // IV are fixed, so the same password always yields the same key and IV on both
                // ends.
                _saltValueBytes = Encoding.ASCII.GetBytes(_saltValueString);
                _initialVectorBytes = Encoding.ASCII.GetBytes(_initialVectorString);

                // Both ends must use the same password, salt and iteration count to derive
                // matching keys.
                Rfc2898DeriveBytes key = new Rfc2898DeriveBytes(passWord, _saltValueBytes, 10);
                
                _keyBytes = key.GetBytes(KEYSIZE / 8);
                
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// Only the first byteArrayToEncryptLength bytes are encrypted. The result is Base64 text
        /// as UTF-8 bytes, e.g. 5 input bytes give one 16-byte padded block and 24 Base64
        /// characters.
        /// </summary>
        public byte[] AESEncrypt(byte[] byteArrayToEncrypt, int byteArrayToEncryptLength)
        {
            byte[] encryptedData = null;
            byte[] encryptedDataBase64 = null;

            try
            {
                // Create a new instance of the RijndaelManaged 
                // class.  This generates a new key and initialization  
                // vector (IV). 
                RijndaelManaged rijndaelAlg = new RijndaelManaged();
                rijndaelAlg.Mode = CipherMode.CBC;
                
                ICryptoTransform encryptor = rijndaelAlg.CreateEncryptor(_keyBytes, _initialVectorBytes);
                                
                MemoryStream msEncrypt = new MemoryStream();
                CryptoStream csEncrypt = new CryptoStream(msEncrypt, encryptor, CryptoStreamMode.Write);

                csEncrypt.Write(byteArrayToEncrypt, 0, byteArrayToEncryptLength);

                // The padded last block is written only here, so this must come before ToArray or
                // the ciphertext is cut short.
                csEncrypt.FlushFinalBlock();

                encryptedData = msEncrypt.ToArray();

                msEncrypt.Close();
                csEncrypt.Close();
                
                // Base64 encode the encrypted data, needed for syncing encrypted and unencrypted data 
                encryptedDataBase64 = Encoding.UTF8.GetBytes(Convert.ToBase64String(encryptedData));

            }
            catch (Exception ex)
            {
                throw ex;
            }

            return encryptedDataBase64;
        }

        /// <summary>
        /// Expects the Base64 output of AESEncrypt, possibly followed by NUL padding, produced with
        /// the same password.
        /// </summary>
        public string AESDecrypt(byte[] byteArrayToDecrypt, int byteArrayToDecryptLength)
        {
            byte[] encryptedData = null;
            byte[] decryptedData = null;
            string sDecryptedStr = "";

            // Remove possible NUL characters at end of string, they are invalid for a Base64 string
            // and we may need the UTF8 string later
            string s = Encoding.UTF8.GetString(byteArrayToDecrypt, 0, byteArrayToDecryptLength);
            // Everything from the first NUL on is dropped, because FromBase64String throws
            // FormatException on NUL characters.
            if (s.Contains("\0"))
                s = s.Substring(0,s.IndexOf("\0"));

            try
            {
                encryptedData = Convert.FromBase64String(s); // back convertion
                // Create a new instance of the RijndaelManaged 
                // class.  This generates a new key and initialization  
                // vector (IV). 
                RijndaelManaged rijndaelAlg = new RijndaelManaged();
                rijndaelAlg.Mode = CipherMode.CBC;

                ICryptoTransform decryptor = rijndaelAlg.CreateDecryptor(_keyBytes, _initialVectorBytes);

                MemoryStream msDecrypt = new MemoryStream(encryptedData);
                CryptoStream csDecrypt = new CryptoStream(msDecrypt, decryptor, CryptoStreamMode.Read);


                decryptedData = new byte[encryptedData.Length];
                csDecrypt.Read(decryptedData, 0, decryptedData.Length);

                msDecrypt.Close();
                csDecrypt.Close();
                // Check for UTF-8 BOM in first 3 chars, UTF8 coded. Convert to UTF8 without BOM
                if (decryptedData.Length > 2 && decryptedData[0] == 0xef && decryptedData[1] == 0xbb && decryptedData[2] == 0xbf)
                    sDecryptedStr = Encoding.UTF8.GetString(decryptedData,3, decryptedData.Length-3);
                else
                    sDecryptedStr = Encoding.UTF8.GetString(decryptedData); 

                sDecryptedStr = sDecryptedStr.Remove(sDecryptedStr.IndexOf("\0"));
                sDecryptedStr = sDecryptedStr.Replace("\0xef\0xbb\0xbf", "");
                

            }
            catch (Exception ex)
            {
                throw ex;
            }

            return sDecryptedStr;
        }
    }
}
