using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;

namespace SalonManagement.Data;

/// <summary>SQLite settings for the salon database file.</summary>
public static class SalonSqlite
{
    /// <summary>
    /// True while this desk holds the local write role; cloud passes then stay off the database.
    /// Nothing in the program takes that role, so it stays false.
    /// </summary>
    public static bool HasDeskWrite { get; private set; }

    public static string ConnectionString(string path) => new SqliteConnectionStringBuilder
    {
        DataSource = path,
        Mode = SqliteOpenMode.ReadWriteCreate
    }.ToString();

    /// <summary>
    /// Write-ahead logging lets reads go on while a write is saved; the mode is stored in the file.
    /// </summary>
    public static async Task ApplyAsync(SalonDbContext db)
    {
        await db.Database.ExecuteSqlRawAsync("PRAGMA journal_mode=WAL;");
    }

    /// <summary>Runs the operation again, a few times, while SQLite reports the file busy or locked.</summary>
    public static async Task<T> RetryAsync<T>(Func<CancellationToken, Task<T>> operation, CancellationToken cancellationToken)
    {
        for (var attempt = 1; ; attempt++)
        {
            try
            {
                return await operation(cancellationToken);
            }
            catch (Exception ex) when (attempt < 5 && IsBusy(ex))
            {
                await Task.Delay(100 * attempt, cancellationToken);
            }
        }
    }

    private static bool IsBusy(Exception ex) =>
        (ex as SqliteException ?? ex.InnerException as SqliteException)?.SqliteErrorCode is 5 or 6;
}
