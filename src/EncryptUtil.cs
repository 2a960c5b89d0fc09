/*
 * Static cryptographic helpers: random bytes, XOR, SHA-256 and SHA-1 hashing, AES-128 and AES-256
 * in ECB or CBC mode with zero padding, and a P-256 ECDH key exchange built on BouncyCastle. The
 * ECDH part keeps state: ECDH_GenerateKeyPair stores the private scalar as hex text and the public
 * coordinates in the static X and Y arrays. ECDH_CalculateShareSecret reads that stored private
 * key, so it must run after generation. Every AES helper trims its output to the input length, so
 * callers pass whole 16-byte blocks. The CBC helpers share the static AES_IV.
 */
using System;
using System.Linq;
using System.Security.Cryptography;
using System.IO.Ports;


namespace SWriter
{
    class EncryptUtil
    {
        /*============================Setting Variable and Constant================================*/
        public static byte[] FileEncryptDeviceKey = new byte[32];
        public static byte[] ECDHSecretKey = new byte[16];

        /// <summary>
        /// Big-endian X coordinate of the local public key, filled by ECDH_GenerateKeyPair from
        /// bytes 1 to 32 of the encoded point.
        /// </summary>
        public static byte[] ECDH_PubKeyX = new byte[32];
        /// <summary>
        /// Big-endian Y coordinate of the local public key, taken from bytes 33 to 64 of the
        /// encoded point.
        /// </summary>
        public static byte[] ECDH_PubKeyY = new byte[32];
        /// <summary>
        /// Private scalar as lowercase hex text, parsed back with radix 16 by
        /// ECDH_CalculateShareSecret; null until ECDH_GenerateKeyPair has run.
        /// </summary>
        private static string ECDH_PrivKey;

        /// <summary>
        /// 16-byte AES-128 key that IAP.LoadFWFile uses to decrypt the 32-byte firmware file header
        /// with DecryptAES128_CBC.
        /// </summary>
        public static byte[] fileDefaultKey = new byte[16] { 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00 };
        public static string fileDefaultPin = "FILE_DEFAULT_PIN";
        /// <summary>
        /// Fixed 16-byte IV used by all four CBC helpers, so CBC output depends only on the key and
        /// the data.
        /// </summary>
        public static byte[] AES_IV = Enumerable.Repeat((byte)0, 16).ToArray();



        /*===========================Do Functions==============================*/
        public static void GenerateRandomNum(byte[] random)
        {
            // Fills the caller's array in place; GetNonZeroBytes excludes 0x00, so every byte ends
            // up in the range 1 to 255.
            RNGCryptoServiceProvider crypto = new RNGCryptoServiceProvider();
            crypto.GetNonZeroBytes(random);
        }

        /// <summary>
        /// Output length follows hex1. If hex2 is shorter, indexing throws
        /// IndexOutOfRangeException, and any extra bytes of hex2 are ignored. Example: {0x0F,0xF0}
        /// XOR {0xFF,0xFF} gives {0xF0,0x0F}.
        /// </summary>
        public static byte[] XOR(byte[] hex1, byte[] hex2)
        {
            byte[] outPut = new byte[hex1.Length];
            for(int i = 0; i < hex1.Length; i++)
            {
                outPut[i] = (byte)(hex1[i] ^ hex2[i]);
            }
            return outPut;
        }

        /// <summary>
        /// Returns the 32-byte SHA-256 digest; the hasher is disposed after this single use.
        /// </summary>
        public static byte[] ComputeSha256(byte[] rawBytes)
        {
            using (SHA256 sha256 = SHA256.Create())
            {
                return sha256.ComputeHash(rawBytes);
            }
        }
        /// <summary>
        /// Returns the 20-byte SHA-1 digest.
        /// </summary>
        public static byte[] ComputeSha1(byte[] rawBytes)
        {
            return (new SHA1Managed()).ComputeHash(rawBytes);
        }

