/*
 * Immutable records for a product database migration request, a database backup with its manifest
 * path and SHA-256 hash, and the migration outcome; they hold values only.
 */
using System;

namespace Cyrilia.WhatsApp.Application.Updates;

/// <summary>
/// Outcome of running the owned SQL migration bundle before a product upgrade.
/// </summary>
public sealed record ProductDatabaseMigrationResult(
    bool Succeeded,
    int SchemaBefore,
    int SchemaAfter,
    bool WorkerWasRunning,
    string Message,
    string? VerifiedBackupPath = null);

public sealed record ProductDatabaseBackupResult(
    string DatabaseName,
    int ProductSchema,
    string BackupPath,
    string ManifestPath,
    string Sha256,
    DateTime CreatedUtc);

/// <summary>
/// Nothing here checks that the target schema exceeds the current one.
/// </summary>
public sealed record ProductDatabaseMigrationRequest(
    string TargetApplicationVersion,
    int CurrentProductSchema,
    int TargetProductSchema,
    string MigrationBundlePath,
    bool RestartWorkerOnSuccess = false);
