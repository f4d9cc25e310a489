/*
 * Represents a wall-clock time within one day at whole-second precision, wrapping a TimeSpan that
 * the constructor keeps between 00:00:00 and 23:59:59. Equality, hashing and CompareTo all use
 * that span, and only == and != are defined as operators. JSON goes through TimeOfDayJsonConverter
 * as zero-padded hh:mm:ss text.
 */
using System;
using System.Globalization;
using System.Text.Json.Serialization;

namespace Cyrilia.WhatsApp.Compatibility
{
    [JsonConverter(typeof(TimeOfDayJsonConverter))]
    public readonly struct TimeOfDay:IEquatable<TimeOfDay>,IComparable<TimeOfDay>,IFormattable
    {
        private readonly TimeSpan _value;
        public TimeOfDay(int hour,int minute):this(hour,minute,0){}
        public TimeOfDay(int hour,int minute,int second)
        {
            if(hour<0||hour>23)throw new ArgumentOutOfRangeException("hour");
            if(minute<0||minute>59)throw new ArgumentOutOfRangeException("minute");
            if(second<0||second>59)throw new ArgumentOutOfRangeException("second");
            _value=new TimeSpan(hour,minute,second);
        }
        /// <summary>
        /// The default value, which is midnight.
        /// </summary>
        public static TimeOfDay MinValue{get{return default(TimeOfDay);}}
        public int Hour{get{return _value.Hours;}}
        public int Minute{get{return _value.Minutes;}}
        public int Second{get{return _value.Seconds;}}
        public TimeSpan ToTimeSpan(){return _value;}
        public static bool TryParse(string value,IFormatProvider provider,DateTimeStyles styles,out TimeOfDay result)
        {
            // Accepts anything DateTime.TryParse accepts, including full date-time strings, and
            // keeps only the hour, minute and second, dropping any date and fractional seconds.
            DateTime parsed;if(DateTime.TryParse(value,provider,styles,out parsed)){result=new TimeOfDay(parsed.Hour,parsed.Minute,parsed.Second);return true;}
            result=default(TimeOfDay);return false;
        }
        public int CompareTo(TimeOfDay other){return _value.CompareTo(other._value);}
        public bool Equals(TimeOfDay other){return _value==other._value;}
        public override bool Equals(object obj){return obj is TimeOfDay && Equals((TimeOfDay)obj);}
        public override int GetHashCode(){return _value.GetHashCode();}
        /// <summary>
        /// The "c" format gives invariant text such as 09:05:00.
        /// </summary>
        public override string ToString(){return ToString("c",CultureInfo.InvariantCulture);}
        /// <summary>
        /// Formats are TimeSpan formats, so literal colons need escaping, as in hh\:mm.
        /// </summary>
        public string ToString(string format){return ToString(format,CultureInfo.CurrentCulture);}
        public string ToString(string format,IFormatProvider formatProvider){return _value.ToString(format,formatProvider);}
        public static bool operator==(TimeOfDay left,TimeOfDay right){return left.Equals(right);}
        public static bool operator!=(TimeOfDay left,TimeOfDay right){return !left.Equals(right);}
    }
}
