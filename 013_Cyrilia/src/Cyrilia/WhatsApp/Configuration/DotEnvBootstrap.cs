using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using DotNetEnv;

namespace Cyrilia.WhatsApp.Configuration;

/// <summary>
/// Resolves a dotenv profile and copies its CYRILIA_* entries into the process environment without
/// overwriting values that are already set.
/// </summary>
public static class DotEnvBootstrap
{
    public const string EnvironmentFileVariable = "CYRILIA_ENV_FILE";
    private const string DataRootVariable = "CYRILIA_DATA_ROOT";
    private const string RetiredProgramRootVariable = "CYRILIA_PROGRAM_ROOT";
    private const string FileName = ".env";
    /// <summary>
    /// These names choose where profiles and data live, so they may only come from the operating
    /// system environment; a profile cannot redirect itself.
    /// </summary>
    private static readonly HashSet<string> BootstrapVariables = new(
        new[] { EnvironmentFileVariable, DataRootVariable, RetiredProgramRootVariable },
        StringComparer.OrdinalIgnoreCase);

    public static DotEnvLoadResult LoadForApplication(string configDirectory, bool isInstalled)
    {
        var explicitPath = ReadExplicitPath();
        if (explicitPath is not null)
            return LoadFile(explicitPath, required: true);

        /*
         * An installed service must not read a source checkout, working directory, or another
         * service profile. Service wrappers normally supply EnvironmentFile; the fixed installed
         * .env is a deterministic administrator-edited profile when the wrapper did not load one.
         */
        var installedPath = Path.Combine(NormalizePath(configDirectory, "configuration directory"), FileName);
        // An installed service always stops here, even when the file is absent, so it never falls
        // through to development or launch-folder lookup.
        if (File.Exists(installedPath) || isInstalled)
            return LoadFile(installedPath, required: false);

        var developmentPath = FindDevelopmentFile();
        if (developmentPath is not null)
            return LoadFile(developmentPath, required: true);

        // The returned path reports where a profile was expected, for diagnostics.
        return DotEnvLoadResult.NotLoaded(installedPath);
    }

    public static DotEnvLoadResult LoadForCommandLine()
    {
        var explicitPath = ReadExplicitPath();
        if (explicitPath is not null)
            return LoadFile(explicitPath, required: true);

        /*
         * Only the exact directory where an operator launched the command may provide an interactive
         * command-line profile. Parent directories, source checkouts, and the old .bin layout must
         * never change which service data root or sender profile a console command uses.
         */
        var currentDirectoryPath = Path.Combine(
            NormalizePath(Environment.CurrentDirectory, "current directory"),
            FileName);
        if (File.Exists(currentDirectoryPath))
            return LoadFile(currentDirectoryPath, required: true);

        var developmentPath = FindDevelopmentFile();
        if (developmentPath is not null)
            return LoadFile(developmentPath, required: true);

        return DotEnvLoadResult.NotLoaded(currentDirectoryPath);
    }

