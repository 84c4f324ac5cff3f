using SqlServerStandIn;

namespace Quarilio.Tests;

/// <summary>Starts the SQL Server stand-in (stubs/SqlServer) in the test process over database/*.sql.</summary>
public sealed class SqlFixture : IDisposable
{
    /// <summary>
    /// Each fixture instance gets its own server over the schema folder. Every test in the "sql"
    /// collection shares this one instance, so tests must use unique names rather than rely on
    /// empty tables.
    /// </summary>
    readonly StandInServer server = StartFresh();
    public string ConnectionString => server.ConnectionString;

    /// <summary>A new, empty database of its own (for tests that need a first run).</summary>
    public static StandInServer StartFresh() => StandInServer.Start(SchemaFolder);

    internal static string SchemaFolder
    {
        get
        {
            // Walks up from the test binaries until the folder holding QUARILIO.slnx is found, and
            // takes the database folder beside it.
            for (var dir = new DirectoryInfo(AppContext.BaseDirectory); dir is not null; dir = dir.Parent)
                if (File.Exists(Path.Combine(dir.FullName, "QUARILIO.slnx"))) return Path.Combine(dir.FullName, "database");
            // Reached the filesystem root without finding the solution file.
            throw new DirectoryNotFoundException("database/");
        }
    }

    /// <summary>
    /// Stops the shared server once the whole collection has run.
    /// </summary>
    public void Dispose() => server.Dispose();
}

/// <summary>
/// Ties the collection name used by [Collection("sql")] to the shared fixture.
/// </summary>
[CollectionDefinition("sql")]
public sealed class SqlCollection : ICollectionFixture<SqlFixture>;
