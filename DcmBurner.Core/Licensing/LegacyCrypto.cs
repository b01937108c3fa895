/*
 * Two symmetric schemes: a byte-wise XOR chain keyed by three 16-bit values, and a salted AES
 * format whose key is derived from a passphrase. Each encrypt method is the exact inverse of its
 * decrypt partner, so the two must change together.
 */
using System.Security.Cryptography;

namespace DcmBurner.Core.Licensing;

// Legacy formats. New code must not use these.
public static class LegacyCrypto
{
    public static readonly ushort[] SerialKey = { 0, 0, 0 };

    public static byte[] XorChainDecrypt(ReadOnlySpan<byte> input, ushort[] key)
    {
        ushort muls = key[0], adds = key[1], value = key[2];
        var output = new byte[input.Length];

        for (int i = 0; i < input.Length; i++)
        {
            output[i] = (byte)(input[i] ^ (value >> 8));
            // The state advances on the plaintext byte, just as the encrypt loop does, which keeps
            // both in step; e.g. value 0x1234 and plaintext 0x41 give cipher 0x41^0x12=0x53, and
            // the next state is (byte)(0x41+0x1234)=0x75 times muls plus adds, truncated to 16
            // bits.
            value = (ushort)((byte)(output[i] + value) * muls + adds);
        }
        return output;
    }

    public static byte[] XorChainEncrypt(ReadOnlySpan<byte> input, ushort[] key)
    {
        ushort muls = key[0], adds = key[1], value = key[2];
        var output = new byte[input.Length];

        for (int i = 0; i < input.Length; i++)
        {
            output[i] = (byte)(input[i] ^ (value >> 8));
            value = (ushort)((byte)(input[i] + value) * muls + adds);
        }
        return output;
    }

    public static byte[] DcpDecrypt(ReadOnlySpan<byte> file, ReadOnlySpan<byte> passphrase)
    {
        // The file layout is an 8-byte salt, a 16-byte IV, then the body; an empty body is allowed
        // and yields an empty result.
        if (file.Length < 8 + 16) throw new CryptographicException("File is too short.");

        var salt = file[..8];
        var iv = file.Slice(8, 16).ToArray();
        var body = file[24..];
        byte[] key = DeriveKey(salt, passphrase);

        using var aes = Aes.Create();
        aes.Key = key;
        aes.Mode = CipherMode.ECB;
        aes.Padding = PaddingMode.None;

        int whole = body.Length / 16 * 16;
        var plain = new byte[body.Length];
        var feedback = iv;

        // Full blocks are decrypted CBC-style: each raw AES output is XORed with the previous
        // ciphertext block, starting from the IV.
        for (int i = 0; i < whole; i += 16)
        {
            var block = body.Slice(i, 16).ToArray();
            byte[] dec = aes.DecryptEcb(block, PaddingMode.None);
            for (int j = 0; j < 16; j++) plain[i + j] = (byte)(dec[j] ^ feedback[j]);
            feedback = block;
        }
        // A trailing partial block is XORed with the encryption of the last ciphertext block (or
        // the IV), so a 20-byte body gives 16 CBC bytes plus 4 stream bytes and needs no padding.
        if (whole < body.Length)
        {
            byte[] tail = aes.EncryptEcb(feedback, PaddingMode.None);
            for (int j = 0; j < body.Length - whole; j++)
                plain[whole + j] = (byte)(body[whole + j] ^ tail[j]);
        }
        return plain;
    }

    public static byte[] DcpEncrypt(ReadOnlySpan<byte> plain, ReadOnlySpan<byte> passphrase,
                                    ReadOnlySpan<byte> salt, ReadOnlySpan<byte> iv)
    {
        byte[] key = DeriveKey(salt, passphrase);
        using var aes = Aes.Create();
        aes.Key = key;

        // The output length is 24 plus the plaintext length; salt must be 8 bytes and iv 16 for
        // DcpDecrypt to find them at the offsets it reads.
        var output = new byte[24 + plain.Length];
        salt.CopyTo(output);
        iv.CopyTo(output.AsSpan(8));

        var feedback = iv.ToArray();
        int whole = plain.Length / 16 * 16;

        for (int i = 0; i < whole; i += 16)
        {
            var mixed = new byte[16];
            for (int j = 0; j < 16; j++) mixed[j] = (byte)(plain[i + j] ^ feedback[j]);
            feedback = aes.EncryptEcb(mixed, PaddingMode.None);
            feedback.CopyTo(output, 24 + i);
        }
        if (whole < plain.Length)
        {
            byte[] tail = aes.EncryptEcb(feedback, PaddingMode.None);
            for (int j = 0; j < plain.Length - whole; j++)
                output[24 + whole + j] = (byte)(plain[whole + j] ^ tail[j]);
        }
        return output;
    }

    // SHA512(salt||passphrase)[0..32] is the key.
    private static byte[] DeriveKey(ReadOnlySpan<byte> salt, ReadOnlySpan<byte> passphrase)
    {
        var material = new byte[salt.Length + passphrase.Length];
        salt.CopyTo(material);
        passphrase.CopyTo(material.AsSpan(salt.Length));
        return SHA512.HashData(material)[..32];
    }
}
