/*
 * Called by App on a context it disposes afterwards. The SQL statements run one by one, then
 * SchemaMigrator, then the seed. The seed comes last because it queries tables through EF,
 * PosPaymentMethods among them, which the stage-1 SQL does not create. The seed reads what exists,
 * adds only what is missing and saves all of it in one SaveChanges, with the change tracker
 * cleared before and after.
 */
using Microsoft.EntityFrameworkCore;
using Norvato.Gestor.Models;
using Norvato.Gestor.Services;

namespace Norvato.Gestor.Data;

/// <summary>
/// The database start that the program makes before sign-in: the stage-1 tables that
/// SchemaMigrator builds on, the migration to the current schema, then the seed without which
/// nothing can be used. Every step is idempotent, so a second start changes nothing.
/// </summary>
public static class DatabaseInitializer
{
    /// <summary>The first administrator, created only while the database holds no user.</summary>
    public const string FirstAdministratorUsername = "admin";
    /// <summary>
    /// The PIN is stored only as the hash and salt from PasswordHasher, and the account is marked
    /// MustChangePassword, so the first sign-in goes through the password change dialog.
    /// </summary>
    public const string FirstAdministratorPin = "123456";
    /// <summary>
    /// Also used as the first administrator's display name; the role itself is looked up by the
    /// literal normalized form "ADMINISTRADOR".
    /// </summary>
    public const string AdministratorRoleName = "Administrador";

