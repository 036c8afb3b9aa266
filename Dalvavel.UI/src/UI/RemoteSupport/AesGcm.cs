using System.Security.Cryptography;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Engines;
using Org.BouncyCastle.Crypto.Modes;
using Org.BouncyCastle.Crypto.Parameters;

namespace Dalvavel.UI.RemoteSupport;

/// <summary>
/// System.Security.Cryptography.AesGcm (.NET Core 3.0+), which net48 lacks, on BouncyCastle's
/// GcmBlockCipher with AesEngine: the same constructor and Encrypt/Decrypt argument order, the tag
/// kept apart from the ciphertext, and a wrong tag refused with CryptographicException.
/// </summary>
internal sealed class AesGcm : IDisposable
{
    private readonly byte[] _key;
    private readonly int _tagSize;

    public AesGcm(byte[] key, int tagSizeInBytes)
    {
        _key = (byte[])key.Clone();
        _tagSize = tagSizeInBytes;
    }

    public void Encrypt(ReadOnlySpan<byte> nonce, ReadOnlySpan<byte> plaintext, Span<byte> ciphertext, Span<byte> tag,
        ReadOnlySpan<byte> associatedData = default)
    {
        Check(plaintext.Length, ciphertext.Length, tag.Length);
        var gcm = Cipher(true, nonce, associatedData);
        // BouncyCastle 은 암호문 뒤에 태그를 붙여 내놓는다: 둘로 나눈다.
        var output = new byte[plaintext.Length + _tagSize];
        int n = gcm.ProcessBytes(plaintext.ToArray(), 0, plaintext.Length, output, 0);
        gcm.DoFinal(output, n);
        output.AsSpan(0, plaintext.Length).CopyTo(ciphertext);
        output.AsSpan(plaintext.Length, _tagSize).CopyTo(tag);
    }

    public void Decrypt(ReadOnlySpan<byte> nonce, ReadOnlySpan<byte> ciphertext, ReadOnlySpan<byte> tag, Span<byte> plaintext,
        ReadOnlySpan<byte> associatedData = default)
    {
        Check(plaintext.Length, ciphertext.Length, tag.Length);
        var gcm = Cipher(false, nonce, associatedData);
        var input = new byte[ciphertext.Length + _tagSize];
        ciphertext.CopyTo(input);
        tag.CopyTo(input.AsSpan(ciphertext.Length));
        var output = new byte[ciphertext.Length];
        try
        {
            int n = gcm.ProcessBytes(input, 0, input.Length, output, 0);
            gcm.DoFinal(output, n);
        }
        catch (InvalidCipherTextException)
        {
            // 태그가 맞지 않으면 평문을 내놓지 않는다.
            plaintext.Clear();
            throw new CryptographicException("The computed authentication tag did not match the input authentication tag.");
        }
        output.CopyTo(plaintext);
    }

    private void Check(int plainLength, int cipherLength, int tagLength)
    {
        if (plainLength != cipherLength) throw new ArgumentException("Plaintext and ciphertext must have the same length.");
        if (tagLength != _tagSize) throw new ArgumentException("The specified tag is not a valid size for this algorithm.");
    }

    private GcmBlockCipher Cipher(bool encrypt, ReadOnlySpan<byte> nonce, ReadOnlySpan<byte> associatedData)
    {
        var gcm = new GcmBlockCipher(new AesEngine());
        gcm.Init(encrypt, new AeadParameters(new KeyParameter(_key), _tagSize * 8, nonce.ToArray(), associatedData.ToArray()));
        return gcm;
    }

    public void Dispose() => Array.Clear(_key, 0, _key.Length);
}
