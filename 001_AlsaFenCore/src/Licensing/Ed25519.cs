/*
 * Implements Ed25519 signing and verification with BigInteger arithmetic modulo 2^255 - 19. Verify
 * splits a 64-byte signature into an encoded point R and a scalar s, and decodes R and the public
 * key A. It hashes R, A and the message into k, and accepts only when sB and R + kA encode to the
 * same 32 bytes. Sign expands a 32-byte seed with SHA-512 into a clamped scalar and a prefix,
 * derives its nonce from the prefix and the message, and emits R followed by s. Points stay in
 * extended coordinates until Encode divides by Z.
 */
using System.Numerics;
using System.Security.Cryptography;

namespace AlsaFen.Core.Licensing;

/// <summary>
/// Minimal Ed25519 verify/sign per RFC 8032, implemented with arbitrary-precision
/// integers on the twisted Edwards curve (a = -1, extended coordinates).
/// Public entry points only accept fixed-size 32-byte/64-byte inputs.
/// </summary>
public static class Ed25519
{
    /// <summary>
    /// Also serves as the length of the seed, of the R half of a signature and of an encoded
    /// scalar.
    /// </summary>
    public const int PublicKeySize = 32;
    public const int SignatureSize = 64;

private static readonly BigInteger P = BigInteger.Pow(2, 255) - 19; // field modulus
    private static readonly BigInteger L = BigInteger.Pow(2, 252) + BigInteger.Parse("27742317777372353535851937790883648493"); // group order

    // Twisted Edwards curve (RFC 8032 Ed25519): a = -1, d = -121665/121666 (mod p).
    private static readonly BigInteger D = Mod(-121665L * Inverse(121666));
    /// <summary>
    /// This value squares to -1 mod P; RecoverX multiplies by it when the first square-root
    /// candidate is off by that factor.
    /// </summary>
    private static readonly BigInteger I = BigInteger.ModPow(2, (P - 1) / 4, P);

    private static readonly Point Base = DecodeBasePoint();

    public static bool Verify(ReadOnlySpan<byte> message, ReadOnlySpan<byte> signature, ReadOnlySpan<byte> publicKey)
    {
        if (signature.Length != SignatureSize || publicKey.Length != PublicKeySize)
            return false;

        // The upper 32 bytes are s, little-endian; requiring s < L rejects a second encoding of
        // the same signature formed by adding L.
        var s = Unsigned(signature[PublicKeySize..]);
        if (s >= L)
            return false;

        var a = Decode(publicKey);
        var r = Decode(signature[..PublicKeySize]);
        if (a is null || r is null)
            return false;

        var k = HashScalar(signature[..PublicKeySize], publicKey, message);
        var left = Multiply(Base, s);
        var right = Add(r.Value, Multiply(a.Value, k));
        // Both sides go through Encode, so points with different Z but the same affine value
        // compare equal.
        return Encode(left).AsSpan().SequenceEqual(Encode(right));
    }

    internal static byte[] PublicKeyFromSeed(ReadOnlySpan<byte> seed)
    {
        // The prefix half of the expansion is only needed for signing and is discarded here.
        var (scalar, _) = ExpandSeed(seed);
        return Encode(Multiply(Base, scalar));
    }

    internal static byte[] Sign(ReadOnlySpan<byte> message, ReadOnlySpan<byte> seed)
    {
        var (scalar, prefix) = ExpandSeed(seed);
        var publicKey = Encode(Multiply(Base, scalar));
        // Passing default gives an empty span, so the nonce hash covers only prefix || message.
        var r = HashScalar(prefix, default, message);
        var encodedR = Encode(Multiply(Base, r));
        var k = HashScalar(encodedR, publicKey, message);
        // For example, r = 5, k = 3, scalar = 2 gives s = 11 mod L, which stays below L and so
        // passes Verify's range check.
        var s = Mod(r + k * scalar, L);

        var signature = new byte[SignatureSize];
        encodedR.CopyTo(signature, 0);
        EncodeScalar(s).CopyTo(signature, PublicKeySize);
        return signature;
    }

    private static (BigInteger Scalar, byte[] Prefix) ExpandSeed(ReadOnlySpan<byte> seed)
    {
        if (seed.Length != PublicKeySize)
            throw new ArgumentException("Ed25519 seed must be 32 bytes.", nameof(seed));

        var hash = SHA512.HashData(seed);
        // Clearing the low three bits makes the scalar a multiple of 8; the next two lines clear
        // bit 255 and set bit 254.
        hash[0] &= 0xf8;
        hash[31] &= 0x3f;
        hash[31] |= 0x40;
        // The first 32 bytes become the scalar and the last 32 bytes the prefix used for nonces.
        return (Unsigned(hash.AsSpan(0, PublicKeySize)), hash[PublicKeySize..]);
    }

    private static BigInteger HashScalar(ReadOnlySpan<byte> first, ReadOnlySpan<byte> second, ReadOnlySpan<byte> message)
    {
        var buffer = new byte[first.Length + second.Length + message.Length];
        first.CopyTo(buffer);
        second.CopyTo(buffer.AsSpan(first.Length));
        message.CopyTo(buffer.AsSpan(first.Length + second.Length));
        // The 64-byte digest is read as a little-endian integer and reduced mod L, so the result
        // is always in [0, L).
        return Mod(Unsigned(SHA512.HashData(buffer)), L);
    }

private static Point DecodeBasePoint()
    {
        // y = 4/5 with an even x defines the base point B.
        var y = Mod(4 * Inverse(5));
        var x = RecoverX(y, 0) ?? throw new InvalidOperationException("Ed25519 base point");
        return new Point(x, y, BigInteger.One, Mod(x * y));
    }