        public static byte[] EncryptAES128(byte[] plainText, byte[] key)
        {
            // ECB with zero padding: each 16-byte block is encrypted on its own, and a partial
            // last block is padded with zeros. The result is then cut back to the input length, so
            // a 20-byte input yields 32 bytes of ciphertext truncated to 20. Only block-aligned
            // input round-trips through DecryptAES128.
            var encryptor = Aes.Create();
            encryptor.Mode = CipherMode.ECB;
            encryptor.Padding = PaddingMode.Zeros;
            encryptor.KeySize = 128;
            encryptor.BlockSize = 128;
            // The key must be 16, 24 or 32 bytes long; Aes rejects other lengths with a
            // CryptographicException.
            encryptor.Key = key;

            byte[] encryptedBytes = encryptor.CreateEncryptor().TransformFinalBlock(plainText, 0, plainText.Length);
            byte[] encrypted = new byte[plainText.Length];
            Array.Copy(encryptedBytes, 0, encrypted, 0, plainText.Length);

            return encrypted;
        }

        public static byte[] DecryptAES128(byte[] cipherText, byte[] key)
        {
            // Inverse of EncryptAES128. Zero padding is not stripped on decryption, so trailing
            // zero bytes stay in the output, which always has cipherText.Length bytes; input that
            // isn't a multiple of 16 makes TransformFinalBlock throw.
            var encryptor = Aes.Create();
            encryptor.Mode = CipherMode.ECB;
            encryptor.Padding = PaddingMode.Zeros;
            encryptor.KeySize = 128;
            encryptor.BlockSize = 128;
            encryptor.Key = key;

            byte[] decryptedBytes = encryptor.CreateDecryptor().TransformFinalBlock(cipherText, 0, cipherText.Length);
            byte[] decrypted = new byte[cipherText.Length];
            Array.Copy(decryptedBytes, 0, decrypted, 0, cipherText.Length);

            return decrypted;
        }

        public static byte[] EncryptAES128_CBC(byte[] plainText, byte[] key)
        {
            // Like EncryptAES128, but each plaintext block is XORed with the previous ciphertext
            // block (the first with AES_IV) before encryption, so equal blocks at different
            // positions encrypt differently.
            var encryptor = Aes.Create();
            encryptor.Mode = CipherMode.CBC;
            encryptor.Padding = PaddingMode.Zeros;
            encryptor.KeySize = 128;
            encryptor.BlockSize = 128;
            encryptor.Key = key;
            encryptor.IV = AES_IV;

            byte[] encryptedBytes = encryptor.CreateEncryptor().TransformFinalBlock(plainText, 0, plainText.Length);
            byte[] encrypted = new byte[plainText.Length];
            Array.Copy(encryptedBytes, 0, encrypted, 0, plainText.Length);

            return encrypted;
        }

        public static byte[] DecryptAES128_CBC(byte[] cipherText, byte[] key)
        {
            // CBC inverse of EncryptAES128_CBC with the same AES_IV. IAP.LoadFWFile uses it for
            // the header and for each layer of its key unwrap.
            var encryptor = Aes.Create();
            encryptor.Mode = CipherMode.CBC;
            encryptor.Padding = PaddingMode.Zeros;
            encryptor.KeySize = 128;
            encryptor.BlockSize = 128;
            encryptor.Key = key;
            encryptor.IV = AES_IV;

            byte[] decryptedBytes = encryptor.CreateDecryptor().TransformFinalBlock(cipherText, 0, cipherText.Length);
            byte[] decrypted = new byte[cipherText.Length];
            Array.Copy(decryptedBytes, 0, decrypted, 0, cipherText.Length);

            return decrypted;
        }

        public static byte[] EncryptAES256(byte[] plainText, byte[] key)
        {
            // ECB like EncryptAES128, but with KeySize 256, so a 32-byte key is expected.
            var encryptor = Aes.Create();
            encryptor.Mode = CipherMode.ECB;
            encryptor.Padding = PaddingMode.Zeros;
            encryptor.KeySize = 256;
            encryptor.BlockSize = 128;
            encryptor.Key = key;

            byte[] encryptedBytes = encryptor.CreateEncryptor().TransformFinalBlock(plainText, 0, plainText.Length);
            byte[] encrypted = new byte[plainText.Length];
            Array.Copy(encryptedBytes, 0, encrypted, 0, plainText.Length);

            return encrypted;
        }

