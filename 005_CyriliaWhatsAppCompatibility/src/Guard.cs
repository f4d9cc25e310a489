/*
 * Shared null check that throws ArgumentNullException carrying the given parameter name.
 */
using System;

namespace Cyrilia.WhatsApp.Compatibility
{
    public static class Guard
    {
        public static void NotNull(object value,string parameterName)
        {
            if(value==null)throw new ArgumentNullException(parameterName);
        }
    }
}
