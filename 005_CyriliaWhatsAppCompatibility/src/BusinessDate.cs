/*
 * Represents a calendar date with no time or time zone, stored as a DateTime fixed at midnight
 * with Unspecified kind, and serializes it to JSON as a yyyy-MM-dd string. Every constructor and
 * factory truncates to the date, so comparison, equality and hashing all work on whole days.
 * ToDateTime joins the date with a TimeOfDay. The companion converters read and write both types
 * in fixed invariant formats and reject anything else with JsonException.
 */
using System;
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Cyrilia.WhatsApp.Compatibility
{
    [JsonConverter(typeof(BusinessDateJsonConverter))] public readonly struct BusinessDate : IEquatable<BusinessDate>, IComparable<BusinessDate>, IFormattable
    {
        private readonly DateTime _value;
        public BusinessDate(int year,int month,int day){_value=new DateTime(year,month,day,0,0,0,DateTimeKind.Unspecified);}
        /// <summary>
        /// Drops the time of day and any Local or Utc kind, so FromDateTime and AddDays always
        /// yield midnight values that compare equal for the same day.
        /// </summary>
        private BusinessDate(DateTime value){_value=DateTime.SpecifyKind(value.Date,DateTimeKind.Unspecified);}
        public int Year{get{return Value.Year;}}
        public int Month{get{return Value.Month;}}
        public int Day{get{return Value.Day;}}
        public DayOfWeek DayOfWeek{get{return Value.DayOfWeek;}}
        /// <summary>
        /// Whole days since 0001-01-01: that date gives 0 and the next day gives 1, so subtracting
        /// two DayNumbers gives the gap in days.
        /// </summary>
        public int DayNumber{get{checked{return (int)(Value.Ticks/TimeSpan.TicksPerDay);}}}
        /// <summary>
        /// A default BusinessDate reads as 0001-01-01.
        /// </summary>
        private DateTime Value{get{return _value==default(DateTime)?DateTime.MinValue:_value;}}
        public static BusinessDate FromDateTime(DateTime value){return new BusinessDate(value);}
        public BusinessDate AddDays(int days){return new BusinessDate(Value.AddDays(days));}
        public DateTime ToDateTime(TimeOfDay time){return ToDateTime(time,DateTimeKind.Unspecified);}
        /// <summary>
        /// The kind only labels the result; the clock time stays as given and no time-zone
        /// conversion is applied.
        /// </summary>
        public DateTime ToDateTime(TimeOfDay time,DateTimeKind kind){return DateTime.SpecifyKind(Value.Add(time.ToTimeSpan()),kind);}
        public int CompareTo(BusinessDate other){return Value.CompareTo(other.Value);}
        public bool Equals(BusinessDate other){return Value==other.Value;}
        public override bool Equals(object obj){return obj is BusinessDate && Equals((BusinessDate)obj);}
        public override int GetHashCode(){return Value.GetHashCode();}
        public override string ToString(){return ToString("yyyy-MM-dd",CultureInfo.InvariantCulture);}
        /// <summary>
        /// Uses the current culture, unlike the parameterless overload, which is always invariant
        /// yyyy-MM-dd.
        /// </summary>
        public string ToString(string format){return ToString(format,CultureInfo.CurrentCulture);}
        public string ToString(string format,IFormatProvider formatProvider){return Value.ToString(format,formatProvider);}
        public static bool operator==(BusinessDate left,BusinessDate right){return left.Equals(right);}
        public static bool operator!=(BusinessDate left,BusinessDate right){return !left.Equals(right);}
        public static bool operator<(BusinessDate left,BusinessDate right){return left.CompareTo(right)<0;}
        public static bool operator<=(BusinessDate left,BusinessDate right){return left.CompareTo(right)<=0;}
        public static bool operator>(BusinessDate left,BusinessDate right){return left.CompareTo(right)>0;}
        public static bool operator>=(BusinessDate left,BusinessDate right){return left.CompareTo(right)>=0;}
    }
    public sealed class BusinessDateJsonConverter:JsonConverter<BusinessDate>
    {
        private const string Format="yyyy-MM-dd";
        public override BusinessDate Read(ref Utf8JsonReader reader,Type typeToConvert,JsonSerializerOptions options)
        {
            var text=reader.GetString();
            DateTime value;
            // A JSON null or any text not exactly yyyy-MM-dd, such as a date with a time part, is
            // rejected.
            if(text==null||!DateTime.TryParseExact(text,Format,CultureInfo.InvariantCulture,DateTimeStyles.None,out value))throw new JsonException("Expected a business date in yyyy-MM-dd format.");
            return BusinessDate.FromDateTime(value);
        }
        /// <summary>
        /// Writes the same invariant format that Read expects, so values round-trip.
        /// </summary>
        public override void Write(Utf8JsonWriter writer,BusinessDate value,JsonSerializerOptions options){writer.WriteStringValue(value.ToString(Format,CultureInfo.InvariantCulture));}
    }
    public sealed class TimeOfDayJsonConverter:JsonConverter<TimeOfDay>
    {
        private const string Format="hh\\:mm\\:ss";
        public override TimeOfDay Read(ref Utf8JsonReader reader,Type typeToConvert,JsonSerializerOptions options)
        {
            var text=reader.GetString();
            TimeSpan value;
            // Anything outside one day is rejected here rather than silently wrapped, since only
            // the Hours, Minutes and Seconds components are kept next.
            if(text==null||!TimeSpan.TryParseExact(text,Format,CultureInfo.InvariantCulture,out value)||value<TimeSpan.Zero||value>=TimeSpan.FromDays(1))throw new JsonException("Expected a time of day in HH:mm:ss format.");
            return new TimeOfDay(value.Hours,value.Minutes,value.Seconds);
        }
        /// <summary>
        /// The hh format zero-pads, so 9:05 is written as 09:05:00.
        /// </summary>
        public override void Write(Utf8JsonWriter writer,TimeOfDay value,JsonSerializerOptions options){writer.WriteStringValue(value.ToTimeSpan().ToString(Format,CultureInfo.InvariantCulture));}
    }
}