    /// <summary>
    /// With required false, a missing file yields NotLoaded; when the file exists, parse,
    /// validation and import failures still throw.
    /// </summary>
    public static DotEnvLoadResult LoadFile(string path, bool required = false)
    {
        if (string.IsNullOrWhiteSpace(path))
            throw new DotEnvConfigurationException("The dotenv file path is empty.");

        var normalizedPath = NormalizePath(path, "dotenv file");
        if (!File.Exists(normalizedPath))
        {
            if (required)
                throw new DotEnvConfigurationException("The configured dotenv file was not found: " + normalizedPath);
            return DotEnvLoadResult.NotLoaded(normalizedPath);
        }

        /*
         * Clear DotNetEnv's ignored-entry registry before parsing. The registry is static, so an
         * earlier process-local profile load could otherwise redirect values to a fake environment.
         */
        Env.FakeEnvVars.Clear();
        IReadOnlyList<KeyValuePair<string, string>> entries;
        try
        {
            /*
             * Suppress DotNetEnv's own environment writes instead of mutating process state as a
             * by-product of reading a profile file.
             */
            entries = Env.NoEnvVars().Load(normalizedPath).ToArray();
        }
        catch
        {
            // The parser's own exception is dropped so its message and contents of the profile do
            // not leak into logs.
            throw new DotEnvConfigurationException(
                "The dotenv file could not be parsed: " + normalizedPath + ". Check its syntax and access permissions.");
        }
        finally
        {
            // Cleared again so nothing from this file lingers in the static registry for a later
            // load.
            Env.FakeEnvVars.Clear();
        }

        // All entries are validated before any is imported, so a rejected file leaves the process
        // environment unchanged.
        ValidateEntries(entries, normalizedPath);

        var importedCount = 0;
        var skippedCount = 0;
        // A failure partway through this loop leaves the earlier entries already imported.
        foreach (var entry in entries)
        {
            /*
             * A value already present in the process takes precedence. Never overwrite it from .env.
             */
            if (Environment.GetEnvironmentVariable(entry.Key) is not null)
            {
                skippedCount++;
                continue;
            }

            try
            {
                Environment.SetEnvironmentVariable(entry.Key, entry.Value, EnvironmentVariableTarget.Process);
            }
            catch
            {
                throw new DotEnvConfigurationException(
                    "Dotenv setting '" + entry.Key + "' could not be imported from: " + normalizedPath);
            }

            importedCount++;
        }

        return new DotEnvLoadResult(normalizedPath, loaded: true, importedCount, skippedCount);
    }

    private static void ValidateEntries(IReadOnlyList<KeyValuePair<string, string>> entries, string path)
    {
        var seenNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var entry in entries)
        {
            // Keys without the prefix are rejected rather than skipped, so a misspelled or foreign
            // key fails loudly.
            if (!entry.Key.StartsWith("CYRILIA_", StringComparison.OrdinalIgnoreCase))
            {
                throw new DotEnvConfigurationException(
                    "The dotenv file contains unsupported key '" + entry.Key + "': " + path +
                    ". Only CYRILIA_* settings are allowed.");
            }

            if (BootstrapVariables.Contains(entry.Key))
            {
                throw new DotEnvConfigurationException(
                    "Bootstrap setting '" + entry.Key + "' cannot be declared inside the dotenv file. " +
                    "Set it in the operating system environment.");
            }

            /*
             * Case-insensitive duplicate detection prevents platform-dependent last-one-wins
             * behavior if a file declares the same name with differing letter case.
             */
            if (!seenNames.Add(entry.Key))
            {
                throw new DotEnvConfigurationException(
                    "The dotenv file contains duplicate key '" + entry.Key + "': " + path);
            }
        }
    }

    private static string? ReadExplicitPath()
    {
        // Unset or whitespace-only means no explicit path, and surrounding whitespace is removed
        // before the rooted check.
        var explicitPath = Environment.GetEnvironmentVariable(EnvironmentFileVariable)?.Trim();
        if (string.IsNullOrWhiteSpace(explicitPath))
            return null;

        // Relative paths are refused because they would resolve against whichever directory the
        // process happened to start in.
        if (!Path.IsPathRooted(explicitPath))
            throw new DotEnvConfigurationException("CYRILIA_ENV_FILE must be an absolute path.");

        return NormalizePath(explicitPath, EnvironmentFileVariable);
    }

    private static string NormalizePath(string path, string description)
    {
        try
        {
            return Path.GetFullPath(path);
        }
        catch
        {
            // The inner exception is dropped; the message names only which path was invalid.
            throw new DotEnvConfigurationException("The " + description + " path is invalid.");
        }
    }

    /// <summary>
    /// Source and build-output directories are intentionally not auto-loaded. Generated service
    /// accounts and end users must not inherit development secrets or profiles from checkout paths;
    /// callers must either return NotLoaded or require an explicit, accessible dotenv file.
    /// </summary>
    private static string? FindDevelopmentFile() => null;
}
