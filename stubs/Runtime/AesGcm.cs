// Stands in for System.Security.Cryptography.AesGcm (absent on net48): AES-GCM by BouncyCastle's GcmBlockCipher.
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Engines;
using Org.BouncyCastle.Crypto.Modes;
using Org.BouncyCastle.Crypto.Parameters;

namespace System.Security.Cryptography;

internal sealed class AesGcm : IDisposable
{
    private readonly byte[] key;
    private readonly int tagSizeInBytes;

    /// <summary>
    /// Unlike the .NET class, which throws here for a key that is not 16, 24 or 32 bytes or for an
    /// unsupported tag size, this stub checks neither, so a bad key or tag size fails only at
    /// Encrypt or Decrypt.
    /// </summary>
    public AesGcm(byte[] key, int tagSizeInBytes)
    {
        this.key = (byte[])key.Clone();
        this.tagSizeInBytes = tagSizeInBytes;
    }

    public void Encrypt(ReadOnlySpan<byte> nonce, ReadOnlySpan<byte> plaintext, Span<byte> ciphertext, Span<byte> tag, ReadOnlySpan<byte> associatedData = default)
    {
        // GcmBlockCipher writes the ciphertext followed by the tag.
        byte[] output = Run(true, nonce, plaintext.ToArray(), associatedData);
        output.AsSpan(0, plaintext.Length).CopyTo(ciphertext);
        output.AsSpan(plaintext.Length).CopyTo(tag);
    }

    public void Decrypt(ReadOnlySpan<byte> nonce, ReadOnlySpan<byte> ciphertext, ReadOnlySpan<byte> tag, Span<byte> plaintext, ReadOnlySpan<byte> associatedData = default)
    {
        byte[] input = new byte[ciphertext.Length + tag.Length];
        ciphertext.CopyTo(input);
        tag.CopyTo(input.AsSpan(ciphertext.Length));
        byte[] output;
        try { output = Run(false, nonce, input, associatedData); }
        catch (InvalidCipherTextException) { throw new CryptographicException("The computed authentication tag did not match the input authentication tag."); }
        output.AsSpan().CopyTo(plaintext);
    }

    private byte[] Run(bool encrypt, ReadOnlySpan<byte> nonce, byte[] input, ReadOnlySpan<byte> associatedData)
    {
        var cipher = new GcmBlockCipher(new AesEngine());
        cipher.Init(encrypt, new AeadParameters(new KeyParameter(key), tagSizeInBytes * 8, nonce.ToArray(), associatedData.ToArray()));
        byte[] output = new byte[cipher.GetOutputSize(input.Length)];
        cipher.DoFinal(output, cipher.ProcessBytes(input, 0, input.Length, output, 0));
        return output;
    }

    public void Dispose() => Array.Clear(key, 0, key.Length);
}
