/*
 * Provides reversible string encryption and MD5 fingerprints of files and strings. Encrypt and
 * Decrypt derive a 16-byte Triple DES key by hashing the UTF-8 key text with MD5, use ECB mode
 * with PKCS7 padding, and exchange ciphertext as Base64. The one-argument overloads use the
 * built-in KEY, so text must be decrypted with the same key it was encrypted with. The MD5 helpers
 * return hashes as hyphen-separated hex text from BitConverter.ToString.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace BelteVik.Control.Helper.Common
{
    public static class EncryptionUtils
    {       
        private static string KEY = "<ENCRYPTION_KEY>";
        /// <summary>
        /// Encrypt data
        /// </summary>
        /// <param name="str">Origin data</param>
        /// <returns>Encrypted data</returns>
        public static string Encrypt(string str)
        {
            return Encrypt(str, KEY);
        }

        /// <summary>
        /// Encrypt data
        /// </summary>
        /// <param name="str">Origin data</param>
        /// <param name="key">Secret key</param>
        /// <returns>Encrypted data</returns>
        public static string Encrypt(string str, string key)
        {
            byte[] byData;
            UTF8Encoding utf8 = new UTF8Encoding();
            MD5CryptoServiceProvider md5 = new MD5CryptoServiceProvider();
            // MD5 always yields 16 bytes, which Triple DES accepts as a two-part key, so a key
            // string of any length works.
            byte[] keyData = md5.ComputeHash(utf8.GetBytes(key));
            TripleDESCryptoServiceProvider tripleDes = new TripleDESCryptoServiceProvider();
            tripleDes.Key = keyData;
            // ECB uses no IV, so Decrypt needs only the same key; identical input under the same
            // key always gives identical output.
            tripleDes.Mode = CipherMode.ECB;
            // PKCS7 pads to the 8-byte block size: 5 bytes of text become one 8-byte block and 8
            // bytes become 16, which Base64 turns into 12 or 24 characters, so ciphertext is never
            // empty.
            tripleDes.Padding = PaddingMode.PKCS7;
            //The encode method here confirms the string can contain Chinese or other double byte characters
            byte[] toEncryptArray = utf8.GetBytes(str);
            try
            {
                ICryptoTransform cTransform = tripleDes.CreateEncryptor();
                byData = cTransform.TransformFinalBlock(toEncryptArray, 0, toEncryptArray.Length);
            }
            finally
            {
                // Clear runs even when the transform throws, releasing the key material held by
                // both providers.
                tripleDes.Clear();
                md5.Clear();
            }
            return Convert.ToBase64String(byData);
        }
        /// <summary>
        /// Decrypt data
        /// </summary>
        /// <param name="str">Original data</param>
        /// <returns>Decrypted data</returns>
        public static string Decrypt(string str)
        {
            return Decrypt(str, KEY);
        }
        /// <summary>
        /// Decrypt data
        /// </summary>
        /// <param name="str">Original data</param>
        /// <param name="key">Secret key</param>
        /// <returns>Decrypted data</returns>
        public static string Decrypt(string str, string key)
        {
            byte[] byData;
            //The encode method here confirms the string can contain Chinese or other double byte characters
            UTF8Encoding utf8 = new UTF8Encoding();
            MD5CryptoServiceProvider md5 = new MD5CryptoServiceProvider();
            byte[] keyData = md5.ComputeHash(utf8.GetBytes(key));
            TripleDESCryptoServiceProvider tripleDes = new TripleDESCryptoServiceProvider();
            tripleDes.Key = keyData;
            tripleDes.Mode = CipherMode.ECB;
            tripleDes.Padding = PaddingMode.PKCS7;
            // Input that is not valid Base64 throws FormatException here, before any decryption
            // starts.
            byte[] toEncryptArray = Convert.FromBase64String(str);
            try
            {
                ICryptoTransform cTransform = tripleDes.CreateDecryptor();
                // A wrong key or altered ciphertext usually fails the padding check and throws
                // CryptographicException; the finally block still clears the providers.
                byData = cTransform.TransformFinalBlock(toEncryptArray, 0, toEncryptArray.Length);
            }
            finally
            { 
                tripleDes.Clear();
                md5.Clear();
            }
            // Bytes are read back as UTF-8, matching Encrypt, so non-ASCII text round-trips.
            return utf8.GetString(byData);
        }

        /// <summary>
        /// 读取文件并生成MD5码
        /// </summary>
        /// <param name="folder">文件夹绝对路径</param>
        /// <param name="filter">过滤器，*.cfg</param>
        /// <returns>Cfg文件名及MD5</returns>
        public static System.Collections.Generic.Dictionary<string, string> GenerateFileMD5(string folder, string filter)
        {
            // Maps each matching file name to its MD5 text; a null or empty folder or filter, a
            // missing folder or no matching files give an empty dictionary.
            System.Collections.Generic.Dictionary<string, string> ret = new System.Collections.Generic.Dictionary<string, string>();

            if(!string.IsNullOrEmpty(folder))
            {
                DirectoryInfo dir = new DirectoryInfo(folder);
                if(dir.Exists)
                {
                    if(!string.IsNullOrEmpty(filter))
                    {
                        // Only the folder itself is searched, not subfolders; the filter uses the
                        // wildcard rules of DirectoryInfo.GetFiles, for example *.cfg.
                        var files = dir.GetFiles(filter, SearchOption.TopDirectoryOnly);
                        if(files != null && files.Length > 0)
                        {//生成MD5码
                            // One provider is reused for every file in the loop and cleared once
                            // after it.
                            System.Security.Cryptography.MD5CryptoServiceProvider md5CSP = new System.Security.Cryptography.MD5CryptoServiceProvider();
                            
                            foreach(var one in files)
                            {
                               
                                byte[] MD5byte = null;
                                string strMd5 = string.Empty;
                                try
                                {
                                    using (FileStream fs = new FileStream(one.FullName,FileMode.Open,FileAccess.Read))
                                    {
                                        MD5byte = md5CSP.ComputeHash(fs);
                                    }

                                    if (MD5byte != null)
                                    {
                                        // Sixteen hash bytes become 47 characters: 32 hex digits
                                        // joined by 15 hyphens, in the form 0A-1B-...
                                        strMd5 = System.BitConverter.ToString(MD5byte);
                                    }
                                }
                                catch (Exception)
                                {
                                    // A file that cannot be opened or read is recorded as "Error"
                                    // instead of aborting the whole scan.
                                    strMd5 = @"Error";
                                }
                                
                                if (ret.ContainsKey(one.Name))
                                    ret.Add(one.Name, strMd5);
                                else
                                    ret[one.Name] = strMd5;                                
                            }
                            
                            md5CSP.Clear();
                        }
                    }
                }
            }

            return ret;
        }

        /// <summary>
        /// 读取文件并生成MD5码
        /// </summary>
        /// <param name="fullFileName">文件名 全路径</param>
        /// <returns>MD5:String</returns>
        public static string GenerateFileMD5(string fullFileName)
        {
            // A missing file returns an empty string; read errors propagate to the caller after
            // the provider is disposed.
            string strMd5 = string.Empty;
            if (File.Exists(fullFileName))
            {
                System.Security.Cryptography.MD5CryptoServiceProvider md5CSP = new System.Security.Cryptography.MD5CryptoServiceProvider();
                byte[] MD5byte = null;

                try
                {
                    try
                    {
                        using (FileStream fs = new FileStream(fullFileName, FileMode.Open, FileAccess.Read))
                        {
                            MD5byte = md5CSP.ComputeHash(fs);
                        }

                        if (MD5byte != null)
                        {
                            strMd5 = System.BitConverter.ToString(MD5byte);
                        }
                    }
                    catch (Exception ex)
                    {
                        throw ex;                        
                    }                    
                }
                finally
                {
                    md5CSP.Dispose();
                }
            }
            return strMd5;
        }

        /// <summary>
        /// 对字符串生成MD5码
        /// </summary>
        /// <param name="str"></param>
        /// <returns></returns>
        public static string GenerateStringMD5(string str)
        {
            // Null or empty input returns null rather than a hash; any other text is hashed as its
            // UTF-8 bytes.
            if (!string.IsNullOrEmpty(str))
            {
                System.Security.Cryptography.MD5CryptoServiceProvider md5CSP = new System.Security.Cryptography.MD5CryptoServiceProvider();

                byte[] MD5byte = md5CSP.ComputeHash(System.Text.Encoding.UTF8.GetBytes(str));
               
                return System.BitConverter.ToString(MD5byte);
            }
            else
                return null;
        }
    }
}