        public static byte[] DecryptAES256(byte[] cipherText, byte[] key)
        {
            // ECB inverse of EncryptAES256 for block-aligned data; the output keeps
            // cipherText.Length bytes with any padding zeros in place.
            var encryptor = Aes.Create();
            encryptor.Mode = CipherMode.ECB;
            encryptor.Padding = PaddingMode.Zeros;
            encryptor.KeySize = 128;
            encryptor.BlockSize = 128;
            encryptor.Key = key;

            byte[] decryptedBytes = encryptor.CreateDecryptor().TransformFinalBlock(cipherText, 0, cipherText.Length);
            byte[] decrypted = new byte[cipherText.Length];
            Array.Copy(decryptedBytes, 0, decrypted, 0, cipherText.Length);

            return decrypted;
        }

        public static byte[] EncryptAES256_CBC(byte[] plainText, byte[] key)
        {
            // CBC with a 256-bit key and the shared AES_IV; the output is trimmed to the input
            // length like the other helpers.
            var encryptor = Aes.Create();
            encryptor.Mode = CipherMode.CBC;
            encryptor.Padding = PaddingMode.Zeros;
            encryptor.KeySize = 256;
            encryptor.BlockSize = 128;
            encryptor.Key = key;
            encryptor.IV = AES_IV;

            byte[] encryptedBytes = encryptor.CreateEncryptor().TransformFinalBlock(plainText, 0, plainText.Length);
            byte[] encrypted = new byte[plainText.Length];
            Array.Copy(encryptedBytes, 0, encrypted, 0, plainText.Length);

            return encrypted;
        }

        public static byte[] DecryptAES256_CBC(byte[] cipherText, byte[] key)
        {
            // CBC inverse of EncryptAES256_CBC with the shared AES_IV; the output keeps
            // cipherText.Length bytes.
            var encryptor = Aes.Create();
            encryptor.Mode = CipherMode.CBC;
            encryptor.Padding = PaddingMode.Zeros;
            encryptor.KeySize = 128;
            encryptor.BlockSize = 128;
            encryptor.Key = key;
            encryptor.IV = AES_IV;

            byte[] decryptedBytes = encryptor.CreateDecryptor().TransformFinalBlock(cipherText, 0, cipherText.Length);
            byte[] decrypted = new byte[cipherText.Length];
            Array.Copy(decryptedBytes, 0, decrypted, 0, cipherText.Length);

            return decrypted;
        }

        public static void ECDH_GenerateKeyPair()
        {
            // Creates a fresh secp256r1 key pair and overwrites ECDH_PrivKey, ECDH_PubKeyX and
            // ECDH_PubKeyY. A peer holding the previous public key would no longer derive the same
            // secret.
            var ecP = Org.BouncyCastle.Asn1.X9.ECNamedCurveTable.GetByName("secp256r1");
            Org.BouncyCastle.Crypto.Parameters.ECDomainParameters ecDomainParams = new Org.BouncyCastle.Crypto.Parameters.ECDomainParameters(
                                                                                                                ecP.Curve,
                                                                                                                ecP.G,
                                                                                                                ecP.N,
                                                                                                                ecP.H,
                                                                                                                ecP.GetSeed());
            Org.BouncyCastle.Security.SecureRandom random = new Org.BouncyCastle.Security.SecureRandom();
            Org.BouncyCastle.Crypto.Parameters.ECKeyGenerationParameters ecKeyGenParams = new Org.BouncyCastle.Crypto.Parameters.ECKeyGenerationParameters(ecDomainParams, random);
            Org.BouncyCastle.Crypto.Generators.ECKeyPairGenerator keyPairGen = new Org.BouncyCastle.Crypto.Generators.ECKeyPairGenerator("ECDH");

            keyPairGen.Init(ecKeyGenParams);
            Org.BouncyCastle.Crypto.AsymmetricCipherKeyPair keyPair = keyPairGen.GenerateKeyPair();
            var privateKeyParams = keyPair.Private as Org.BouncyCastle.Crypto.Parameters.ECPrivateKeyParameters;
            var publicKeyParams = keyPair.Public as Org.BouncyCastle.Crypto.Parameters.ECPublicKeyParameters;

            // ToByteArrayUnsigned drops leading zero bytes, so the hex text can be shorter than 64
            // characters; parsing it as radix 16 still restores the same value.
            ECDH_PrivKey = EncryptUtil.ToHex(privateKeyParams.D.ToByteArrayUnsigned());
            // The two copies below assume the uncompressed 65-byte encoding: a prefix byte, then
            // 32-byte X, then 32-byte Y.
            byte[] tmpPublicKey = publicKeyParams.Q.GetEncoded();
            Array.Copy(tmpPublicKey, 1, ECDH_PubKeyX, 0, 32);
            Array.Copy(tmpPublicKey, 33, ECDH_PubKeyY, 0, 32);
        }

