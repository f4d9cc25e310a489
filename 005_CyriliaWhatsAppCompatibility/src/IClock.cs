/*
 * Abstracts the current UTC time; SystemClock's single shared instance reads the real clock on
 * every access.
 */
using System;

namespace Cyrilia.WhatsApp.Compatibility
{
    public interface IClock
    {
        DateTimeOffset UtcNow{get;}
    }

    public sealed class SystemClock:IClock
    {
        private SystemClock(){}
        public static SystemClock Instance{get;}=new SystemClock();
        public DateTimeOffset UtcNow{get{return DateTimeOffset.UtcNow;}}
    }
}
