/*
 * Thrown by the dotenv loader with a readable message and no inner exception.
 */
using System;

namespace Cyrilia.WhatsApp.Configuration;

public sealed class DotEnvConfigurationException : Exception
{
    public DotEnvConfigurationException(string message)
        : base(message)
    {
    }
}
