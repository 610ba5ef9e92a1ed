// Stand-in for DidiSoft.Pgp's PGPLib: ASCII-armoured OpenPGP string encryption with a password or a
// public key, and signature verification of a string, done by BouncyCastle's OpenPGP.
using System.Text;
using Org.BouncyCastle.Bcpg;
using Org.BouncyCastle.Bcpg.OpenPgp;
using Org.BouncyCastle.Security;

namespace DidiSoft.Pgp
{
    public class PGPLib
    {
        private static readonly SecureRandom Random = new SecureRandom();

        /// <summary>Encrypts the text with a password (AES-256, integrity protected), armoured.</summary>
        public string EncryptStringPBE(string stringToEncrypt, string password)
        {
            // In this stub, the cipher (AES-256), the compression (Zip) and the hash (SHA-256) are
            // fixed; DidiSoft's PGPLib lets them be chosen through its Cypher, Compression and
            // Hash properties.
            var generator = new PgpEncryptedDataGenerator(SymmetricKeyAlgorithmTag.Aes256, true, Random);
            generator.AddMethodUtf8(password.ToCharArray(), HashAlgorithmTag.Sha256);
            return Encrypt(stringToEncrypt, generator);
        }

        public string DecryptStringPBE(string encryptedString, string password)
        {
            foreach (var data in ReadEncryptedData(encryptedString).GetEncryptedDataObjects())
            {
                if (data is PgpPbeEncryptedData pbe)
                {
                    using var clear = pbe.GetDataStreamUtf8(password.ToCharArray());
                    var text = ReadLiteral(new PgpObjectFactory(clear), out _, out _);
                    if (pbe.IsIntegrityProtected() && !pbe.Verify())
                    {
                        throw new PgpException("Integrity check of the encrypted data failed.");
                    }
                    return text;
                }
            }
            throw new PgpException("The message is not password-encrypted.");
        }

        /// <summary>Encrypts the text to the first encryption key of an armoured public key ring.</summary>
        public string EncryptString(string stringToEncrypt, string publicKey)
        {
            var key = ReadPublicKeys(publicKey).GetKeyRings().Cast<PgpPublicKeyRing>()
                .SelectMany(ring => ring.GetPublicKeys()).FirstOrDefault(k => k.IsEncryptionKey)
                ?? throw new PgpException("The public key holds no encryption key.");
            var generator = new PgpEncryptedDataGenerator(SymmetricKeyAlgorithmTag.Aes256, true, Random);
            generator.AddMethod(key);
            return Encrypt(stringToEncrypt, generator);
        }

        /// <summary>
        /// Reads a signed (optionally compressed) message and gives its text; true only when a
        /// signature in it verifies against a key of the given public key ring.
        /// </summary>
        public bool VerifyString(string signedString, string publicKey, out string plainText)
        {
            var keys = ReadPublicKeys(publicKey);
            using var input = PgpUtilities.GetDecoderStream(new MemoryStream(Encoding.UTF8.GetBytes(signedString)));
            plainText = ReadLiteral(new PgpObjectFactory(input), out var onePass, out var signatures);
            var data = Encoding.UTF8.GetBytes(plainText);
            if (onePass != null)
            {
                var key = keys.GetPublicKey(onePass.KeyId);
                if (key == null || signatures == null || signatures.Count == 0) return false;
                onePass.InitVerify(key);
                onePass.Update(data);
                return onePass.Verify(signatures[signatures.Count - 1]);
            }
            if (signatures == null) return false;
            for (var i = 0; i < signatures.Count; i++)
            {
                var signature = signatures[i];
                var key = keys.GetPublicKey(signature.KeyId);
                if (key == null) continue;
                signature.InitVerify(key);
                signature.Update(data);
                if (signature.Verify()) return true;
            }
            return false;
        }

        private static string Encrypt(string text, PgpEncryptedDataGenerator generator)
        {
            var bytes = Encoding.UTF8.GetBytes(text);
            var output = new MemoryStream();
            using (var armored = new ArmoredOutputStream(output))
            using (var encrypted = generator.Open(armored, new byte[1 << 16]))
            {
                var compressor = new PgpCompressedDataGenerator(CompressionAlgorithmTag.Zip);
                using (var compressed = compressor.Open(encrypted))
                {
                    var literal = new PgpLiteralDataGenerator();
                    using var literalStream = literal.Open(compressed, PgpLiteralData.Binary, PgpLiteralData.Console, bytes.Length, DateTime.UtcNow);
                    literalStream.Write(bytes, 0, bytes.Length);
                }
            }
            return Encoding.ASCII.GetString(output.ToArray());
        }

        private static PgpEncryptedDataList ReadEncryptedData(string armored)
        {
            var input = PgpUtilities.GetDecoderStream(new MemoryStream(Encoding.ASCII.GetBytes(armored)));
            var factory = new PgpObjectFactory(input);
            PgpObject obj;
            while ((obj = factory.NextPgpObject()) != null)
            {
                if (obj is PgpEncryptedDataList list) return list;
            }
            throw new PgpException("The text holds no encrypted PGP message.");
        }

        /// <summary>Walks compressed, signature and literal packets and returns the literal text.</summary>
        private static string ReadLiteral(PgpObjectFactory factory, out PgpOnePassSignature onePass, out PgpSignatureList signatures)
        {
            onePass = null;
            signatures = null;
            string text = null;
            PgpObject obj;
            while ((obj = factory.NextPgpObject()) != null)
            {
                switch (obj)
                {
                    case PgpCompressedData compressed:
                        factory = new PgpObjectFactory(compressed.GetDataStream());
                        break;
                    case PgpOnePassSignatureList list:
                        onePass = list[0];
                        break;
                    case PgpSignatureList list:
                        signatures = list;
                        break;
                    case PgpLiteralData literal:
                        using (var reader = new StreamReader(literal.GetInputStream(), Encoding.UTF8))
                        {
                            text = reader.ReadToEnd();
                        }
                        break;
                    case PgpEncryptedDataList:
                        throw new PgpException("The message is encrypted, not only signed.");
                }
            }
            return text ?? throw new PgpException("The message holds no literal data.");
        }

        private static PgpPublicKeyRingBundle ReadPublicKeys(string armoredKey)
        {
            if (string.IsNullOrEmpty(armoredKey)) throw new PgpException("No public key was given.");
            using var input = PgpUtilities.GetDecoderStream(new MemoryStream(Encoding.ASCII.GetBytes(armoredKey)));
            return new PgpPublicKeyRingBundle(input);
        }
    }
}
