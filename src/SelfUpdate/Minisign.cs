using System;
using System.Text;
using Org.BouncyCastle.Crypto.Digests;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;

namespace SelfUpdate
{
    // Checks minisign signatures (Ed25519, plain or BLAKE2b-prehashed) with
    // nothing but the .minisig text and the public key. Every mismatch
    // throws, so a caller that gets past Verify holds genuine bytes.
    internal static class Minisign
    {
        private const string UntrustedPrefix = "untrusted comment:";
        private const string TrustedPrefix = "trusted comment: ";

        // "Ed" or "ED" (2 bytes), key id (8), then the 32-byte key or the 64-byte signature.
        private const int KeyLength = 2 + 8 + 32;
        private const int SignatureLength = 2 + 8 + 64;

        public static void Verify(byte[] data, string signature, string publicKey)
        {
            if (data == null) throw new ArgumentNullException("data");
            byte[] key = ParseKey(publicKey);

            // Line by line as minisign writes it: untrusted comment, signature,
            // trusted comment, global signature. Only the line ends are trimmed:
            // the trusted comment is signed exactly as written.
            string[] lines = (signature ?? "").Split('\n');
            for (int i = 0; i < lines.Length; i++) lines[i] = lines[i].TrimEnd('\r');
            if (lines.Length < 4 || !lines[0].StartsWith(UntrustedPrefix, StringComparison.Ordinal)
                || !lines[2].StartsWith(TrustedPrefix, StringComparison.Ordinal))
                throw new Exception("malformed signature");
            for (int i = 4; i < lines.Length; i++)
                if (lines[i].Trim().Length > 0) throw new Exception("malformed signature");
            byte[] sig = Base64(lines[1]);
            byte[] global = Base64(lines[3]);
            if (sig == null || sig.Length != SignatureLength || global == null || global.Length != 64)
                throw new Exception("malformed signature");

            bool prehashed;
            if (sig[0] == 'E' && sig[1] == 'd') prehashed = false;
            else if (sig[0] == 'E' && sig[1] == 'D') prehashed = true;
            else throw new Exception("unsupported signature algorithm");

            // The key id comes first: a signature by another key deserves that
            // message rather than a plain mismatch.
            for (int i = 2; i < 10; i++)
                if (sig[i] != key[i]) throw new Exception("signed with another key");

            Ed25519PublicKeyParameters pk = new Ed25519PublicKeyParameters(key, 10);
            byte[] sigBytes = new byte[64];
            Array.Copy(sig, 10, sigBytes, 0, 64);

            // Prehashed signatures cover the BLAKE2b-512 of the data, which lets
            // minisign sign large files without holding them in memory.
            byte[] message = data;
            if (prehashed)
            {
                Blake2bDigest blake = new Blake2bDigest(512);
                blake.BlockUpdate(data, 0, data.Length);
                message = new byte[64];
                blake.DoFinal(message, 0);
            }
            if (!Ed25519(pk, message, sigBytes)) throw new Exception("signature does not match");

            // The global signature binds the trusted comment to this very
            // signature, so neither can be swapped on its own.
            byte[] comment = Encoding.UTF8.GetBytes(lines[2].Substring(TrustedPrefix.Length));
            byte[] bound = new byte[64 + comment.Length];
            Array.Copy(sigBytes, 0, bound, 0, 64);
            Array.Copy(comment, 0, bound, 64, comment.Length);
            if (!Ed25519(pk, bound, global)) throw new Exception("trusted comment was altered");
        }

        // Accepts the key line of a .pub file ("RW..."), the whole .pub text,
        // or that text base64-encoded once more (as Updater.PublicKey holds it,
        // so it fits on one line of source).
        private static byte[] ParseKey(string publicKey)
        {
            string text = (publicKey ?? "").Trim();
            byte[] raw = Base64(text);
            if (IsKey(raw)) return raw;
            if (raw != null) text = Encoding.UTF8.GetString(raw);
            foreach (string line in text.Split('\n'))
            {
                string l = line.Trim();
                if (l.Length == 0 || l.StartsWith(UntrustedPrefix, StringComparison.Ordinal)) continue;
                // The first line that is no comment must be the key; anything else is not a key file.
                raw = Base64(l);
                if (IsKey(raw)) return raw;
                break;
            }
            throw new Exception("malformed public key");
        }

        private static bool IsKey(byte[] raw)
        {
            return raw != null && raw.Length == KeyLength && raw[0] == 'E' && raw[1] == 'd';
        }

        private static byte[] Base64(string s)
        {
            // Malformed input yields null, so every caller reports it in its own words.
            try { return Convert.FromBase64String(s.Trim()); }
            catch (FormatException) { return null; }
        }

        private static bool Ed25519(Ed25519PublicKeyParameters pk, byte[] message, byte[] signature)
        {
            Ed25519Signer verifier = new Ed25519Signer();
            verifier.Init(false, pk);
            verifier.BlockUpdate(message, 0, message.Length);
            return verifier.VerifySignature(signature);
        }
    }
}
