using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using SalonManagement.Data;

namespace SalonManagement.Tests;

/// <summary>A seeded salon database in a fresh temp folder, opened the way App.xaml.cs opens it.</summary>
public sealed class TestDb : IDisposable
{
    private readonly string _folder = Directory.CreateTempSubdirectory("salon-test-").FullName;
    public string Path => System.IO.Path.Combine(_folder, "SalonManagement.db");
    public SalonDbGate Gate { get; } = new();
    public SalonDbContext Db { get; private set; } = null!;

    public static async Task<TestDb> CreateAsync()
    {
        var t = new TestDb();
        await t.ReopenAsync();
        return t;
    }

    /// <summary>Drops the current context and seeds the same file again through a new one, as a restart does.</summary>
    public async Task ReopenAsync()
    {
        Db?.Dispose();
        Db = new SalonDbContext(new DbContextOptionsBuilder<SalonDbContext>()
            .UseSqlite(SalonSqlite.ConnectionString(Path)).Options);
        await SeedData.EnsureSeededAsync(Db);
    }

    public void Dispose()
    {
        Db.Dispose();
        SqliteConnection.ClearAllPools();
        Directory.Delete(_folder, true);
    }
}

/// <summary>
/// A test class of the "LocalAppData" collection: for each test, LocalApplicationData (on Linux it follows
/// XDG_DATA_HOME) is a fresh temp folder, and the variable is put back afterwards.
/// </summary>
public abstract class LocalAppDataTest : IDisposable
{
    private readonly string? _savedXdg = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
    private readonly string _dir = Directory.CreateTempSubdirectory("salon-appdata-").FullName;

    protected LocalAppDataTest() => Environment.SetEnvironmentVariable("XDG_DATA_HOME", _dir);

    public virtual void Dispose()
    {
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", _savedXdg);
        Directory.Delete(_dir, true);
    }
}