    /// <summary>
    /// The context belongs to the caller and is not disposed here.
    /// </summary>
    public static async Task InitializeAsync(AppDbContext context, CancellationToken cancellationToken = default)
    {
        foreach (var statement in Stage1Statements)
        {
            // A statement may hold a CREATE TABLE and a CREATE INDEX together, and SQLite runs
            // both in one command.
            await context.Database.ExecuteSqlRawAsync(statement, cancellationToken).ConfigureAwait(false);
        }

        await SchemaMigrator.ApplyAsync(context, cancellationToken).ConfigureAwait(false);
        await SeedAsync(context, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// IF NOT EXISTS turns each statement into a no-op on a table that already exists, so editing a
    /// column here has no effect on an existing database.
    /// </summary>
    private static readonly string[] Stage1Statements =
    [
        """
        CREATE TABLE IF NOT EXISTS Users (
            Id TEXT NOT NULL PRIMARY KEY,
            Username TEXT NOT NULL,
            NormalizedUsername TEXT NOT NULL,
            DisplayName TEXT NOT NULL,
            PasswordHash TEXT NOT NULL,
            PasswordSalt TEXT NOT NULL,
            IsActive INTEGER NOT NULL DEFAULT 1,
            MustChangePassword INTEGER NOT NULL DEFAULT 0,
            FailedLoginAttempts INTEGER NOT NULL DEFAULT 0,
            LockedUntilUtc TEXT NULL,
            LastLoginAtUtc TEXT NULL,
            CreatedAtUtc TEXT NOT NULL,
            UpdatedAtUtc TEXT NOT NULL
        );
        CREATE UNIQUE INDEX IF NOT EXISTS IX_Users_NormalizedUsername ON Users (NormalizedUsername);
        """,
        """
        CREATE TABLE IF NOT EXISTS Roles (
            Id TEXT NOT NULL PRIMARY KEY,
            Name TEXT NOT NULL,
            NormalizedName TEXT NOT NULL,
            Description TEXT NOT NULL DEFAULT '',
            IsSystemRole INTEGER NOT NULL DEFAULT 0
        );
        CREATE UNIQUE INDEX IF NOT EXISTS IX_Roles_NormalizedName ON Roles (NormalizedName);
        """,
        """
        CREATE TABLE IF NOT EXISTS Permissions (
            Id TEXT NOT NULL PRIMARY KEY,
            Code TEXT NOT NULL,
            Name TEXT NOT NULL DEFAULT '',
            Description TEXT NOT NULL DEFAULT '',
            Category TEXT NOT NULL DEFAULT ''
        );
        CREATE UNIQUE INDEX IF NOT EXISTS IX_Permissions_Code ON Permissions (Code);
        """,
        """
        CREATE TABLE IF NOT EXISTS UserRoles (
            UserId TEXT NOT NULL,
            RoleId TEXT NOT NULL,
            PRIMARY KEY (UserId, RoleId),
            FOREIGN KEY (UserId) REFERENCES Users (Id) ON DELETE CASCADE,
            FOREIGN KEY (RoleId) REFERENCES Roles (Id) ON DELETE CASCADE
        );
        CREATE INDEX IF NOT EXISTS IX_UserRoles_RoleId ON UserRoles (RoleId);
        """,
        """
        CREATE TABLE IF NOT EXISTS RolePermissions (
            RoleId TEXT NOT NULL,
            PermissionId TEXT NOT NULL,
            PRIMARY KEY (RoleId, PermissionId),
            FOREIGN KEY (RoleId) REFERENCES Roles (Id) ON DELETE CASCADE,
            FOREIGN KEY (PermissionId) REFERENCES Permissions (Id) ON DELETE CASCADE
        );
        CREATE INDEX IF NOT EXISTS IX_RolePermissions_PermissionId ON RolePermissions (PermissionId);
        """,
        """
        CREATE TABLE IF NOT EXISTS AppSettings (
            Key TEXT NOT NULL PRIMARY KEY,
            Value TEXT NULL,
            UpdatedAtUtc TEXT NOT NULL
        );
        """,
        """
        CREATE TABLE IF NOT EXISTS CompanySettings (
            Id INTEGER NOT NULL PRIMARY KEY,
            LegalName TEXT NOT NULL DEFAULT '',
            TradeName TEXT NOT NULL DEFAULT '',
            Cnpj TEXT NOT NULL DEFAULT '',
            Phone TEXT NOT NULL DEFAULT '',
            WhatsApp TEXT NOT NULL DEFAULT '',
            Email TEXT NOT NULL DEFAULT '',
            Website TEXT NOT NULL DEFAULT '',
            Address TEXT NOT NULL DEFAULT '',
            FooterText TEXT NOT NULL DEFAULT '',
            LogoPath TEXT NOT NULL DEFAULT '',
            ShowLogoOnDocuments INTEGER NOT NULL DEFAULT 1,
            UpdatedAtUtc TEXT NOT NULL
        );
        """,
        """
        CREATE TABLE IF NOT EXISTS AuditLogs (
            Id INTEGER NOT NULL PRIMARY KEY AUTOINCREMENT,
            UserId TEXT NULL,
            UserName TEXT NOT NULL,
            Action TEXT NOT NULL,
            EntityType TEXT NOT NULL,
            EntityId TEXT NULL,
            Details TEXT NULL,
            CreatedAtUtc TEXT NOT NULL
        );
        CREATE INDEX IF NOT EXISTS IX_AuditLogs_CreatedAtUtc ON AuditLogs (CreatedAtUtc);
        """
    ];

    private static async Task SeedAsync(AppDbContext context, CancellationToken cancellationToken)
    {
        // Drops whatever earlier steps left tracked, so the one SaveChanges below writes only the
        // seed.
        context.ChangeTracker.Clear();

        // Permissions follow the catalog on every start, so the matrix always finds each code.
        var storedCodes = await context.Permissions.Select(item => item.Code).ToListAsync(cancellationToken).ConfigureAwait(false);
        // Stored codes are in memory and matched ignoring case, so a stored code that differs only
        // in case counts as present and is not added again.
        var newPermissions = PermissionCatalog.All
            .Where(definition => !storedCodes.Contains(definition.Code, StringComparer.OrdinalIgnoreCase))
            .Select(definition => new Permission
            {
                Code = definition.Code,
                Name = definition.Name,
                Description = definition.Description,
                Category = definition.Category
            })
            .ToList();
        context.Permissions.AddRange(newPermissions);

        // The administrator role holds every permission: all of them when it is created, and each
        // new catalog code afterwards.
        var administratorRole = await context.Roles
            .SingleOrDefaultAsync(item => item.NormalizedName == "ADMINISTRADOR", cancellationToken)
            .ConfigureAwait(false);
        // An existing role gets only the codes that are new in this run, and a stored permission
        // it lacks is not granted again. Example: with 3 codes stored and 5 in the catalog, an
        // existing role gets the 2 new ones.
        var grantedPermissions = newPermissions;
        if (administratorRole is null)
        {
            administratorRole = new Role
            {
                Name = AdministratorRoleName,
                NormalizedName = "ADMINISTRADOR",
                Description = "Acesso completo ao sistema.",
                IsSystemRole = true
            };
            context.Roles.Add(administratorRole);
            // The query reads only stored rows, not the unsaved ones added above, so joining both
            // lists names each permission once.
            grantedPermissions = [.. await context.Permissions.ToListAsync(cancellationToken).ConfigureAwait(false), .. newPermissions];
        }

        foreach (var permission in grantedPermissions)
        {
            // Setting both navigations lets EF insert the role and the permissions first and the
            // link rows after them.
            administratorRole.RolePermissions.Add(new RolePermission { Role = administratorRole, Permission = permission });
        }

        // Any user at all, active or not, skips this.
        if (!await context.Users.AnyAsync(cancellationToken).ConfigureAwait(false))
        {
            var (hash, salt) = PasswordHasher.Hash(FirstAdministratorPin);
            var administrator = new User
            {
                Username = FirstAdministratorUsername,
                NormalizedUsername = AuthenticationService.NormalizeUsername(FirstAdministratorUsername),
                DisplayName = AdministratorRoleName,
                PasswordHash = hash,
                PasswordSalt = salt,
                MustChangePassword = true
            };
            // Linked to the role found or created above.
            administrator.UserRoles.Add(new UserRole { User = administrator, Role = administratorRole });
            context.Users.Add(administrator);
        }

        // Compared exactly here, unlike the permission codes.
        var storedMethods = await context.PosPaymentMethods.Select(item => item.Code).ToListAsync(cancellationToken).ConfigureAwait(false);
        var methods = new (string Code, string Name)[]
        {
            (PosPaymentMethodCodes.Cash, "Dinheiro"),
            (PosPaymentMethodCodes.Pix, "PIX"),
            (PosPaymentMethodCodes.Debit, "Cartão de débito"),
            (PosPaymentMethodCodes.Credit, "Cartão de crédito"),
            (PosPaymentMethodCodes.Other, "Outro")
        };
        // SortOrder comes from the position in the full array before filtering: if Cash is already
        // stored, PIX is still added with SortOrder 1. Only the cash method accepts a tendered
        // amount.
        context.PosPaymentMethods.AddRange(methods
            .Select((method, index) => new PosPaymentMethod
            {
                Code = method.Code,
                Name = method.Name,
                AcceptsTenderedAmount = method.Code == PosPaymentMethodCodes.Cash,
                SortOrder = index,
                IsSystem = true
            })
            .Where(method => !storedMethods.Contains(method.Code)));

        // The single settings row with Id 1 is added only when it is missing.
        if (!await context.CompanySettings.AnyAsync(item => item.Id == 1, cancellationToken).ConfigureAwait(false))
        {
            context.CompanySettings.Add(new CompanySettings { Id = 1, FooterText = "Norvato | Gestor" });
        }

        // When nothing was added, no write happens, so a repeated start leaves the file untouched.
        if (context.ChangeTracker.HasChanges())
        {
            // EF saves all changes in one transaction, so a failure writes none of the seed.
            await context.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
        }

        // Leaves the context with nothing tracked for whatever uses it next.
        context.ChangeTracker.Clear();
    }
}
