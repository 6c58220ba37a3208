/*
 * Wraps AES in ECB mode without padding. Each Encrypt or Decrypt call builds a fresh cipher,
 * transforms the whole input in one TransformFinalBlock call and disposes it. Test checks one
 * round trip.
 */
using System.Security.Cryptography;
using System.Text;

namespace DrasaRio.Services;

public class SecurityCryptography
{
    public static Aes CreateCipher()
    {
        Aes cipher = Aes.Create();
        // The transform uses whatever key is passed to Encrypt or Decrypt, so that key's length
        // decides the key size, not this setting.
        cipher.KeySize = 256;

        // NOTE: ECB mode is beyond insecure and should not be used to encrypt anything
        // this is used here just to sync with NetBeans ceated java encoder
        cipher.Mode = CipherMode.ECB; 

        // Without padding, the input must be a whole number of 16-byte blocks, or the transform
        // throws.
        cipher.Padding = PaddingMode.None;
        cipher.IV = new byte[128 / 8];

        return cipher;
    }

    public static byte[] Encrypt(byte[] key, byte[] input)
    {
        byte[] encrypted = null;
        using (Aes cipher = CreateCipher())
        {
            using (ICryptoTransform encryptor = cipher.CreateEncryptor(key, new byte[128 / 8]))
            {
                encrypted = encryptor.TransformFinalBlock(input, 0, input.Length);
            }
        }

        return encrypted;
    }

    public static byte[] Decrypt(byte[] key, byte[] input)
    {
        byte[] decrypted = null;
        using (Aes cipher = CreateCipher())
        {
            using (ICryptoTransform decryptor = cipher.CreateDecryptor(key, new byte[128 / 8]))
            {
                decrypted = decryptor.TransformFinalBlock(input, 0, input.Length);
            }
        }

        return decrypted;
    }

    public static bool Test()
    {
        // The message is 16 ASCII characters, exactly one block, which the unpadded cipher
        // requires.
        string message = "random message12";
        var encrypted = Encrypt(Encoding.UTF8.GetBytes("random16bytesKey"), Encoding.UTF8.GetBytes(message));
        var decrypted = Encoding.UTF8.GetString(Decrypt(Encoding.UTF8.GetBytes("random16bytesKey"), encrypted));

        return message.Equals(decrypted);
    }
}
