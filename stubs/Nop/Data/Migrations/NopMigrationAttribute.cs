// Stand-in for nopCommerce: marks a migration with its date and the process it belongs to; written from the plugin's calls.
using System.Globalization;
using FluentMigrator;

namespace Nop.Data.Migrations;

public enum MigrationProcessType
{
    /// <summary>Runs when the plugin (or the application) is installed.</summary>
    Installation
}

/// <summary>A FluentMigrator migration whose version is the UTC ticks of its date ("yyyy/MM/dd HH:mm:ss:fffffff").</summary>
public class NopMigrationAttribute(string dateTime, string description, MigrationProcessType targetMigrationProcess)
    : MigrationAttribute(ParseVersion(dateTime), description)
{
    public MigrationProcessType TargetMigrationProcess { get; } = targetMigrationProcess;

    private static long ParseVersion(string dateTime)
        => DateTime.ParseExact(dateTime, "yyyy/MM/dd HH:mm:ss:fffffff", CultureInfo.InvariantCulture,
            DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal).Ticks;
}
