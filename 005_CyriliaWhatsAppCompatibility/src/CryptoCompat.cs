/*
 * Computes SHA-256 digests of byte arrays or streams, and wipes byte arrays in place.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Threading.Tasks;

namespace Cyrilia.WhatsApp.Compatibility
{
    public static class CryptoCompat
    {
        public static byte[] Sha256(byte[] value)
        {
            Guard.NotNull(value,"value");
            using(var hash=SHA256.Create())return hash.ComputeHash(value);
        }
        public static async Task<byte[]> Sha256Async(Stream stream,System.Threading.CancellationToken cancellationToken)
        {
            Guard.NotNull(stream,"stream");
            using(var hash=SHA256.Create())
            {
                // The stream is hashed from its current position to its end in 81920-byte chunks,
                // so large inputs are never held whole in memory; the stream is left open.
                var buffer=new byte[81920];
                int read;
                while((read=await stream.ReadAsync(buffer,0,buffer.Length,cancellationToken).ConfigureAwait(false))>0)hash.TransformBlock(buffer,0,read,null,0);
                hash.TransformFinalBlock(Array.Empty<byte>(),0,0);
                return hash.Hash??throw new CryptographicException("SHA-256 did not produce a hash.");
            }
        }
        public static void ZeroMemory(byte[] value)
        {
            Guard.NotNull(value,"value");
            // Clears the contents in place; the array stays usable, filled with zeros.
            Array.Clear(value,0,value.Length);
        }
    }
}
