/*
 * Hashes, signs and checks license keys. VerifyLicense decodes the key text, splits it into data
 * followed by a signature sized by the key, and hands both to VerifySignature, which compares a
 * hash of the data with the decrypted signature before the data is loaded into the license.
 * Encrypt applies the same hashing steps on the signing side, and the Concat methods join data and
 * signature in the order VerifyLicense splits them.
 */
using System;
using System.Security.Cryptography;
using System.Text;

namespace AntiDebugging
{
    internal class LicenseCrypto
    {
        public LicenseCrypto()
        {
        }

        internal static byte[] ComputeHash(string text, uint algorithmId)
        {
            // Null or empty text yields null rather than a hash, so callers must handle a null
            // result.
            if ( EncodingHelper.IsNullOrEmpty( text) ) 
            { 
                return null;
            }
            byte[] bytes = Encoding.UTF8.GetBytes(text);
            return ComputeHash(bytes,algorithmId); 
        }

        internal static byte[] ComputeHash(byte[] data, uint algorithmId)
        {
            byte[][] blocks;
            blocks = new byte[1][] { data };
            return ComputeHash(blocks, algorithmId); 
        }

        internal static byte[] ComputeHash(byte[][] data, uint algorithmId)
        {
            byte[] result;
            HashAlgorithm sha1;
            // Only id 32772 selects SHA-1; every other id, including the 32771 used elsewhere
            // here, takes the Md5Digest branch with a 16-byte result.
            if ( algorithmId == 32772 ) 
            {  
                sha1 = SHA1.Create(); 
                foreach (byte[] block in data) 
                { 
                    sha1.TransformBlock(block, 0, block.Length, block, 0); 
                }
                // The zero-length final block completes the hash so the Hash property can be read;
                // data[0] only supplies a buffer, so data must hold at least one block.
                sha1.TransformFinalBlock(data[0], 0, 0);
                result = sha1.Hash;
            }  
            else 
            {  
                Md5Digest digest = new Md5Digest();
                result = new byte[16]; 
                foreach (byte[] block in data) 
                { 
                    digest.Update(block, 0, block.Length); 
                }
                digest.DoFinal(result, 0); 
            } 
            return result; 
        }

        /// <summary>
        /// Verifies the signature of the specified license key and, if valid, loads its data into the license.
        /// </summary>
        /// <param name="license">The license.</param>
        /// <param name="key">The public key.</param>
        /// <returns>True if the signature is valid</returns>
        internal static bool VerifyLicense(LicenseBase license, byte[] key)
        {
            bool valid;
            int keylen = GetKeySize(key);
            byte[] tmp = null;
            try
            {  
                // A 64-bit key size uses the helper's own Base64 decoder; other sizes go through
                // the padding check and the framework decoder.
                if (keylen == 64)
                {
                    tmp = EncodingHelper.DecodeBase64(license.KeyText);
                }
                else
                {
                    if (license.KeyText.EndsWith(@"=="))
                    {
                        char padchar = license.KeyText[license.KeyText.Length - 3];
                        int charindex = EncodingHelper.Base64Alphabet.IndexOf(padchar);
                        // With two padding characters the last data character carries only 2 bits,
                        // so its unused low 4 bits must be zero, meaning an alphabet index
                        // divisible by 16.
                        if (charindex % 16 != 0) 
                        { 
                            throw new FormatException();
                        }
                    }
                    else if (license.KeyText.EndsWith(@"="))
                    {
                        char padchar = license.KeyText[license.KeyText.Length - 2];
                        int charindex = EncodingHelper.Base64Alphabet.IndexOf(padchar);
                        // With one padding character the low 2 bits of the last data character are
                        // unused and must be zero, meaning an index divisible by 4.
                        if (charindex % 4 != 0) 
                        { 
                            throw new FormatException();
                        } 
                    }
                    tmp = Convert.FromBase64String(license.KeyText);
                }
            }
            catch (FormatException ee)
            {
                throw new Exception(@"The key did not contain a valid Base64 string.", ee);
            }
            // The last keylen/8 bytes are the signature and the rest is data; for example a
            // 128-bit key and 40 decoded bytes give 24 data bytes and a 16-byte signature.
            int recplen = tmp.Length - keylen / 8;
            byte[] plaintext = new byte[recplen];
            Buffer.BlockCopy(tmp, 0, plaintext, 0, plaintext.Length);
            byte[] cipherpart = new byte[tmp.Length - recplen];
            Buffer.BlockCopy(tmp, recplen, cipherpart, 0, cipherpart.Length);
            valid = VerifySignature(plaintext,cipherpart,key);
            if ( valid ) 
            {  
                license.LoadData(plaintext);  
            }  
            else 
            {  
                // A bad signature throws rather than returning false, so a return from this method
                // is always true.
                throw new Exception(@"The signature of this key is invalid."); 
            } 
            return valid; 
        }