    private static BigInteger? RecoverX(BigInteger y, int sign)
    {
        var y2 = Mod(y * y);
        var numerator = Mod(y2 - 1);
        var denominator = Mod(D * y2 + 1);
        // Solves x^2 = (y^2 - 1) / (d*y^2 + 1); a zero root is valid only with sign 0, because -0
        // has no odd form.
        var candidate = Mod(numerator * Inverse(denominator));
        if (candidate.IsZero)
            return sign == 0 ? BigInteger.Zero : null;

        // Since P ≡ 5 mod 8, this power yields a square root of candidate or that root divided by
        // I; the following lines check which case holds.
        var x = BigInteger.ModPow(candidate, (P + 3) / 8, P);
        if (Mod(x * x - candidate) != 0)
            x = Mod(x * I);
        // Still not a root means no x exists for this y, so the encoding is rejected.
        if (Mod(x * x - candidate) != 0)
            return null;
        // sign is the wanted low bit of x; negating mod P flips parity because P is odd.
        if ((x & 1) != sign)
            x = Mod(-x);
        return x;
    }

    private static Point? Decode(ReadOnlySpan<byte> encoded)
    {
        // Copied so clearing the sign bit does not alter the caller's buffer.
        var bytes = encoded.ToArray();
        var sign = bytes[31] >> 7;
        bytes[31] &= 0x7f; // clear the sign bit: remaining bits are y in little-endian
        var y = Unsigned(bytes);
        // A y of P or more is a non-canonical encoding and is refused.
        if (y >= P)
            return null;
        var x = RecoverX(y, sign);
        return x is null ? null : new Point(x.Value, y, BigInteger.One, Mod(x.Value * y));
    }

    private static byte[] Encode(Point p)
    {
        // Converts to affine x = X/Z and y = Y/Z; y < P < 2^255 leaves the top bit free to carry
        // x's parity.
        var inverseZ = Inverse(p.Z);
        var x = Mod(p.X * inverseZ);
        var bytes = EncodeScalar(Mod(p.Y * inverseZ));
        if ((x & 1) == 1)
            bytes[31] |= 0x80;
        return bytes;
    }

    private static byte[] EncodeScalar(BigInteger v)
    {
        var bytes = new byte[PublicKeySize];
        v.TryWriteBytes(bytes, out _, isUnsigned: true, isBigEndian: false);
        return bytes;
    }

    // Extended-coordinates unified addition (a = -1).
    private static Point Add(Point a, Point b)
    {
        // Inputs are in extended form with T = XY/Z; intermediate E to H are left unreduced
        // because each product below is reduced.
        var A = Mod((a.Y - a.X) * (b.Y - b.X));
        var B = Mod((a.Y + a.X) * (b.Y + b.X));
        var C = Mod(2 * a.T * b.T * D);
        var Z2 = Mod(2 * a.Z * b.Z);
        var E = B - A;
        var F = Z2 - C;
        var G = Z2 + C;
        var H = B + A;
        return new Point(Mod(E * F), Mod(G * H), Mod(F * G), Mod(E * H));
    }

    private static Point Multiply(Point p, BigInteger scalar)
    {
        // Starts from the identity (0, 1, 1, 0); a zero scalar returns it unchanged.
        var result = new Point(BigInteger.Zero, BigInteger.One, BigInteger.One, BigInteger.Zero);
        // Double-and-add from the low bit: for scalar 5 (binary 101), p is added, then 2p is
        // skipped, then 4p is added, giving 5p.
        for (var addend = p; scalar > 0; scalar >>= 1)
        {
            if (!scalar.IsEven)
                result = Add(result, addend);
            addend = Add(addend, addend);
        }
        return result;
    }

    private static BigInteger Unsigned(ReadOnlySpan<byte> littleEndian)
        => new(littleEndian, isUnsigned: true, isBigEndian: false);

    // Negative inputs map into [0, m); the plain remainder operator is sign-preserving.
    private static BigInteger Mod(BigInteger v)
        => Mod(v, P);

    private static BigInteger Mod(BigInteger v, BigInteger m)
    {
        var r = BigInteger.Remainder(v, m);
        // Example: Mod(-3, 7) has remainder -3, plus 7 gives 4.
        return r.Sign < 0 ? r + m : r;
    }

    // p is prime, so Fermat's little theorem gives v^(p-2) = v^(-1) without a
    // separate extended-Euclidean inverse.
    private static BigInteger Inverse(BigInteger v)
        => BigInteger.ModPow(Mod(v), P - 2, P);

    /// <summary>
    /// X, Y, Z, T hold affine x = X/Z, y = Y/Z and T = XY/Z; Decode and DecodeBasePoint build them
    /// with Z = 1.
    /// </summary>
    private readonly record struct Point(BigInteger X, BigInteger Y, BigInteger Z, BigInteger T);
}
