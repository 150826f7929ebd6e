/*
 * Builds minisign keys and signatures inside the test with BouncyCastle and checks Minisign.Verify
 * against them. MinisignKey holds a random 8-byte key id and an Ed25519 secret. KeyLine and
 * PublicKey give the public key in the two forms Verify accepts, and Sign produces the four-line
 * signature text. Each test makes its own key and signs the shared Data. It then either expects
 * Verify to return or uses AssertRefused to expect an exception whose message names the reason for
 * the refusal.
 */
using System;
using System.Text;
using Org.BouncyCastle.Crypto.Digests;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;
using Org.BouncyCastle.Security;
using SelfUpdate;
using Xunit;

namespace ObdaTo.Tests
{
    // A minisign key pair: writes the .pub text and .minisig signatures.
    internal sealed class MinisignKey
    {
        /// <summary>
        /// Random per key and read again on every KeyLine and Sign call, so overwriting its bytes
        /// after construction changes the key id that later signatures carry.
        /// </summary>
        public readonly byte[] Id = new byte[8];
        private readonly Ed25519PrivateKeyParameters secret;

        public MinisignKey()
        {
            SecureRandom random = new SecureRandom();
            random.NextBytes(Id);
            Ed25519KeyPairGenerator generator = new Ed25519KeyPairGenerator();
            generator.Init(new Ed25519KeyGenerationParameters(random));
            secret = (Ed25519PrivateKeyParameters)generator.GenerateKeyPair().Private;
        }

        public string KeyLine
        {
            // Minisign public key layout: the two ASCII bytes Ed, the 8-byte id, then the 32-byte
            // Ed25519 public key, all base64 encoded as one line.
            get { return Convert.ToBase64String(Concat(Encoding.ASCII.GetBytes("Ed"), Id, secret.GeneratePublicKey().GetEncoded())); }
        }

        // As Updater.PublicKey holds it: the whole .pub file, base64-encoded.
        public string PublicKey
        {
            get { return Convert.ToBase64String(Encoding.UTF8.GetBytes("untrusted comment: minisign public key\n" + KeyLine + "\n")); }
        }

        public string Sign(byte[] data, bool prehashed, string trustedComment)
        {
            byte[] message = data;
            // Prehashed mode signs the 64-byte BLAKE2b-512 digest of the data and is marked by the
            // algorithm bytes ED instead of Ed; otherwise the raw data itself is signed.
            if (prehashed)
            {
                Blake2bDigest blake = new Blake2bDigest(512);
                blake.BlockUpdate(data, 0, data.Length);
                message = new byte[64];
                blake.DoFinal(message, 0);
            }
            byte[] sig = Ed25519(message);
            // The global signature covers the data signature followed by the trusted comment text,
            // which is what lets Verify detect an edited trusted comment.
            byte[] global = Ed25519(Concat(sig, Encoding.UTF8.GetBytes(trustedComment)));
            return "untrusted comment: signature from minisign secret key\n"
                + Convert.ToBase64String(Concat(Encoding.ASCII.GetBytes(prehashed ? "ED" : "Ed"), Id, sig)) + "\n"
                + "trusted comment: " + trustedComment + "\n"
                + Convert.ToBase64String(global) + "\n";
        }

        private byte[] Ed25519(byte[] message)
        {
            Ed25519Signer signer = new Ed25519Signer();
            signer.Init(true, secret);
            signer.BlockUpdate(message, 0, message.Length);
            return signer.GenerateSignature();
        }

        /// <summary>
        /// Makes one new array of the parts in order: the first pass sums the lengths, the second
        /// copies each part at the running offset.
        /// </summary>
        private static byte[] Concat(params byte[][] parts)
        {
            int length = 0;
            foreach (byte[] p in parts) length += p.Length;
            byte[] all = new byte[length];
            int at = 0;
            foreach (byte[] p in parts) { Array.Copy(p, 0, all, at, p.Length); at += p.Length; }
            return all;
        }
    }

    // Minisign.Verify against signatures made here the way minisign makes
    // them, with a fresh key per test.
    public class MinisignTests
    {
        private static readonly byte[] Data = Encoding.UTF8.GetBytes("the bytes of a release");

        private static void AssertRefused(string message, byte[] data, string signature, string publicKey)
        {
            // ThrowsAny accepts any exception type, so only the message substring tells one
            // refusal from another.
            Exception ex = Assert.ThrowsAny<Exception>(() => Minisign.Verify(data, signature, publicKey));
            Assert.Contains(message, ex.Message);
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void GenuineSignaturePassesWithEitherKeyForm(bool prehashed)
        {
            MinisignKey key = new MinisignKey();
            string signature = key.Sign(Data, prehashed, "timestamp:1700000000\tfile:ObdaTo.exe");
            // Verify takes either the base64 of the whole .pub file or the bare key line.
            Minisign.Verify(Data, signature, key.PublicKey);
            Minisign.Verify(Data, signature, key.KeyLine);
            // Stored trimmed and with Windows line ends, as a staged .sig may be.
            Minisign.Verify(Data, signature.Trim().Replace("\n", "\r\n"), key.PublicKey);
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void TamperingIsRefused(bool prehashed)
        {
            MinisignKey key = new MinisignKey();
            string signature = key.Sign(Data, prehashed, "timestamp:1700000000");

            byte[] altered = (byte[])Data.Clone();
            // Flipping one bit of the fourth byte leaves the signature text intact, so only the
            // data check can fail.
            altered[3] ^= 1;
            AssertRefused("signature does not match", altered, signature, key.PublicKey);
            AssertRefused("trusted comment was altered", Data,
                signature.Replace("timestamp:1700000000", "timestamp:1800000000"), key.PublicKey);
            // Half of the text ends partway through the lines, which Verify refuses as malformed
            // before any signature check.
            AssertRefused("malformed signature", Data, signature.Substring(0, signature.Length / 2), key.PublicKey);
        }

        [Fact]
        public void AnotherKeyIsRefused()
        {
            MinisignKey trusted = new MinisignKey();
            MinisignKey other = new MinisignKey();
            // The signature carries the other key's id, so Verify refuses on the id mismatch.
            AssertRefused("signed with another key", Data, other.Sign(Data, true, "c"), trusted.PublicKey);
            // A forged key id does not help: the signature itself still fails.
            Array.Copy(trusted.Id, other.Id, 8);
            // Id is readonly only as a reference, so its bytes can be overwritten; this Sign then
            // carries the trusted id with the other key's Ed25519 signature.
            AssertRefused("signature does not match", Data, other.Sign(Data, true, "c"), trusted.PublicKey);
        }
    }
}
