/*
 * Replaces every occurrence of a substring under a chosen StringComparison, scanning left to right
 * and resuming after each match, so matches never overlap: replacing "aa" with "b" in "aaa" gives
 * "ba".
 */
using System;
using System.Text;

namespace Cyrilia.WhatsApp.Compatibility
{
    public static class TextCompat
    {
        public static string Replace(string source,string oldValue,string newValue,StringComparison comparison)
        {
            Guard.NotNull(source,"source");
            if(string.IsNullOrEmpty(oldValue))throw new ArgumentException("Value cannot be null or empty.","oldValue");
            var replacement=newValue??string.Empty;var start=0;var match=source.IndexOf(oldValue,start,comparison);
            // With no match the original string instance is returned; a null newValue deletes each
            // match.
            if(match<0)return source;
            var builder=new StringBuilder(source.Length);
            while(match>=0)
            {
                builder.Append(source,start,match-start);builder.Append(replacement);
                start=match+oldValue.Length;match=source.IndexOf(oldValue,start,comparison);
            }
            builder.Append(source,start,source.Length-start);return builder.ToString();
        }
    }
}
