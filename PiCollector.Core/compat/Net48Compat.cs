/*
 * Fills, for the net48 builds of the Core and the App only, the BCL members that .NET Framework
 * 4.8 lacks and the shared source calls, so that source stays as it is written for current .NET.
 */
#if NETFRAMEWORK
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace System;

internal static class Net48Compat
{
    private static readonly Random SharedRandom = new();

    extension(double)
    {
        public static bool IsFinite(double value) => !double.IsNaN(value) && !double.IsInfinity(value);
    }

    extension(char)
    {
        public static bool IsAsciiLetterOrDigit(char value) => value < 128 && char.IsLetterOrDigit(value);
    }

    extension(string text)
    {
        public bool StartsWith(char value) => text.Length > 0 && text[0] == value;

        public static string Join(char separator, IEnumerable<string?> values) => string.Join(separator.ToString(), values);
    }

    extension(File)
    {
        public static void Move(string source, string destination, bool overwrite)
        {
            if (overwrite && File.Exists(destination)) File.Replace(source, destination, null);
            else File.Move(source, destination);
        }
    }

    extension(Random)
    {
        public static Random Shared => SharedRandom;
    }

    extension(SHA256)
    {
        public static byte[] HashData(byte[] data)
        {
            using var sha = SHA256.Create();
            return sha.ComputeHash(data);
        }
    }

    extension(PublicKey key)
    {
        /// <summary>
        /// DER SubjectPublicKeyInfo: SEQUENCE { SEQUENCE { algorithm OID, parameters }, BIT STRING key }.
        /// </summary>
        public byte[] ExportSubjectPublicKeyInfo()
        {
            var parameters = key.EncodedParameters.RawData;
            var algorithm = Der(0x30, [.. CryptoConfig.EncodeOID(key.Oid.Value), .. parameters.Length == 0 ? [0x05, 0x00] : parameters]);
            return Der(0x30, [.. algorithm, .. Der(0x03, [0, .. key.EncodedKeyValue.RawData])]);
        }
    }

    extension(HttpContent content)
    {
        public Task<string> ReadAsStringAsync(CancellationToken cancel)
        {
            cancel.ThrowIfCancellationRequested();
            return content.ReadAsStringAsync();
        }
    }

    extension(Convert)
    {
        public static string ToHexString(byte[] data) => BitConverter.ToString(data).Replace("-", "");
    }

    extension(RandomNumberGenerator)
    {
        public static byte[] GetBytes(int count)
        {
            var data = new byte[count];
            using var random = RandomNumberGenerator.Create();
            random.GetBytes(data);
            return data;
        }
    }

    private static byte[] Der(byte tag, byte[] content)
    {
        var length = content.Length;
        byte[] prefix = length < 0x80 ? [tag, (byte)length]
            : length < 0x100 ? [tag, 0x81, (byte)length]
            : length < 0x10000 ? [tag, 0x82, (byte)(length >> 8), (byte)length]
            : [tag, 0x83, (byte)(length >> 16), (byte)(length >> 8), (byte)length];
        return [.. prefix, .. content];
    }
}
#endif