        /// <summary>
        /// Two lowercase hex digits per byte with no separator, e.g. {0x0A,0xFF} gives "0aff".
        /// </summary>
        private static string ToHex(byte[] data)
        {
            return string.Concat(data.Select(x => x.ToString("x2")));
        }

        /// <summary>
        /// Derives the shared secret from the stored private key and the peer's public point, given
        /// as big-endian X and Y byte arrays. Requires ECDH_GenerateKeyPair to have run first.
        /// Returns the X coordinate of the shared point as exactly 32 bytes when shorter values are
        /// padded.
        /// </summary>
        public static byte[] ECDH_CalculateShareSecret(byte[] otherPublicKeyX, byte[] otherPublicKeyY)
        {
            Org.BouncyCastle.Math.BigInteger privateKey = new Org.BouncyCastle.Math.BigInteger(ECDH_PrivKey, 16);
            var ecP = Org.BouncyCastle.Asn1.Sec.SecNamedCurves.GetByName("secp256r1");
            Org.BouncyCastle.Crypto.Parameters.ECDomainParameters ecDomainParams = new Org.BouncyCastle.Crypto.Parameters.ECDomainParameters(
                                                                                                                ecP.Curve,
                                                                                                                ecP.G,
                                                                                                                ecP.N,
                                                                                                                ecP.H,
                                                                                                                ecP.GetSeed());
            // Each byte array is turned into hex text and parsed as a positive big-endian integer,
            // so leading zero bytes don't change the value.
            Org.BouncyCastle.Math.BigInteger x = new Org.BouncyCastle.Math.BigInteger(BitConverter.ToString(otherPublicKeyX).Replace("-", ""), 16);
            Org.BouncyCastle.Math.BigInteger y = new Org.BouncyCastle.Math.BigInteger(BitConverter.ToString(otherPublicKeyY).Replace("-", ""), 16);
            Org.BouncyCastle.Crypto.Parameters.ECPublicKeyParameters publicKey = new Org.BouncyCastle.Crypto.Parameters.ECPublicKeyParameters(ecP.Curve.CreatePoint(x, y), ecDomainParams);
            Org.BouncyCastle.Crypto.Agreement.ECDHCBasicAgreement ecdh = new Org.BouncyCastle.Crypto.Agreement.ECDHCBasicAgreement();
            Org.BouncyCastle.Crypto.Parameters.ECPrivateKeyParameters privateKeyParams = new Org.BouncyCastle.Crypto.Parameters.ECPrivateKeyParameters(privateKey, ecDomainParams);
            ecdh.Init(privateKeyParams);
            // The agreement returns the shared X coordinate as an integer; ToByteArrayUnsigned
            // drops its leading zero bytes.
            byte[] secret = ecdh.CalculateAgreement(publicKey).ToByteArrayUnsigned();
            // Restores the fixed 32-byte width: a secret whose top byte is zero comes back as 31
            // bytes and is copied to offset 1 of a zeroed 32-byte buffer.
            if (secret.Length < 32)
            {
                byte[] paddedSecret = new byte[32];
                Array.Copy(secret, 0, paddedSecret, (32 - secret.Length), secret.Length);
                return paddedSecret;
            }

            return secret;
        }
    }
}
