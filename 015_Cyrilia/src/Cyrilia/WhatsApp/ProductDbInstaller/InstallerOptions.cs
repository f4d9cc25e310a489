/*
 * Turns command-line arguments into an immutable options record for the installer. The first
 * argument picks a mode, and every later argument must come in option/value pairs. Parse reports
 * any misuse by throwing InstallerUsageException instead of returning partial options. Rules that
 * involve more than one option are checked only after all pairs are read, so the order of options
 * does not matter.
 */
using System;

namespace Cyrilia.WhatsApp.ProductDbInstaller;

internal sealed record InstallerOptions(
    InstallerMode Mode,
    string? DataRoot,
    string? ConfirmedDatabase,
    string? ServiceName = null)
{
    public static InstallerOptions Parse(string[] args)
    {
        // An empty argument list, or any of the three help spellings in any case, gives Help mode
        // and stops parsing, so anything after "help" is ignored.
        if (args.Length == 0
            || args[0].Equals("help", StringComparison.OrdinalIgnoreCase)
            || args[0].Equals("--help", StringComparison.OrdinalIgnoreCase)
            || args[0].Equals("-h", StringComparison.OrdinalIgnoreCase))
        {
            return new InstallerOptions(InstallerMode.Help, null, null);
        }

        // The command is matched without regard to case, so "PLAN" selects Plan.
        var mode = args[0].ToLowerInvariant() switch
        {
            "plan" => InstallerMode.Plan,
            "initialize" => InstallerMode.Initialize,
            "prepare" => InstallerMode.Prepare,
            _ => throw new InstallerUsageException($"Unknown command: {args[0]}")
        };
        string? dataRoot = null;
        string? confirmedDatabase = null;
        string? serviceName = null;

        for (var index = 1; index < args.Length; index++)
        {
            var option = args[index];

            // Each option needs a value after it. For example, ["plan", "--data-root"] throws here
            // because 1 + 1 equals the length of 2.
            if (index + 1 >= args.Length)
            {
                throw new InstallerUsageException($"A value is required after {option}.");
            }

            // The pre-increment consumes the value, so the next pass of the loop starts at the
            // following option.
            var value = args[++index];

            if (option.Equals("--data-root", StringComparison.OrdinalIgnoreCase))
            {
                if (dataRoot is not null)
                {
                    throw new InstallerUsageException("Do not specify --data-root more than once.");
                }

                dataRoot = value;
                continue;
            }

            if (option.Equals("--confirm-database", StringComparison.OrdinalIgnoreCase))
            {
                if (confirmedDatabase is not null)
                {
                    throw new InstallerUsageException("Do not specify --confirm-database more than once.");
                }

                confirmedDatabase = value;
                continue;
            }

            if (option.Equals("--service-name", StringComparison.OrdinalIgnoreCase))
            {
                // A repeat, a blank value, more than 256 characters, or any slash or backslash all
                // give the same error.
                if (serviceName is not null || string.IsNullOrWhiteSpace(value) || value.Length > 256 || value.IndexOfAny(new[] { '/', '\\' }) >= 0)
                {
                    throw new InstallerUsageException("Specify one valid --service-name.");
                }

                serviceName = value;
                continue;
            }

            throw new InstallerUsageException($"Unknown option: {option}");
        }

        if (mode != InstallerMode.Initialize && confirmedDatabase is not null)
        {
            throw new InstallerUsageException("--confirm-database can only be used with initialize.");
        }

        if (mode != InstallerMode.Prepare && serviceName is not null)
        {
            throw new InstallerUsageException("--service-name can only be used with prepare.");
        }

        // An empty --confirm-database value gets past the duplicate check but fails here.
        if (mode == InstallerMode.Initialize && string.IsNullOrWhiteSpace(confirmedDatabase))
        {
            throw new InstallerUsageException("initialize requires --confirm-database <database>.");
        }

        return new InstallerOptions(mode, dataRoot, confirmedDatabase, serviceName);
    }
}
