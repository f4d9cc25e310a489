/*
 * Parses and checks JSON template input: the text must fit a UTF-8 byte limit, nest no deeper than
 * 8, have an object root, repeat no property name within an object, and hold only numbers that a
 * decimal represents exactly. Every rule failure raises the same ArgumentException from Invalid,
 * so callers cannot tell which rule failed.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using System.Text.Json;

namespace Cyrilia.WhatsApp.Compatibility
{
    public static class TemplateJson
    {
        public const int MaxRequestBytes=1024*1024;
        public static JsonDocument ParseObject(string json,int maxBytes=MaxRequestBytes)
        {
            if(json==null||Encoding.UTF8.GetByteCount(json)>maxBytes)throw Invalid();
            var document=JsonDocument.Parse(json,new JsonDocumentOptions{MaxDepth=8});
            // On success the caller owns and must dispose the document; any failure disposes it
            // before rethrowing.
            try{if(document.RootElement.ValueKind!=JsonValueKind.Object)throw Invalid();Validate(document.RootElement);return document;}
            catch{document.Dispose();throw;}
        }
        public static void Validate(JsonElement value)
        {
            switch(value.ValueKind)
            {
                case JsonValueKind.Object:
                    var names=new HashSet<string>(StringComparer.Ordinal);
                    foreach(var property in value.EnumerateObject())
                    {
                        if(!names.Add(property.Name))throw Invalid();
                        Validate(property.Value);
                    }
                    break;
                case JsonValueKind.Array:
                    foreach(var item in value.EnumerateArray())Validate(item);
                    break;
                case JsonValueKind.Number:ExactDecimal(value);break;
            }
        }
        public static decimal ExactDecimal(JsonElement value)
        {
            decimal number;
            // The literal and the decimal's G29 text are compared in normalized form, so "1.50"
            // and 1.5 both become 15e-1 and match, while a literal with more digits than a decimal
            // keeps is rejected.
            if(value.ValueKind!=JsonValueKind.Number||!value.TryGetDecimal(out number)||Normalize(value.GetRawText())!=Normalize(number.ToString("G29",CultureInfo.InvariantCulture)))throw Invalid();
            return number;
        }
        private static string Normalize(string text)
        {
            var negative=text[0]=='-';if(negative)text=text.Substring(1);
            var exponentIndex=text.IndexOfAny(new[]{'e','E'});var exponent=0;
            if(exponentIndex>=0){if(!int.TryParse(text.Substring(exponentIndex+1),NumberStyles.AllowLeadingSign,CultureInfo.InvariantCulture,out exponent))throw Invalid();text=text.Substring(0,exponentIndex);}
            // Shifts fraction digits and trailing zeros into the exponent: "-2.50e3" gives power 1
            // and digits 250, then -25e2, the same form as the decimal -2500; all-zero input
            // becomes "0".
            var dot=text.IndexOf('.');var power=(long)exponent-(dot<0?0:text.Length-dot-1);var digits=text.Replace(".","").TrimStart('0');
            if(digits.Length==0)return "0";var trimmed=digits.TrimEnd('0');power+=digits.Length-trimmed.Length;
            return(negative?"-":"")+trimmed+"e"+power.ToString(CultureInfo.InvariantCulture);
        }
        public static ArgumentException Invalid(){return new ArgumentException("Invalid template input.");}
    }
}
