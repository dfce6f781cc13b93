using Norvato.Gestor.Data;
using Norvato.Gestor.Models;
using Norvato.Gestor.Services;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace Norvato.Gestor.Tests;

/// <summary>
/// One test's data: a fresh data folder (NORVATO_GESTOR_DATA), the database started with the call
/// the program's start makes, and the seeded administrator signed in and set as the actor.
/// </summary>
public sealed class TestEnvironment : IAsyncDisposable
{
    private TestEnvironment(string dataDirectory, AppDbContext context, AuditService audit)
    {
        DataDirectory = dataDirectory;
        Context = context;
        Audit = audit;
    }

    public string DataDirectory { get; }
    public AppDbContext Context { get; }
    public AuditService Audit { get; }
    public UserSession Session { get; private set; } = null!;

    public static async Task<TestEnvironment> StartAsync(bool signIn = true)
    {
        var directory = Path.Combine(Path.GetTempPath(), "norvato-tests", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(directory);
        Environment.SetEnvironmentVariable(DatabasePathProvider.DataDirectoryVariableName, directory);
        await using (var startContext = new AppDbContext())
        {
            await DatabaseInitializer.InitializeAsync(startContext);
        }

        var context = new AppDbContext();
        var environment = new TestEnvironment(directory, context, new AuditService(context));
        if (signIn)
        {
            await environment.SignInAsync(DatabaseInitializer.FirstAdministratorUsername, DatabaseInitializer.FirstAdministratorPin);
        }

        return environment;
    }

    /// <summary>Signs in as the program does and sets the actor that the services check.</summary>
    public async Task<UserSession> SignInAsync(string username, string pin)
    {
        var result = await new AuthenticationService(Context, Audit).AuthenticateAsync(username, pin);
        Assert.True(result.Succeeded, result.Message);
        Session = result.Session!;
        Audit.SetActor(Session.UserId, Session.Username);
        return Session;
    }

    public async ValueTask DisposeAsync()
    {
        await Context.DisposeAsync();
        Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
        try { Directory.Delete(DataDirectory, recursive: true); } catch (IOException) { }
    }
}