        internal static bool VerifySignature(byte[] data, byte[] signature, byte[] key)
        {
            byte[] raw_key = BlockCipher.Decrypt(signature, key);
            byte[] hash = null;
            // Keys of 128 bits or less compare a 7-byte shortened hash, larger keys the full
            // 16-byte hash.
            if (  GetKeySize(key) <= 128 )
            {
                hash = ComputeShortHash(data);
            }
            else
            {
                hash = ComputeHash(data,32771);
            }
            // Leading zero bytes are replaced by their position plus one up to the first nonzero
            // byte; for example 00 00 7F becomes 01 02 7F. Encrypt does the same, so both sides
            // hash alike.
            for (int i = 0; i < hash.Length; i++)
            {
                if (hash[i] != 0)
                {
                    break;
                }
                hash[i] = (byte)(i + 1);
            }
            bool valid = EncodingHelper.BytesEqual(raw_key, 0, hash, 0, hash.Length);
            return valid;
        }

        internal static byte[] GenerateRandomBytes(int length)
        {
            byte[] bytes = new byte[length];
            RNGCryptoServiceProvider rng = new RNGCryptoServiceProvider();
            // GetNonZeroBytes fills every byte with a value from 1 to 255, so the result never
            // contains zero.
            rng.GetNonZeroBytes(bytes);
            return bytes;
        }

        internal static int GetKeySize(byte[] key)
        {
            // Reads a 16-bit value from bytes 1 and 2 of the key in the machine's byte order and
            // doubles it; on a little-endian machine bytes 0x40 0x00 give 64, so a key size of
            // 128.
            int i = BitConverter.ToInt16(key, 1) * 2;
            return i;
        }

        internal static string ConcatToBase64(byte[] data, byte[] signature)
        { 
            // Data comes first and signature last, matching the split in VerifyLicense.
            byte[] combined = new byte[data.Length + signature.Length]; 
            data.CopyTo(combined,0); 
            signature.CopyTo(combined,data.Length); 
            return Convert.ToBase64String(combined); 
        }

        internal static string ConcatEncoded(byte[] data, byte[] signature, int groupSize, bool option)
        { 
            byte[] combined = new byte[data.Length + signature.Length]; 
            data.CopyTo(combined,0); 
            signature.CopyTo(combined,data.Length); 
            string encoded = EncodingHelper.Encode( combined ); 
            encoded = EncodingHelper.InsertSeparators(encoded,@":",groupSize,option); 
            return encoded; 
        }

        private static byte[] ComputeShortHash(byte[] data)
        {
            byte[] tmp;
            tmp = ComputeHash(data, 32771);
            byte[] rv = new byte[7];
            int pos = 0;
            // Takes the even-indexed bytes 0 to 12 of the 16-byte hash, giving exactly 7 bytes;
            // bytes 14 and 15 are dropped.
            for (int i = 0; i < (tmp.Length - 2); i += 2)
            {
                rv[pos] = tmp[i];
                pos++;
            }
            return rv;
        }

        internal static byte[] Encrypt(byte[] key, byte[] data)
        {
            byte[] raw_key;
            byte[] hash = null;
            if (  GetKeySize(key) <= 128 )
            {
                hash = ComputeShortHash(data);
            }
            else
            {
                hash = ComputeHash(data,32771);
            }
            for (int i = 0; i < hash.Length; i++)
            {
                if (hash[i] != 0)
                {
                    break;
                }
                hash[i] = (byte)(i + 1);
            }
            // The normalized hash, not the data itself, is what gets encrypted with the key.
            raw_key = BlockCipher.Encrypt(hash, key);
            return raw_key;
        }

        internal static byte[] ParseBlob(byte[] key)
        {
            PublicKeyBlob blob;
            blob = PublicKeyBlob.Parse(key);
            return blob.GetKeyBytes(); 
        }
    }
}
