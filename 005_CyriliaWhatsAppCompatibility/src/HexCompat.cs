/*
 * Converts bytes to an uppercase hexadecimal string, two characters per byte.
 */
namespace Cyrilia.WhatsApp.Compatibility
{
    public static class HexCompat
    {
        private static readonly char[] UpperHex="0123456789ABCDEF".ToCharArray();
        public static string ToUpperHex(byte[] value)
        {
            Guard.NotNull(value,"value");
            var text=new char[value.Length*2];
            for(var index=0;index<value.Length;index++)
            {
                var current=value[index];
                // High nibble first, so 0x3A becomes "3A"; an empty array gives an empty string.
                text[index*2]=UpperHex[current>>4];
                text[index*2+1]=UpperHex[current&0x0F];
            }
            return new string(text);
        }
    }
}
