/*
 * Checks EncryptUtil's ECDH and AES helpers against BouncyCastle. The first test makes a peer key
 * pair on secp256r1 and passes its X and Y to ECDH_CalculateShareSecret after
 * ECDH_GenerateKeyPair. It expects the secret the peer computes from EncryptUtil's public X and Y,
 * padded to 32 bytes. The second test expects each AES-128 and AES-256 pair, plain and CBC, to
 * change a 48-byte text and restore it.
 */
using System;
using System.Linq;
using Org.BouncyCastle.Asn1.X9;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Agreement;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Security;
using Xunit;

namespace SWriter.Tests
{
    public class EncryptUtilTests
    {
        [Fact]
        public void SharedSecretAgreesWithThePeer()
        {
            X9ECParameters curve = ECNamedCurveTable.GetByName("secp256r1");
            ECDomainParameters domain = new ECDomainParameters(curve.Curve, curve.G, curve.N, curve.H);
            ECKeyPairGenerator generator = new ECKeyPairGenerator();
            generator.Init(new ECKeyGenerationParameters(domain, new SecureRandom()));
            AsymmetricCipherKeyPair peer = generator.GenerateKeyPair();
            // The slices below treat this as an uncompressed point, 04 then 32 bytes of X and 32
            // of Y: Skip(1).Take(32) is X and Skip(33) is Y.
            byte[] peerPublic = ((ECPublicKeyParameters)peer.Public).Q.GetEncoded();

            // Makes EncryptUtil's own key pair; its ECDH_PubKeyX and ECDH_PubKeyY are read further
            // down.
            EncryptUtil.ECDH_GenerateKeyPair();
            byte[] secret = EncryptUtil.ECDH_CalculateShareSecret(peerPublic.Skip(1).Take(32).ToArray(), peerPublic.Skip(33).ToArray());

            ECDHBasicAgreement agreement = new ECDHBasicAgreement();
            agreement.Init(peer.Private);
            // Rebuilds EncryptUtil's public point in the same 04 X Y form so that DecodePoint
            // accepts it.
            byte[] ours = new byte[] { 0x04 }.Concat(EncryptUtil.ECDH_PubKeyX).Concat(EncryptUtil.ECDH_PubKeyY).ToArray();
            // ToByteArrayUnsigned drops leading zero bytes, so a secret starting with 00 comes out
            // at 31 bytes and gets one zero back in the next assertion.
            byte[] expected = agreement.CalculateAgreement(new ECPublicKeyParameters(curve.Curve.DecodePoint(ours), domain)).ToByteArrayUnsigned();
            Assert.Equal(new byte[32 - expected.Length].Concat(expected).ToArray(), secret);
        }

        [Fact]
        public void AesHelpersInvertEachOther()
        {
            // 48 bytes, three whole 16-byte AES blocks.
            byte[] text = Enumerable.Range(0, 48).Select(i => (byte)i).ToArray();
            byte[] key16 = Enumerable.Range(100, 16).Select(i => (byte)i).ToArray();
            byte[] key32 = Enumerable.Range(100, 32).Select(i => (byte)i).ToArray();
            var pairs = new (Func<byte[], byte[], byte[]> encrypt, Func<byte[], byte[], byte[]> decrypt, byte[] key)[]
            {
                (EncryptUtil.EncryptAES128, EncryptUtil.DecryptAES128, key16),
                (EncryptUtil.EncryptAES128_CBC, EncryptUtil.DecryptAES128_CBC, key16),
                (EncryptUtil.EncryptAES256, EncryptUtil.DecryptAES256, key32),
                (EncryptUtil.EncryptAES256_CBC, EncryptUtil.DecryptAES256_CBC, key32),
            };
            foreach (var pair in pairs)
            {
                // Guards against an encrypt that hands back its input, which the round trip alone
                // would not catch.
                Assert.NotEqual(text, pair.encrypt(text, pair.key));
                Assert.Equal(text, pair.decrypt(pair.encrypt(text, pair.key), pair.key));
            }
        }
    }
}
