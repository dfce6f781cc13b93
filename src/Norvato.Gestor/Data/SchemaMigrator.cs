/*
 * Upgrades an existing SQLite database in place to the schema version held in CurrentVersion by
 * issuing raw DDL through the EF Core context. ApplyAsync loads one SchemaSnapshot of tables,
 * columns and indexes and turns it into one presence flag per stage. From those flags it picks one
 * of three paths: an index-only top-up, a version stamp, or a backed-up run of the missing stages
 * inside one transaction. The Create methods add whole tables with their indexes, and the Ensure
 * methods patch columns or indexes one at a time after checking the live schema or the snapshot.
 * The HasStage methods decide whether a stage is complete, and every raw command goes through the
 * context's single connection, which CreateCommand opens on demand.
 */
using System;
using System.Data.Common;
using System.IO;
using System.Linq;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;
using Norvato.Gestor.Models;

namespace Norvato.Gestor.Data;

/// <summary>
/// Brings an existing SQLite database up to the schema at CurrentVersion by detecting which stage
/// structures exist and adding only what is absent. Every DDL statement is idempotent (IF NOT
/// EXISTS, or a column check before ALTER TABLE), so a partial earlier run can be resumed.
/// </summary>
public static class SchemaMigrator
{
    /// <summary>
    /// The version recorded in SchemaMigrations after a migration or repair. It is also embedded in
    /// the backup file name, so raising it changes the backup names.
    /// </summary>
    public const int CurrentVersion = 9;

    /// <summary>
    /// Entry point. The order of steps is detection, fast paths, backup, then stage-by-stage DDL
    /// inside one transaction. Stages run in ascending order because later tables declare foreign
    /// keys to earlier ones, such as Sales to CashSessions and Exchanges to Sales.
    /// </summary>
    public static async Task ApplyAsync(AppDbContext context, CancellationToken cancellationToken = default)
    {
        // A single snapshot taken before any change. Every hasStageN flag below reflects the
        // database as it was on entry, not after earlier stages ran.
        var snapshot = await LoadSchemaAsync(context, cancellationToken).ConfigureAwait(false);
        // Read from the same entry snapshot before any change. A database without a
        // SchemaMigrations table therefore yields 0 without running a query. A value above
        // CurrentVersion is also accepted by the first branch below, provided every stage is
        // present: a recorded 10 with all structures in place only tops up indexes.
        var version = await GetVersionAsync(snapshot, context, cancellationToken).ConfigureAwait(false);
        // Each flag is a pure check over the snapshot and costs no database round trip. On an
        // empty database every flag is false and the version is 0, so neither shortcut below
        // applies and every stage runs in ascending order.
        var hasStage2Schema = HasStage2Schema(snapshot);
        var hasStage3Schema = HasStage3Schema(snapshot);
        var hasStage4Schema = HasStage4Schema(snapshot);
        var hasStage5Schema = HasStage5Schema(snapshot);
        var hasStage6Schema = HasStage6Schema(snapshot);
        var hasStage7Schema = HasStage7Schema(snapshot);
        var hasStage8Schema = HasStage8Schema(snapshot);
        var hasStage9Schema = HasStage9Schema(snapshot);

        // Fast path: the recorded version is current and every stage's structures are present.
        // Only missing indexes are topped up, with no backup and no transaction.
        if (version >= CurrentVersion && hasStage2Schema && hasStage3Schema && hasStage4Schema && hasStage5Schema && hasStage6Schema && hasStage7Schema && hasStage8Schema && hasStage9Schema)
        {
            // The top-up runs with no explicit transaction, so SQLite autocommits each CREATE
            // INDEX on its own. The snapshot's Indexes set is handed down and grows as statements
            // run, so the four stage calls share one record of names already handled.
            await EnsureAllIndexesAsync(context, snapshot, cancellationToken).ConfigureAwait(false);
            // Returning here leaves the SchemaMigrations rows untouched, so AppliedAtUtc keeps the
            // time of the last stamp.
            return;
        }

        // The structures are complete but the recorded version is older or absent. The version row
        // is stamped without a backup, because nothing structural changes apart from possibly
        // missing indexes.
        if (hasStage9Schema && hasStage8Schema && hasStage7Schema && hasStage6Schema && hasStage5Schema && hasStage4Schema && hasStage3Schema && hasStage2Schema)
        {
            // This branch is reached only when the recorded version is below CurrentVersion,
            // because an equal or higher version with the same flags already returned above. For
            // example, a database that holds every stage's structures but is stamped 7 gets its
            // missing indexes and then a version 9 row.
            await EnsureAllIndexesAsync(context, snapshot, cancellationToken).ConfigureAwait(false);
            // SetVersionAsync can insert here because HasStage2Schema counts SchemaMigrations
            // among its required tables, so that table exists whenever this branch runs. The stamp
            // is written after the indexes and outside any explicit transaction.
            await SetVersionAsync(context, CurrentVersion, cancellationToken).ConfigureAwait(false);
            return;
        }

        // The path is empty for in-memory or unnamed data sources. In that case no backup is taken
        // and migration continues anyway.
        var databasePath = GetDatabasePath(context);
        // File.Exists also covers a named path whose file is not there yet. In that case migration
        // goes ahead without a backup, the same as for an in-memory source.
        if (!string.IsNullOrWhiteSpace(databasePath) && File.Exists(databasePath))
        {
            // The backup is taken before the transaction opens. It needs the connection closed,
            // and it must capture the pre-migration state even if everything below rolls back.
            await CreateBackupAsync(context, databasePath, cancellationToken).ConfigureAwait(false);
        }

        // BeginTransactionAsync opens the connection again if the backup step left it closed.
        // Statements sent through context.Database, including the SaveChangesAsync call in the
        // seed, run within this transaction. The await using disposes it when the method ends,
        // after CommitAsync or RollbackAsync has run.
        await using var transaction = await context.Database.BeginTransactionAsync(cancellationToken).ConfigureAwait(false);

        // Everything from the first stage through the version stamp and the commit sits inside
        // this try. An exception at any point, including one from CommitAsync itself, therefore
        // reaches the rollback below.
        try
        {
            // Stage 2 also adds the address columns to CompanySettings and seeds the catalog. The
            // seed runs only when this stage was missing, so a database that already has stage 2
            // is never reseeded.
            if (!hasStage2Schema)
            {
                await AddCompanySettingsColumnsAsync(context, cancellationToken).ConfigureAwait(false);
                // Among other tables, this creates SchemaMigrations, which SetVersionAsync writes
                // into later. Each CREATE uses IF NOT EXISTS, so a table that is already present
                // keeps its existing shape and rows.
                await CreateStage2TablesAsync(context, cancellationToken).ConfigureAwait(false);
                // Must follow table creation, because SeedCatalogAsync queries ProductCategories,
                // Sizes and Colors through EF Core to decide whether each one is empty.
                await SeedCatalogAsync(context, cancellationToken).ConfigureAwait(false);
            }

            if (!hasStage3Schema)
            {
                // Creates StockMovements without an ExchangeId column, and stage 6 adds that
                // column afterwards. On a fresh database both stages therefore work on this table
                // in sequence within the same transaction.
                await CreateStage3TablesAsync(context, cancellationToken).ConfigureAwait(false);
            }

            if (!hasStage4Schema)
            {
                // HasStage4Schema checks only table names. One missing table out of four therefore
                // triggers all four CREATE TABLE IF NOT EXISTS strings. Tables already present are
                // skipped, and each index statement is skipped when its name already exists.
                await CreateStage4TablesAsync(context, cancellationToken).ConfigureAwait(false);
            }

            if (!hasStage5Schema)
            {
                // CREATE TABLE IF NOT EXISTS leaves an older, narrower table as it is, which is
                // why the column patch follows. Together the two steps bring either a new table or
                // an existing one up to the full column list.
                await CreateStage5TablesAsync(context, cancellationToken).ConfigureAwait(false);
                await EnsureStage5ColumnsAsync(context, cancellationToken).ConfigureAwait(false);
                // The entry snapshot is passed here. Indexes whose names were already present on
                // entry are skipped, and the rest are issued with IF NOT EXISTS.
                await EnsureStage5IndexesAsync(context, snapshot, cancellationToken).ConfigureAwait(false);
                // The schema is reloaded rather than reusing the entry snapshot, because that
                // snapshot predates the tables and columns just created. If the stage is still
                // incomplete, an exception aborts the run and the catch below rolls it back.
                if (!HasStage5Schema(await LoadSchemaAsync(context, cancellationToken).ConfigureAwait(false)))
                {
                    // Thrown inside the try, so the catch rolls back the stage 2 to 5 work already
                    // done in this run and rethrows this exception to the caller.
                    throw new InvalidOperationException("Não foi possível concluir o esquema da Etapa 5.");
                }
            }

            // Stage 6 adds ExchangeId to StockMovements and CashMovements. That is why
            // HasStage6Schema checks those two older tables as well as the new exchange tables.
            if (!hasStage6Schema)
            {
                // Exchanges, ExchangeReturnItems and ReceiptSnapshots declare foreign keys to
                // stage 5 tables such as Sales, SaleItems and CashSessions. The previous stage has
                // put those in place by now.
                await CreateStage6TablesAsync(context, cancellationToken).ConfigureAwait(false);
                // Must come before the index step. IX_StockMovements_ExchangeId and
                // IX_CashMovements_ExchangeId name the ExchangeId column, and SQLite rejects an
                // index on a column that does not exist.
                await EnsureStage6ColumnsAsync(context, cancellationToken).ConfigureAwait(false);
                // Names present on entry are skipped without sending a statement. Other indexes,
                // including those the table creation just issued, are sent again and become no-ops
                // through IF NOT EXISTS.
                await EnsureStage6IndexesAsync(context, snapshot, cancellationToken).ConfigureAwait(false);
                // HasStage6Schema also requires ExchangeId on both movement tables. This reload
                // therefore confirms the ALTER TABLE steps as well as the new tables.
                if (!HasStage6Schema(await LoadSchemaAsync(context, cancellationToken).ConfigureAwait(false)))
                {
                    throw new InvalidOperationException("Não foi possível concluir o esquema da Etapa 6.");
                }
            }

            if (!hasStage7Schema)
            {
                // FinancialEntries references Customers, Suppliers and Purchases from stage 4 and
                // Sales from stage 5. FinancialPayments references PosPaymentMethods, so this
                // stage comes after both of those.
                await CreateStage7TablesAsync(context, cancellationToken).ConfigureAwait(false);
                // There is no column patch for this stage. A finance table that already exists
                // with fewer columns keeps its shape, and the reload check below then aborts the
                // run.
                await EnsureStage7IndexesAsync(context, snapshot, cancellationToken).ConfigureAwait(false);
                if (!HasStage7Schema(await LoadSchemaAsync(context, cancellationToken).ConfigureAwait(false)))
                {
                    throw new InvalidOperationException("Não foi possível concluir o esquema da Etapa 7.");
                }
            }

            // Stage 8 only adds Products.ImageFileName, which is a nullable column, so existing
            // rows need no default.
            if (!hasStage8Schema)
            {
                // The column check inside EnsureStage8ColumnsAsync reads the live Products table,
                // so the ALTER TABLE is skipped whenever ImageFileName is already there.
                await EnsureStage8ColumnsAsync(context, cancellationToken).ConfigureAwait(false);
                // This also requires Products to exist, because HasColumns reports false for a
                // missing table as well as for a missing column.
                if (!HasStage8Schema(await LoadSchemaAsync(context, cancellationToken).ConfigureAwait(false)))
                {
                    throw new InvalidOperationException("Não foi possível concluir o esquema da Etapa 8.");
                }
            }

            // Stage 9 splits the customer and supplier addresses into their own columns.
            if (!hasStage9Schema)
            {
                // No reload check follows this stage, but an ALTER TABLE that fails still throws
                // and reaches the catch below. The Customers and Suppliers tables it alters exist
                // by this point, either from before or from stage 4 in this run.
                await EnsureStage9ColumnsAsync(context, cancellationToken).ConfigureAwait(false);
            }

            // This runs even when stage 8 was already present. A database missing an earlier stage
            // still receives the composite Sales index.
            await EnsureStage8IndexesAsync(context, snapshot, cancellationToken).ConfigureAwait(false);
            // The version is written inside the same transaction, so a rolled-back migration never
            // leaves a current version behind.
            await SetVersionAsync(context, CurrentVersion, cancellationToken).ConfigureAwait(false);
            // After the commit, the next GetVersionAsync returns at least CurrentVersion. A repeat
            // call whose flags are all true then takes the fast path.
            await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
        }
        catch
        {
            // Any failure, including the stage verification exceptions above, undoes all DDL and
            // seed data from this run. The exception is then rethrown unchanged.
            await transaction.RollbackAsync(cancellationToken).ConfigureAwait(false);
            // A bare throw keeps the original exception and its stack trace. The caller sees the
            // failing SQL error or the stage message, not a wrapper.
            throw;
        }
    }

    /// <summary>
    /// Tops up indexes for stages 5 through 8 only. Stage 2 to 4 indexes are created together with
    /// their tables and are not re-checked here.
    /// </summary>
    private static async Task EnsureAllIndexesAsync(AppDbContext context, SchemaSnapshot snapshot, CancellationToken cancellationToken)
    {
        // All four calls receive the same snapshot.Indexes set, which ExecuteMissingIndexesAsync
        // extends as it goes. The stages are visited in ascending order, and each call issues only
        // the indexes belonging to that stage.
        await EnsureStage5IndexesAsync(context, snapshot, cancellationToken).ConfigureAwait(false);
        await EnsureStage6IndexesAsync(context, snapshot, cancellationToken).ConfigureAwait(false);
        await EnsureStage7IndexesAsync(context, snapshot, cancellationToken).ConfigureAwait(false);
        await EnsureStage8IndexesAsync(context, snapshot, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Runs each CREATE INDEX statement unless its name is already in existingIndexes. The set is
    /// mutated: names are added as they run, so a repeated name later in the list, or in a later
    /// call sharing the same set, is skipped.
    /// </summary>
    private static async Task ExecuteMissingIndexesAsync(
        AppDbContext context,
        IReadOnlyList<string> statements,
        HashSet<string> existingIndexes,
        CancellationToken cancellationToken)
    {
        // Statements run in list order, one ExecuteSqlRawAsync call each. A failure stops the loop
        // and leaves the later statements unrun.
        foreach (var statement in statements)
        {
            // A null name comes back for any statement whose text does not match the single-line
            // pattern ReadIndexName expects.
            var name = ReadIndexName(statement);
            // When no name can be parsed, the statement still runs and relies on its own IF NOT
            // EXISTS clause.
            if (!string.IsNullOrEmpty(name) && !existingIndexes.Add(name))
            {
                // HashSet.Add returns false for a name already in the set, meaning the index
                // existed on entry or was issued earlier through the same set. The set compares
                // case-insensitively, so IX_Sales_Status and ix_sales_status count as one name.
                continue;
            }

            // Reached for new names and for unparsed statements. The name has already been added
            // to the set at this point, so the set lists it as handled even if this statement
            // throws. Within ApplyAsync, that exception ends the run anyway.
            await context.Database.ExecuteSqlRawAsync(statement, cancellationToken)
                .ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Takes the index name from single-line DDL. For example, "CREATE INDEX IF NOT EXISTS
    /// IX_Sales_Status ON Sales (Status);" yields "IX_Sales_Status". It returns null when the text
    /// has no "EXISTS " marker or no " ON " after it, for instance when ON starts a new line.
    /// </summary>
    private static string? ReadIndexName(string statement)
    {
        // The ordinal search is case-sensitive, so a statement written with lowercase "exists"
        // yields no marker and no name. The first occurrence is used, so this has to be the IF NOT
        // EXISTS clause of the index itself.
        var marker = statement.IndexOf("EXISTS ", StringComparison.Ordinal);
        if (marker < 0)
        {
            return null;
        }

        // Moves past the marker and its trailing space. For "CREATE UNIQUE INDEX IF NOT EXISTS
        // IX_CashSessions_OpenTerminal ON CashSessions (TerminalCode) WHERE Status = 'OPEN';" the
        // position now sits on the first letter of IX_CashSessions_OpenTerminal.
        marker += "EXISTS ".Length;
        // The first " ON " after the marker ends the name, and later text such as a WHERE clause
        // is ignored, so the example above yields IX_CashSessions_OpenTerminal. The surrounding
        // spaces keep a name that merely contains the letters ON, such as one ending in _ONE, from
        // being cut short.
        var end = statement.IndexOf(" ON ", marker, StringComparison.Ordinal);
        // When end is not past marker (an empty name), null is returned instead of an empty
        // string.
        return end > marker ? statement[marker..end].Trim() : null;
    }

    /// <summary>
    /// Reads table, column and index names from sqlite_master in three queries. All lookups built
    /// from them are case-insensitive, matching SQLite's treatment of identifiers.
    /// </summary>
    private static async Task<SchemaSnapshot> LoadSchemaAsync(AppDbContext context, CancellationToken cancellationToken)
    {
        // Each call builds a new snapshot and nothing is cached between calls. That is what lets
        // ApplyAsync reload the schema after a stage's DDL.
        var snapshot = new SchemaSnapshot();

        // Lists every table, including SQLite's internal sqlite_sequence once an AUTOINCREMENT
        // table such as StockMovements or CashMovements exists. The type filter leaves out views
        // and triggers.
        await using (var tableCommand = CreateCommand(context, "SELECT name FROM sqlite_master WHERE type = 'table';", cancellationToken))
        await using (var tableReader = await tableCommand.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false))
        {
            while (await tableReader.ReadAsync(cancellationToken).ConfigureAwait(false))
            {
                snapshot.Tables.Add(tableReader.GetString(0));
            }
        }

        await using (var columnCommand = CreateCommand(
            context,
            "SELECT m.name, p.name FROM sqlite_master m JOIN pragma_table_info(m.name) p WHERE m.type = 'table';",
            cancellationToken))
        await using (var columnReader = await columnCommand.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false))
        {
            while (await columnReader.ReadAsync(cancellationToken).ConfigureAwait(false))
            {
                var table = columnReader.GetString(0);
                // The first row for a table creates its column set, and later rows for the same
                // table reuse it. A table absent from sqlite_master therefore never gets an entry,
                // and HasColumns reports false for it.
                if (!snapshot.Columns.TryGetValue(table, out var columns))
                {
                    columns = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                    snapshot.Columns[table] = columns;
                }

                columns.Add(columnReader.GetString(1));
            }
        }

        // Index names include SQLite's automatic sqlite_autoindex_ entries, which back TEXT
        // PRIMARY KEY and UNIQUE constraints. None of them match the IX_ names used in this class,
        // so they have no effect on the skip checks.
        await using (var indexCommand = CreateCommand(context, "SELECT name FROM sqlite_master WHERE type = 'index';", cancellationToken))
        await using (var indexReader = await indexCommand.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false))
        {
            while (await indexReader.ReadAsync(cancellationToken).ConfigureAwait(false))
            {
                snapshot.Indexes.Add(indexReader.GetString(0));
            }
        }

        return snapshot;
    }

    /// <summary>
    /// A point-in-time view of the schema. It is never refreshed, so callers reload it when they
    /// need the state after DDL.
    /// </summary>
    private sealed class SchemaSnapshot
    {
        /// <summary>
        /// Table names from sqlite_master, compared without regard to case, so "sales" and "Sales"
        /// match.
        /// </summary>
        public HashSet<string> Tables { get; } = new(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Maps each table name to its column names. The keys and every inner set built in
        /// LoadSchemaAsync all ignore case.
        /// </summary>
        public Dictionary<string, HashSet<string>> Columns { get; } = new(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Index names, including automatic ones. ExecuteMissingIndexesAsync adds to this set, so
        /// after an index top-up it no longer reflects only the database as it was loaded.
        /// </summary>
        public HashSet<string> Indexes { get; } = new(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Returns false when the table is absent, not only when a column is missing. A single call
        /// therefore checks that the table exists as well as its columns.
        /// </summary>
        public bool HasColumns(string table, params string[] required)
        {
            // With an empty required list, the result is simply whether the table has an entry.
            // For a Products table with columns Id and Name, HasColumns("Products", "id") is true
            // because the set ignores case. Adding "ImageFileName" to the list makes it false.
            return Columns.TryGetValue(table, out var columns) && required.All(columns.Contains);
        }
    }

    /// <summary>
    /// Returns 0 when SchemaMigrations is missing. An existing but empty table also gives 0,
    /// through COALESCE over a NULL MAX.
    /// </summary>
    private static async Task<int> GetVersionAsync(SchemaSnapshot snapshot, AppDbContext context, CancellationToken cancellationToken)
    {
        // Checking the snapshot first avoids a "no such table" error from the query below on a
        // database that predates stage 2.
        if (!snapshot.Tables.Contains("SchemaMigrations"))
        {
            return 0;
        }

        // MAX picks the highest stamp, so rows for older versions never lower the result. A stamp
        // of 9 alongside rows for 2 and 5 reads back as 9.
        await using var command = CreateCommand(context, "SELECT COALESCE(MAX(Version), 0) FROM SchemaMigrations;", cancellationToken);
        // SQLite integers are 64-bit, so the scalar can arrive as a long. Convert.ToInt32 accepts
        // that and throws OverflowException for a value beyond the int range.
        var value = await command.ExecuteScalarAsync(cancellationToken).ConfigureAwait(false);
        // ExecuteScalar returns null only when there is no row. COALESCE guarantees one row here,
        // so the "?? 0" covers that remaining case.
        return Convert.ToInt32(value ?? 0);
    }

    /// <summary>
    /// Version is the primary key, so INSERT OR REPLACE keeps one row per version. Re-stamping the
    /// same version only refreshes AppliedAtUtc, which is stored as an ISO 8601 round-trip ("O")
    /// UTC string.
    /// </summary>
    private static async Task SetVersionAsync(AppDbContext context, int version, CancellationToken cancellationToken)
    {
        // The statement is parameterised rather than built by concatenation. AddParameter binds
        // both values before execution.
        await using var command = CreateCommand(
            context,
            "INSERT OR REPLACE INTO SchemaMigrations (Version, AppliedAtUtc) VALUES (@version, @appliedAtUtc);",
            cancellationToken);
        // Bound as an int and stored in the INTEGER Version column, the primary key that INSERT OR
        // REPLACE matches on.
        AddParameter(command, "@version", version);
        // "O" formatting of a UTC DateTime ends in Z and always carries seven fractional-second
        // digits. The strings are therefore fixed width, and their text order matches time order.
        AddParameter(command, "@appliedAtUtc", DateTime.UtcNow.ToString("O"));
        await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Stage 2 counts as present only when all fourteen tables exist and CompanySettings has every
    /// address column. A table with an older shape therefore still triggers the stage.
    /// </summary>
    private static bool HasStage2Schema(SchemaSnapshot snapshot)
    {
        // Fourteen names are listed. If any one is absent, the method returns false before the
        // column check, so a missing Users table and a missing address column both lead into the
        // stage 2 branch.
        var requiredTables = new[]
        {
            "Users",
            "Roles",
            "Permissions",
            "UserRoles",
            "RolePermissions",
            "AppSettings",
            "CompanySettings",
            "Brands",
            "ProductCategories",
            "Sizes",
            "Colors",
            "Products",
            "ProductVariants",
            "SchemaMigrations"
        };

        // Any stops at the first missing table, and the lookup ignores case through the snapshot's
        // comparer.
        if (requiredTables.Any(table => !snapshot.Tables.Contains(table)))
        {
            return false;
        }

        // These are the same seven columns that AddCompanySettingsColumnsAsync can add. Once that
        // method has run on an existing CompanySettings table, this check passes.
        return snapshot.HasColumns(
            "CompanySettings",
            "StateRegistration",
            "Cep",
            "Number",
            "Complement",
            "Neighborhood",
            "City",
            "State");
    }

    /// <summary>
    /// Stage 3 is present when StockMovements exists with the eight listed columns. Id, Reference,
    /// UserId and Notes are also created by CreateStage3TablesAsync but are not required here;
    /// HasStage6Schema checks them together with ExchangeId.
    /// </summary>
    private static bool HasStage3Schema(SchemaSnapshot snapshot)
    {
        // This returns early for a missing table. HasColumns below would report false in that case
        // as well.
        if (!snapshot.Tables.Contains("StockMovements"))
        {
            return false;
        }

        return snapshot.HasColumns(
            "StockMovements",
            "ProductId",
            "ProductVariantId",
            "MovementType",
            "Quantity",
            "PreviousQuantity",
            "NewQuantity",
            "Reason",
            "CreatedAtUtc");
    }

    /// <summary>
    /// Stage 4 checks table presence only, not columns.
    /// </summary>
    private static bool HasStage4Schema(SchemaSnapshot snapshot)
    {
        // A Customers or Suppliers table in any shape satisfies this check. Their stage 9 columns
        // are verified separately by HasStage9Schema.
        return new[] { "Customers", "Suppliers", "Purchases", "PurchaseItems" }
            .All(snapshot.Tables.Contains);
    }

    /// <summary>
    /// Each HasColumns call also requires its table to exist. The stage is complete only when all
    /// seven point-of-sale tables have every listed column.
    /// </summary>
    private static bool HasStage5Schema(SchemaSnapshot snapshot)
    {
        // Evaluation short-circuits, so the first table that is missing or lacks a listed column
        // ends the check. The lists match the columns CreateStage5TablesAsync defines, so a table
        // created by this run passes.
        return snapshot.HasColumns(
                "PosPaymentMethods",
                "Id",
                "Code",
                "Name",
                "IsActive",
                "AcceptsTenderedAmount",
                "SortOrder",
                "IsSystem",
                "CreatedAtUtc",
                "UpdatedAtUtc") &&
            snapshot.HasColumns(
                "CashSessions",
                "Id",
                "TerminalCode",
                "Status",
                "OpenedByUserId",
                "OpenedAtUtc",
                "ClosedByUserId",
                "ClosedAtUtc",
                "NextSaleNumber",
                "Notes",
                "CreatedAtUtc",
                "UpdatedAtUtc") &&
            snapshot.HasColumns(
                "CashMovements",
                "Id",
                "CashSessionId",
                "MovementType",
                "PosPaymentMethodId",
                "Amount",
                "Reason",
                "Reference",
                "SalePaymentId",
                "UserId",
                "CreatedAtUtc") &&
            snapshot.HasColumns(
                "CashClosingCounts",
                "Id",
                "CashSessionId",
                "PosPaymentMethodId",
                "ExpectedAmount",
                "CountedAmount",
                "DifferenceAmount",
                "CreatedAtUtc") &&
            snapshot.HasColumns(
                "Sales",
                "Id",
                "SaleNumber",
                "Status",
                "TerminalCode",
                "CustomerId",
                "CashSessionId",
                "SellerUserId",
                "SellerName",
                "Subtotal",
                "Discount",
                "Total",
                "ChangeAmount",
                "Notes",
                "CreatedAtUtc",
                "UpdatedAtUtc",
                "SuspendedAtUtc",
                "CompletedAtUtc",
                "CancelledAtUtc") &&
            snapshot.HasColumns(
                "SaleItems",
                "Id",
                "SaleId",
                "ProductId",
                "ProductVariantId",
                "ProductCode",
                "ProductName",
                "VariantCode",
                "SizeName",
                "ColorName",
                "Barcode",
                "Quantity",
                "UnitPrice",
                "Discount",
                "Total") &&
            snapshot.HasColumns(
                "SalePayments",
                "Id",
                "SaleId",
                "PosPaymentMethodId",
                "PaymentCode",
                "PaymentName",
                "Amount",
                "TenderedAmount",
                "Reference",
                "CreatedAtUtc");
    }

    /// <summary>
    /// Covers the four exchange and receipt tables plus StockMovements and CashMovements, each with
    /// its full column set. The movement-table checks need the ExchangeId column that
    /// EnsureStage6ColumnsAsync adds, so the new tables alone do not complete this stage.
    /// </summary>
    private static bool HasStage6Schema(SchemaSnapshot snapshot)
    {
        return snapshot.HasColumns(
                "Exchanges",
                "Id",
                "ExchangeNumber",
                "OriginalSaleId",
                "CashSessionId",
                "UserId",
                "UserName",
                "Status",
                "ReturnedAmount",
                "ReplacementAmount",
                "DifferenceAmount",
                "SettlementType",
                "SettlementAmount",
                "PosPaymentMethodId",
                "Notes",
                "CreatedAtUtc",
                "CompletedAtUtc") &&
            snapshot.HasColumns(
                "ExchangeReturnItems",
                "Id",
                "ExchangeId",
                "SaleItemId",
                "ProductId",
                "ProductVariantId",
                "ProductCode",
                "ProductName",
                "VariantCode",
                "SizeName",
                "ColorName",
                "Barcode",
                "Quantity",
                "UnitPrice",
                "Total") &&
            snapshot.HasColumns(
                "ExchangeReplacementItems",
                "Id",
                "ExchangeId",
                "ProductId",
                "ProductVariantId",
                "ProductCode",
                "ProductName",
                "VariantCode",
                "SizeName",
                "ColorName",
                "Barcode",
                "Quantity",
                "UnitPrice",
                "Total") &&
            snapshot.HasColumns(
                "ReceiptSnapshots",
                "Id",
                "SaleId",
                "ExchangeId",
                "DocumentType",
                "DocumentNumber",
                "IssuedAtUtc",
                "LegalName",
                "TradeName",
                "Cnpj",
                "StateRegistration",
                "Phone",
                "Email",
                "Address",
                "LogoPath",
                "ShowLogoOnDocuments",
                "SellerName",
                "CashTerminal",
                "Subtotal",
                "Discount",
                "Total",
                "ChangeAmount",
                "ItemsJson",
                "PaymentsJson",
                "FooterText",
                "CreatedAtUtc") &&
            snapshot.HasColumns(
                "StockMovements",
                "Id",
                "ProductId",
                "ProductVariantId",
                "MovementType",
                "Quantity",
                "PreviousQuantity",
                "NewQuantity",
                "Reason",
                "Reference",
                "UserId",
                "ExchangeId",
                "Notes",
                "CreatedAtUtc") &&
            snapshot.HasColumns(
                "CashMovements",
                "Id",
                "CashSessionId",
                "MovementType",
                "PosPaymentMethodId",
                "Amount",
                "Reason",
                "Reference",
                "SalePaymentId",
                "ExchangeId",
                "UserId",
                "CreatedAtUtc");
    }

    /// <summary>
    /// Checks the three finance tables against every column that CreateStage7TablesAsync defines.
    /// This stage has no separate column-patching step.
    /// </summary>
    private static bool HasStage7Schema(SchemaSnapshot snapshot)
    {
        return snapshot.HasColumns(
                "FinancialCategories",
                "Id",
                "Name",
                "NormalizedName",
                "Type",
                "Description",
                "IsActive",
                "CreatedAtUtc",
                "UpdatedAtUtc") &&
            snapshot.HasColumns(
                "FinancialEntries",
                "Id",
                "EntryType",
                "PartyType",
                "CustomerId",
                "SupplierId",
                "CategoryId",
                "Description",
                "Reference",
                "Amount",
                "PaidAmount",
                "IssueDateUtc",
                "DueDateUtc",
                "Notes",
                "Origin",
                "SourcePurchaseId",
                "SourceSaleId",
                "Status",
                "CreatedByUserId",
                "CreatedAtUtc",
                "UpdatedAtUtc") &&
            snapshot.HasColumns(
                "FinancialPayments",
                "Id",
                "EntryId",
                "PaymentDateUtc",
                "Amount",
                "PosPaymentMethodId",
                "Notes",
                "IsReversed",
                "ReversedAtUtc",
                "ReversedByUserId",
                "CreatedByUserId",
                "CreatedAtUtc");
    }

    /// <summary>
    /// Stage 8 needs only ImageFileName on Products. The composite Sales index that goes with it is
    /// not part of this check; it is topped up on every path through ApplyAsync instead.
    /// </summary>
    private static bool HasStage8Schema(SchemaSnapshot snapshot)
    {
        return snapshot.HasColumns("Products", "ImageFileName");
    }

    private static bool HasStage9Schema(SchemaSnapshot snapshot)
    {
        // Customers must also have TradeName, while Suppliers already gets TradeName from
        // CreateStage4TablesAsync and is checked only for the address columns. Both checks require
        // Street, which no earlier stage in this class creates.
        return snapshot.HasColumns("Customers", "TradeName", "StateRegistration", "Cep", "Street", "Number", "Complement", "Neighborhood", "City", "State") &&
            snapshot.HasColumns("Suppliers", "StateRegistration", "Cep", "Street", "Number", "Complement", "Neighborhood", "City", "State");
    }

    /// <summary>
    /// Adds the split address columns to Customers and Suppliers, skipping those already present.
    /// </summary>
    private static async Task EnsureStage9ColumnsAsync(AppDbContext context, CancellationToken cancellationToken)
    {
        // One shared list of eight address columns. Customers receives the same list with
        // TradeName placed in front by the collection spread.
        var addressColumns = new[] { "StateRegistration", "Cep", "Street", "Number", "Complement", "Neighborhood", "City", "State" };
        var columnDefinitions = new Dictionary<string, string[]>(StringComparer.OrdinalIgnoreCase)
        {
            ["Customers"] = ["TradeName", .. addressColumns],
            ["Suppliers"] = addressColumns
        };

        foreach (var definition in columnDefinitions)
        {
            // Reads the live columns, so running this method again after an earlier pass adds only
            // what is still absent.
            var existing = await GetColumnsAsync(context, definition.Key, cancellationToken).ConfigureAwait(false);
            // The filter is evaluated against the set read before any ALTER on this table. That is
            // enough because each column name appears only once per list.
            foreach (var column in definition.Value.Where(column => !existing.Contains(column)))
            {
                // Every added column is TEXT NOT NULL DEFAULT '', since SQLite requires a default
                // for a NOT NULL column added to a table that may have rows. Existing customers
                // and suppliers therefore read empty strings, not NULL, in the new columns.
                var statement = $"ALTER TABLE \"{definition.Key}\" ADD COLUMN \"{column}\" TEXT NOT NULL DEFAULT '';";
                await context.Database.ExecuteSqlRawAsync(statement, cancellationToken).ConfigureAwait(false);
            }
        }
    }

    /// <summary>
    /// Adds missing CompanySettings columns one by one. Each uses NOT NULL DEFAULT '' because
    /// SQLite rejects adding a NOT NULL column without a default when rows may exist.
    /// </summary>
    private static async Task AddCompanySettingsColumnsAsync(AppDbContext context, CancellationToken cancellationToken)
    {
        // Only one table is listed, but the definitions have the same (Name, Type) shape as the
        // stage 5 and stage 6 patch lists, so the loop below works the same way in all three.
        var columnDefinitions = new Dictionary<string, (string Name, string Type)[]>(StringComparer.OrdinalIgnoreCase)
        {
            ["CompanySettings"] =
            [
                ("StateRegistration", "TEXT NOT NULL DEFAULT ''"),
                ("Cep", "TEXT NOT NULL DEFAULT ''"),
                ("Number", "TEXT NOT NULL DEFAULT ''"),
                ("Complement", "TEXT NOT NULL DEFAULT ''"),
                ("Neighborhood", "TEXT NOT NULL DEFAULT ''"),
                ("City", "TEXT NOT NULL DEFAULT ''"),
                ("State", "TEXT NOT NULL DEFAULT ''")
            ]
        };

        foreach (var definition in columnDefinitions)
        {
            // The columns are read from the live table rather than the entry snapshot. A column
            // added earlier in the same run is therefore not added twice.
            var existing = await GetColumnsAsync(context, definition.Key, cancellationToken).ConfigureAwait(false);
            foreach (var column in definition.Value)
            {
                // Compared case-insensitively, so a column spelled cep in an older table counts as
                // present and is left untouched.
                if (!existing.Contains(column.Name))
                {
                    // The table and column names are double-quoted, and the type string with its
                    // NOT NULL DEFAULT '' clause is appended exactly as written in the definition.
                    var statement = $"ALTER TABLE \"{definition.Key}\" ADD COLUMN \"{column.Name}\" {column.Type};";
                    await context.Database.ExecuteSqlRawAsync(statement, cancellationToken).ConfigureAwait(false);
                }
            }
        }
    }

    /// <summary>
    /// Each string may hold several statements, a table plus its indexes, executed in one call.
    /// Tables are listed so that foreign key targets are created first: Brands and
    /// ProductCategories before Products, and Products before ProductVariants.
    /// </summary>
    private static async Task CreateStage2TablesAsync(AppDbContext context, CancellationToken cancellationToken)
    {
        // Seven strings, each run as one command. Money columns such as CostPrice and SalePrice
        // are TEXT with a default of '0', and flags such as IsActive are INTEGER with a default of
        // 1.
        var statements = new[]
        {
            """
            CREATE TABLE IF NOT EXISTS SchemaMigrations (
                Version INTEGER NOT NULL PRIMARY KEY,
                AppliedAtUtc TEXT NOT NULL
            );
            """,
            """
            CREATE TABLE IF NOT EXISTS Brands (
                Id TEXT NOT NULL PRIMARY KEY,
                Name TEXT NOT NULL,
                NormalizedName TEXT NOT NULL,
                IsActive INTEGER NOT NULL DEFAULT 1,
                CreatedAtUtc TEXT NOT NULL,
                UpdatedAtUtc TEXT NOT NULL
            );
            CREATE UNIQUE INDEX IF NOT EXISTS IX_Brands_NormalizedName ON Brands (NormalizedName);
            """,
            """
            CREATE TABLE IF NOT EXISTS ProductCategories (
                Id TEXT NOT NULL PRIMARY KEY,
                Name TEXT NOT NULL,
                NormalizedName TEXT NOT NULL,
                Description TEXT NOT NULL,
                IsActive INTEGER NOT NULL DEFAULT 1,
                CreatedAtUtc TEXT NOT NULL,
                UpdatedAtUtc TEXT NOT NULL
            );
            CREATE UNIQUE INDEX IF NOT EXISTS IX_ProductCategories_NormalizedName ON ProductCategories (NormalizedName);
            """,
            """
            CREATE TABLE IF NOT EXISTS Sizes (
                Id TEXT NOT NULL PRIMARY KEY,
                Name TEXT NOT NULL,
                NormalizedName TEXT NOT NULL,
                SortOrder INTEGER NOT NULL DEFAULT 0,
                IsActive INTEGER NOT NULL DEFAULT 1,
                CreatedAtUtc TEXT NOT NULL,
                UpdatedAtUtc TEXT NOT NULL
            );
            CREATE UNIQUE INDEX IF NOT EXISTS IX_Sizes_NormalizedName ON Sizes (NormalizedName);
            CREATE INDEX IF NOT EXISTS IX_Sizes_SortOrder ON Sizes (SortOrder);
            """,
            """
            CREATE TABLE IF NOT EXISTS Colors (
                Id TEXT NOT NULL PRIMARY KEY,
                Name TEXT NOT NULL,
                NormalizedName TEXT NOT NULL,
                HexCode TEXT NULL,
                IsActive INTEGER NOT NULL DEFAULT 1,
                CreatedAtUtc TEXT NOT NULL,
                UpdatedAtUtc TEXT NOT NULL
            );
            CREATE UNIQUE INDEX IF NOT EXISTS IX_Colors_NormalizedName ON Colors (NormalizedName);
            """,
            """
            CREATE TABLE IF NOT EXISTS Products (
                Id TEXT NOT NULL PRIMARY KEY,
                InternalCode TEXT NOT NULL,
                Name TEXT NOT NULL,
                Description TEXT NOT NULL,
                BrandId TEXT NULL,
                CategoryId TEXT NULL,
                Unit TEXT NOT NULL,
                CostPrice TEXT NOT NULL DEFAULT '0',
                SalePrice TEXT NOT NULL DEFAULT '0',
                MinimumStock INTEGER NOT NULL DEFAULT 0,
                StockQuantity INTEGER NOT NULL DEFAULT 0,
                IsActive INTEGER NOT NULL DEFAULT 1,
                Observations TEXT NOT NULL,
                CreatedAtUtc TEXT NOT NULL,
                UpdatedAtUtc TEXT NOT NULL,
                FOREIGN KEY (BrandId) REFERENCES Brands (Id) ON DELETE SET NULL,
                FOREIGN KEY (CategoryId) REFERENCES ProductCategories (Id) ON DELETE SET NULL
            );
            CREATE UNIQUE INDEX IF NOT EXISTS IX_Products_InternalCode ON Products (InternalCode);
            CREATE INDEX IF NOT EXISTS IX_Products_Name ON Products (Name);
            """,
            """
            CREATE TABLE IF NOT EXISTS ProductVariants (
                Id TEXT NOT NULL PRIMARY KEY,
                ProductId TEXT NOT NULL,
                SizeId TEXT NULL,
                ColorId TEXT NULL,
                VariantKey TEXT NOT NULL,
                VariantCode TEXT NOT NULL,
                Barcode TEXT NULL,
                SalePrice TEXT NULL,
                StockQuantity INTEGER NOT NULL DEFAULT 0,
                IsActive INTEGER NOT NULL DEFAULT 1,
                CreatedAtUtc TEXT NOT NULL,
                UpdatedAtUtc TEXT NOT NULL,
                FOREIGN KEY (ProductId) REFERENCES Products (Id) ON DELETE CASCADE,
                FOREIGN KEY (SizeId) REFERENCES Sizes (Id) ON DELETE SET NULL,
                FOREIGN KEY (ColorId) REFERENCES Colors (Id) ON DELETE SET NULL
            );
            CREATE UNIQUE INDEX IF NOT EXISTS IX_ProductVariants_ProductId_VariantKey ON ProductVariants (ProductId, VariantKey);
            CREATE INDEX IF NOT EXISTS IX_ProductVariants_Barcode ON ProductVariants (Barcode);
            """
        };

        // IF NOT EXISTS on every table and index lets this loop run over a database that already
        // has some of these tables. Any table that exists is kept exactly as it is.
        foreach (var statement in statements)
        {
            await context.Database.ExecuteSqlRawAsync(statement, cancellationToken).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// One string holds StockMovements and its three indexes. Its Id is INTEGER PRIMARY KEY
    /// AUTOINCREMENT, unlike the TEXT keys of the stage 2 tables. Deleting a product cascades to
    /// its movements, while deleting a variant or a user only clears the link when foreign keys are
    /// enforced.
    /// </summary>
    private static async Task CreateStage3TablesAsync(AppDbContext context, CancellationToken cancellationToken)
    {
        var statements = new[]
        {
            """
            CREATE TABLE IF NOT EXISTS StockMovements (
                Id INTEGER NOT NULL PRIMARY KEY AUTOINCREMENT,
                ProductId TEXT NOT NULL,
                ProductVariantId TEXT NULL,
                MovementType TEXT NOT NULL,
                Quantity INTEGER NOT NULL,
                PreviousQuantity INTEGER NOT NULL,
                NewQuantity INTEGER NOT NULL,
                Reason TEXT NOT NULL,
                Reference TEXT NULL,
                UserId TEXT NULL,
                Notes TEXT NULL,
                CreatedAtUtc TEXT NOT NULL,
                FOREIGN KEY (ProductId) REFERENCES Products (Id) ON DELETE CASCADE,
                FOREIGN KEY (ProductVariantId) REFERENCES ProductVariants (Id) ON DELETE SET NULL,
                FOREIGN KEY (UserId) REFERENCES Users (Id) ON DELETE SET NULL
            );
            CREATE INDEX IF NOT EXISTS IX_StockMovements_ProductId ON StockMovements (ProductId);
            CREATE INDEX IF NOT EXISTS IX_StockMovements_ProductVariantId ON StockMovements (ProductVariantId);
            CREATE INDEX IF NOT EXISTS IX_StockMovements_CreatedAtUtc ON StockMovements (CreatedAtUtc);
            """
        };

        foreach (var statement in statements)
        {
            await context.Database.ExecuteSqlRawAsync(statement, cancellationToken).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Creates Customers and Suppliers with a single Address column, and EnsureStage9ColumnsAsync
    /// later adds the split address columns, so a fresh database passes through both. Purchases
    /// points to Suppliers with RESTRICT, so a supplier that has purchases cannot be deleted while
    /// foreign keys are enforced.
    /// </summary>
    private static async Task CreateStage4TablesAsync(AppDbContext context, CancellationToken cancellationToken)
    {
        // In the Customers and Suppliers tables, the partial unique indexes on NormalizedDocument
        // exclude ''. Any number of records may have no document, while a non-empty document must
        // be unique.
        var statements = new[]
        {
            """
            CREATE TABLE IF NOT EXISTS Customers (
                Id TEXT NOT NULL PRIMARY KEY,
                Name TEXT NOT NULL,
                Document TEXT NOT NULL,
                NormalizedDocument TEXT NOT NULL,
                Phone TEXT NOT NULL,
                WhatsApp TEXT NOT NULL,
                Email TEXT NOT NULL,
                Address TEXT NOT NULL,
                Observations TEXT NOT NULL,
                IsActive INTEGER NOT NULL DEFAULT 1,
                CreatedAtUtc TEXT NOT NULL,
                UpdatedAtUtc TEXT NOT NULL
            );
            CREATE UNIQUE INDEX IF NOT EXISTS IX_Customers_NormalizedDocument
            ON Customers (NormalizedDocument)
            WHERE NormalizedDocument <> '';
            CREATE INDEX IF NOT EXISTS IX_Customers_Name ON Customers (Name);
            """,
            """
            CREATE TABLE IF NOT EXISTS Suppliers (
                Id TEXT NOT NULL PRIMARY KEY,
                LegalName TEXT NOT NULL,
                TradeName TEXT NOT NULL,
                Document TEXT NOT NULL,
                NormalizedDocument TEXT NOT NULL,
                Phone TEXT NOT NULL,
                WhatsApp TEXT NOT NULL,
                Email TEXT NOT NULL,
                Address TEXT NOT NULL,
                Observations TEXT NOT NULL,
                IsActive INTEGER NOT NULL DEFAULT 1,
                CreatedAtUtc TEXT NOT NULL,
                UpdatedAtUtc TEXT NOT NULL
            );
            CREATE UNIQUE INDEX IF NOT EXISTS IX_Suppliers_NormalizedDocument
            ON Suppliers (NormalizedDocument)
            WHERE NormalizedDocument <> '';
            CREATE INDEX IF NOT EXISTS IX_Suppliers_TradeName ON Suppliers (TradeName);
            """,
            """
            CREATE TABLE IF NOT EXISTS Purchases (
                Id TEXT NOT NULL PRIMARY KEY,
                SupplierId TEXT NOT NULL,
                PurchaseDateUtc TEXT NOT NULL,
                DocumentNumber TEXT NOT NULL,
                PaymentMethod TEXT NOT NULL,
                Discount TEXT NOT NULL DEFAULT '0',
                Total TEXT NOT NULL DEFAULT '0',
                Notes TEXT NOT NULL,
                CreatedByUserId TEXT NULL,
                CreatedAtUtc TEXT NOT NULL,
                FOREIGN KEY (SupplierId) REFERENCES Suppliers (Id) ON DELETE RESTRICT,
                FOREIGN KEY (CreatedByUserId) REFERENCES Users (Id) ON DELETE SET NULL
            );
            CREATE INDEX IF NOT EXISTS IX_Purchases_PurchaseDateUtc ON Purchases (PurchaseDateUtc);
            CREATE INDEX IF NOT EXISTS IX_Purchases_SupplierId ON Purchases (SupplierId);
            """,
            """
            CREATE TABLE IF NOT EXISTS PurchaseItems (
                Id TEXT NOT NULL PRIMARY KEY,
                PurchaseId TEXT NOT NULL,
                ProductVariantId TEXT NOT NULL,
                Quantity INTEGER NOT NULL,
                UnitCost TEXT NOT NULL DEFAULT '0',
                Discount TEXT NOT NULL DEFAULT '0',
                Total TEXT NOT NULL DEFAULT '0',
                FOREIGN KEY (PurchaseId) REFERENCES Purchases (Id) ON DELETE CASCADE,
                FOREIGN KEY (ProductVariantId) REFERENCES ProductVariants (Id) ON DELETE RESTRICT
            );
            CREATE INDEX IF NOT EXISTS IX_PurchaseItems_PurchaseId ON PurchaseItems (PurchaseId);
            CREATE INDEX IF NOT EXISTS IX_PurchaseItems_ProductVariantId ON PurchaseItems (ProductVariantId);
            """
        };

        foreach (var statement in statements)
        {
            await context.Database.ExecuteSqlRawAsync(statement, cancellationToken).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Tables that reference others are listed after them, so each foreign key target is created
    /// first.
    /// </summary>
    private static async Task CreateStage5TablesAsync(AppDbContext context, CancellationToken cancellationToken)
    {
        // CashMovements is created here without ExchangeId, which EnsureStage6ColumnsAsync adds
        // later. Sales gets a NULL-able SaleNumber, so a sale can exist before it is numbered.
        var statements = new[]
        {
            """
            CREATE TABLE IF NOT EXISTS PosPaymentMethods (
                Id TEXT NOT NULL PRIMARY KEY,
                Code TEXT NOT NULL,
                Name TEXT NOT NULL,
                IsActive INTEGER NOT NULL DEFAULT 1,
                AcceptsTenderedAmount INTEGER NOT NULL DEFAULT 0,
                SortOrder INTEGER NOT NULL DEFAULT 0,
                IsSystem INTEGER NOT NULL DEFAULT 0,
                CreatedAtUtc TEXT NOT NULL,
                UpdatedAtUtc TEXT NOT NULL
            );
            CREATE UNIQUE INDEX IF NOT EXISTS IX_PosPaymentMethods_Code ON PosPaymentMethods (Code);
            CREATE INDEX IF NOT EXISTS IX_PosPaymentMethods_SortOrder ON PosPaymentMethods (SortOrder);
            """,
            """
            CREATE TABLE IF NOT EXISTS CashSessions (
                Id TEXT NOT NULL PRIMARY KEY,
                TerminalCode TEXT NOT NULL,
                Status TEXT NOT NULL,
                OpenedByUserId TEXT NOT NULL,
                OpenedAtUtc TEXT NOT NULL,
                ClosedByUserId TEXT NULL,
                ClosedAtUtc TEXT NULL,
                NextSaleNumber INTEGER NOT NULL DEFAULT 1,
                Notes TEXT NOT NULL DEFAULT '',
                CreatedAtUtc TEXT NOT NULL,
                UpdatedAtUtc TEXT NOT NULL,
                FOREIGN KEY (OpenedByUserId) REFERENCES Users (Id) ON DELETE RESTRICT,
                FOREIGN KEY (ClosedByUserId) REFERENCES Users (Id) ON DELETE SET NULL
            );
            CREATE INDEX IF NOT EXISTS IX_CashSessions_TerminalCode ON CashSessions (TerminalCode);
            CREATE INDEX IF NOT EXISTS IX_CashSessions_Status ON CashSessions (Status);
            CREATE UNIQUE INDEX IF NOT EXISTS IX_CashSessions_OpenTerminal
            ON CashSessions (TerminalCode)
            WHERE Status = 'OPEN';
            """,
            """
            CREATE TABLE IF NOT EXISTS Sales (
                Id TEXT NOT NULL PRIMARY KEY,
                SaleNumber TEXT NULL,
                Status TEXT NOT NULL,
                TerminalCode TEXT NOT NULL,
                CustomerId TEXT NULL,
                CashSessionId TEXT NOT NULL,
                SellerUserId TEXT NULL,
                SellerName TEXT NOT NULL DEFAULT '',
                Subtotal TEXT NOT NULL DEFAULT '0',
                Discount TEXT NOT NULL DEFAULT '0',
                Total TEXT NOT NULL DEFAULT '0',
                ChangeAmount TEXT NOT NULL DEFAULT '0',
                Notes TEXT NOT NULL DEFAULT '',
                CreatedAtUtc TEXT NOT NULL,
                UpdatedAtUtc TEXT NOT NULL,
                SuspendedAtUtc TEXT NULL,
                CompletedAtUtc TEXT NULL,
                CancelledAtUtc TEXT NULL,
                FOREIGN KEY (CustomerId) REFERENCES Customers (Id) ON DELETE SET NULL,
                FOREIGN KEY (CashSessionId) REFERENCES CashSessions (Id) ON DELETE RESTRICT,
                FOREIGN KEY (SellerUserId) REFERENCES Users (Id) ON DELETE SET NULL
            );
            CREATE UNIQUE INDEX IF NOT EXISTS IX_Sales_SaleNumber
            ON Sales (SaleNumber)
            WHERE SaleNumber IS NOT NULL;
            CREATE INDEX IF NOT EXISTS IX_Sales_Status ON Sales (Status);
            CREATE INDEX IF NOT EXISTS IX_Sales_CreatedAtUtc ON Sales (CreatedAtUtc);
            CREATE INDEX IF NOT EXISTS IX_Sales_CustomerId ON Sales (CustomerId);
            """,
            """
            CREATE TABLE IF NOT EXISTS SaleItems (
                Id TEXT NOT NULL PRIMARY KEY,
                SaleId TEXT NOT NULL,
                ProductId TEXT NULL,
                ProductVariantId TEXT NULL,
                ProductCode TEXT NOT NULL,
                ProductName TEXT NOT NULL,
                VariantCode TEXT NOT NULL,
                SizeName TEXT NOT NULL DEFAULT '',
                ColorName TEXT NOT NULL DEFAULT '',
                Barcode TEXT NULL,
                Quantity INTEGER NOT NULL,
                UnitPrice TEXT NOT NULL DEFAULT '0',
                Discount TEXT NOT NULL DEFAULT '0',
                Total TEXT NOT NULL DEFAULT '0',
                FOREIGN KEY (SaleId) REFERENCES Sales (Id) ON DELETE CASCADE,
                FOREIGN KEY (ProductId) REFERENCES Products (Id) ON DELETE SET NULL,
                FOREIGN KEY (ProductVariantId) REFERENCES ProductVariants (Id) ON DELETE SET NULL
            );
            CREATE INDEX IF NOT EXISTS IX_SaleItems_SaleId ON SaleItems (SaleId);
            CREATE INDEX IF NOT EXISTS IX_SaleItems_ProductVariantId ON SaleItems (ProductVariantId);
            """,
            """
            CREATE TABLE IF NOT EXISTS SalePayments (
                Id TEXT NOT NULL PRIMARY KEY,
                SaleId TEXT NOT NULL,
                PosPaymentMethodId TEXT NULL,
                PaymentCode TEXT NOT NULL,
                PaymentName TEXT NOT NULL,
                Amount TEXT NOT NULL DEFAULT '0',
                TenderedAmount TEXT NOT NULL DEFAULT '0',
                Reference TEXT NULL,
                CreatedAtUtc TEXT NOT NULL,
                FOREIGN KEY (SaleId) REFERENCES Sales (Id) ON DELETE CASCADE,
                FOREIGN KEY (PosPaymentMethodId) REFERENCES PosPaymentMethods (Id) ON DELETE SET NULL
            );
            CREATE INDEX IF NOT EXISTS IX_SalePayments_SaleId ON SalePayments (SaleId);
            CREATE INDEX IF NOT EXISTS IX_SalePayments_PosPaymentMethodId ON SalePayments (PosPaymentMethodId);
            """,
            """
            CREATE TABLE IF NOT EXISTS CashMovements (
                Id INTEGER NOT NULL PRIMARY KEY AUTOINCREMENT,
                CashSessionId TEXT NOT NULL,
                MovementType TEXT NOT NULL,
                PosPaymentMethodId TEXT NULL,
                Amount TEXT NOT NULL DEFAULT '0',
                Reason TEXT NOT NULL,
                Reference TEXT NULL,
                SalePaymentId TEXT NULL,
                UserId TEXT NULL,
                CreatedAtUtc TEXT NOT NULL,
                FOREIGN KEY (CashSessionId) REFERENCES CashSessions (Id) ON DELETE CASCADE,
                FOREIGN KEY (PosPaymentMethodId) REFERENCES PosPaymentMethods (Id) ON DELETE SET NULL,
                FOREIGN KEY (SalePaymentId) REFERENCES SalePayments (Id) ON DELETE SET NULL,
                FOREIGN KEY (UserId) REFERENCES Users (Id) ON DELETE SET NULL
            );
            CREATE INDEX IF NOT EXISTS IX_CashMovements_CashSessionId ON CashMovements (CashSessionId);
            CREATE INDEX IF NOT EXISTS IX_CashMovements_PosPaymentMethodId ON CashMovements (PosPaymentMethodId);
            CREATE INDEX IF NOT EXISTS IX_CashMovements_SalePaymentId ON CashMovements (SalePaymentId);
            CREATE INDEX IF NOT EXISTS IX_CashMovements_CreatedAtUtc ON CashMovements (CreatedAtUtc);
            """,
            """
            CREATE TABLE IF NOT EXISTS CashClosingCounts (
                Id TEXT NOT NULL PRIMARY KEY,
                CashSessionId TEXT NOT NULL,
                PosPaymentMethodId TEXT NULL,
                ExpectedAmount TEXT NOT NULL DEFAULT '0',
                CountedAmount TEXT NOT NULL DEFAULT '0',
                DifferenceAmount TEXT NOT NULL DEFAULT '0',
                CreatedAtUtc TEXT NOT NULL,
                FOREIGN KEY (CashSessionId) REFERENCES CashSessions (Id) ON DELETE CASCADE,
                FOREIGN KEY (PosPaymentMethodId) REFERENCES PosPaymentMethods (Id) ON DELETE SET NULL
            );
            CREATE UNIQUE INDEX IF NOT EXISTS IX_CashClosingCounts_SessionMethod
            ON CashClosingCounts (CashSessionId, PosPaymentMethodId);
            """,
        };

        foreach (var statement in statements)
        {
            await context.Database.ExecuteSqlRawAsync(statement, cancellationToken).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Exchanges holds its original sale and cash session with RESTRICT, so neither can be deleted
    /// while an exchange points at it and foreign keys are enforced. Deleting an exchange cascades
    /// to its return items, replacement items and receipt snapshot.
    /// </summary>
    private static async Task CreateStage6TablesAsync(AppDbContext context, CancellationToken cancellationToken)
    {
        var statements = new[]
        {
            """
            CREATE TABLE IF NOT EXISTS Exchanges (
                Id TEXT NOT NULL PRIMARY KEY,
                ExchangeNumber TEXT NOT NULL,
                OriginalSaleId TEXT NOT NULL,
                CashSessionId TEXT NOT NULL,
                UserId TEXT NULL,
                UserName TEXT NOT NULL DEFAULT '',
                Status TEXT NOT NULL DEFAULT 'COMPLETED',
                ReturnedAmount TEXT NOT NULL DEFAULT '0',
                ReplacementAmount TEXT NOT NULL DEFAULT '0',
                DifferenceAmount TEXT NOT NULL DEFAULT '0',
                SettlementType TEXT NOT NULL DEFAULT 'NONE',
                SettlementAmount TEXT NOT NULL DEFAULT '0',
                PosPaymentMethodId TEXT NULL,
                Notes TEXT NOT NULL DEFAULT '',
                CreatedAtUtc TEXT NOT NULL,
                CompletedAtUtc TEXT NOT NULL,
                FOREIGN KEY (OriginalSaleId) REFERENCES Sales (Id) ON DELETE RESTRICT,
                FOREIGN KEY (CashSessionId) REFERENCES CashSessions (Id) ON DELETE RESTRICT,
                FOREIGN KEY (UserId) REFERENCES Users (Id) ON DELETE SET NULL,
                FOREIGN KEY (PosPaymentMethodId) REFERENCES PosPaymentMethods (Id) ON DELETE SET NULL
            );
            CREATE UNIQUE INDEX IF NOT EXISTS IX_Exchanges_ExchangeNumber ON Exchanges (ExchangeNumber);
            CREATE INDEX IF NOT EXISTS IX_Exchanges_OriginalSaleId ON Exchanges (OriginalSaleId);
            CREATE INDEX IF NOT EXISTS IX_Exchanges_CashSessionId ON Exchanges (CashSessionId);
            CREATE INDEX IF NOT EXISTS IX_Exchanges_CreatedAtUtc ON Exchanges (CreatedAtUtc);
            """,
            """
            CREATE TABLE IF NOT EXISTS ExchangeReturnItems (
                Id TEXT NOT NULL PRIMARY KEY,
                ExchangeId TEXT NOT NULL,
                SaleItemId TEXT NOT NULL,
                ProductId TEXT NULL,
                ProductVariantId TEXT NULL,
                ProductCode TEXT NOT NULL DEFAULT '',
                ProductName TEXT NOT NULL DEFAULT '',
                VariantCode TEXT NOT NULL DEFAULT '',
                SizeName TEXT NOT NULL DEFAULT '',
                ColorName TEXT NOT NULL DEFAULT '',
                Barcode TEXT NULL,
                Quantity INTEGER NOT NULL,
                UnitPrice TEXT NOT NULL DEFAULT '0',
                Total TEXT NOT NULL DEFAULT '0',
                FOREIGN KEY (ExchangeId) REFERENCES Exchanges (Id) ON DELETE CASCADE,
                FOREIGN KEY (SaleItemId) REFERENCES SaleItems (Id) ON DELETE RESTRICT
            );
            CREATE INDEX IF NOT EXISTS IX_ExchangeReturnItems_ExchangeId ON ExchangeReturnItems (ExchangeId);
            CREATE INDEX IF NOT EXISTS IX_ExchangeReturnItems_SaleItemId ON ExchangeReturnItems (SaleItemId);
            """,
            """
            CREATE TABLE IF NOT EXISTS ExchangeReplacementItems (
                Id TEXT NOT NULL PRIMARY KEY,
                ExchangeId TEXT NOT NULL,
                ProductId TEXT NOT NULL,
                ProductVariantId TEXT NOT NULL,
                ProductCode TEXT NOT NULL DEFAULT '',
                ProductName TEXT NOT NULL DEFAULT '',
                VariantCode TEXT NOT NULL DEFAULT '',
                SizeName TEXT NOT NULL DEFAULT '',
                ColorName TEXT NOT NULL DEFAULT '',
                Barcode TEXT NULL,
                Quantity INTEGER NOT NULL,
                UnitPrice TEXT NOT NULL DEFAULT '0',
                Total TEXT NOT NULL DEFAULT '0',
                FOREIGN KEY (ExchangeId) REFERENCES Exchanges (Id) ON DELETE CASCADE,
                FOREIGN KEY (ProductVariantId) REFERENCES ProductVariants (Id) ON DELETE RESTRICT
            );
            CREATE INDEX IF NOT EXISTS IX_ExchangeReplacementItems_ExchangeId ON ExchangeReplacementItems (ExchangeId);
            CREATE INDEX IF NOT EXISTS IX_ExchangeReplacementItems_ProductVariantId ON ExchangeReplacementItems (ProductVariantId);
            """,
            """
            CREATE TABLE IF NOT EXISTS ReceiptSnapshots (
                Id TEXT NOT NULL PRIMARY KEY,
                SaleId TEXT NULL,
                ExchangeId TEXT NULL,
                DocumentType TEXT NOT NULL,
                DocumentNumber TEXT NOT NULL,
                IssuedAtUtc TEXT NOT NULL,
                LegalName TEXT NOT NULL DEFAULT '',
                TradeName TEXT NOT NULL DEFAULT '',
                Cnpj TEXT NOT NULL DEFAULT '',
                StateRegistration TEXT NOT NULL DEFAULT '',
                Phone TEXT NOT NULL DEFAULT '',
                Email TEXT NOT NULL DEFAULT '',
                Address TEXT NOT NULL DEFAULT '',
                LogoPath TEXT NOT NULL DEFAULT '',
                ShowLogoOnDocuments INTEGER NOT NULL DEFAULT 1,
                SellerName TEXT NOT NULL DEFAULT '',
                CashTerminal TEXT NOT NULL DEFAULT '',
                Subtotal TEXT NOT NULL DEFAULT '0',
                Discount TEXT NOT NULL DEFAULT '0',
                Total TEXT NOT NULL DEFAULT '0',
                ChangeAmount TEXT NOT NULL DEFAULT '0',
                ItemsJson TEXT NOT NULL DEFAULT '[]',
                PaymentsJson TEXT NOT NULL DEFAULT '[]',
                FooterText TEXT NOT NULL DEFAULT '',
                CreatedAtUtc TEXT NOT NULL,
                FOREIGN KEY (SaleId) REFERENCES Sales (Id) ON DELETE CASCADE,
                FOREIGN KEY (ExchangeId) REFERENCES Exchanges (Id) ON DELETE CASCADE
            );
            CREATE UNIQUE INDEX IF NOT EXISTS IX_ReceiptSnapshots_SaleId
            ON ReceiptSnapshots (SaleId)
            WHERE SaleId IS NOT NULL;
            CREATE UNIQUE INDEX IF NOT EXISTS IX_ReceiptSnapshots_ExchangeId
            ON ReceiptSnapshots (ExchangeId)
            WHERE ExchangeId IS NOT NULL;
            CREATE INDEX IF NOT EXISTS IX_ReceiptSnapshots_IssuedAtUtc ON ReceiptSnapshots (IssuedAtUtc);
            """
        };

        foreach (var statement in statements)
        {
            await context.Database.ExecuteSqlRawAsync(statement, cancellationToken).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// FinancialEntries links to customers, suppliers, categories, purchases and sales with
    /// RESTRICT, so none of those rows can be deleted while an entry refers to it and foreign keys
    /// are enforced. Payments are removed with their entry through ON DELETE CASCADE.
    /// </summary>
    private static async Task CreateStage7TablesAsync(AppDbContext context, CancellationToken cancellationToken)
    {
        var statements = new[]
        {
            """
            CREATE TABLE IF NOT EXISTS FinancialCategories (
                Id TEXT NOT NULL PRIMARY KEY,
                Name TEXT NOT NULL,
                NormalizedName TEXT NOT NULL,
                Type TEXT NOT NULL,
                Description TEXT NOT NULL DEFAULT '',
                IsActive INTEGER NOT NULL DEFAULT 1,
                CreatedAtUtc TEXT NOT NULL,
                UpdatedAtUtc TEXT NOT NULL
            );
            CREATE UNIQUE INDEX IF NOT EXISTS IX_FinancialCategories_NormalizedName_Type
            ON FinancialCategories (NormalizedName, Type);
            CREATE INDEX IF NOT EXISTS IX_FinancialCategories_Type ON FinancialCategories (Type);
            """,
            """
            CREATE TABLE IF NOT EXISTS FinancialEntries (
                Id TEXT NOT NULL PRIMARY KEY,
                EntryType TEXT NOT NULL,
                PartyType TEXT NOT NULL DEFAULT 'NONE',
                CustomerId TEXT NULL,
                SupplierId TEXT NULL,
                CategoryId TEXT NOT NULL,
                Description TEXT NOT NULL DEFAULT '',
                Reference TEXT NOT NULL DEFAULT '',
                Amount TEXT NOT NULL DEFAULT '0',
                PaidAmount TEXT NOT NULL DEFAULT '0',
                IssueDateUtc TEXT NOT NULL,
                DueDateUtc TEXT NOT NULL,
                Notes TEXT NOT NULL DEFAULT '',
                Origin TEXT NOT NULL DEFAULT 'MANUAL',
                SourcePurchaseId TEXT NULL,
                SourceSaleId TEXT NULL,
                Status TEXT NOT NULL DEFAULT 'OPEN',
                CreatedByUserId TEXT NULL,
                CreatedAtUtc TEXT NOT NULL,
                UpdatedAtUtc TEXT NOT NULL,
                FOREIGN KEY (CustomerId) REFERENCES Customers (Id) ON DELETE RESTRICT,
                FOREIGN KEY (SupplierId) REFERENCES Suppliers (Id) ON DELETE RESTRICT,
                FOREIGN KEY (CategoryId) REFERENCES FinancialCategories (Id) ON DELETE RESTRICT,
                FOREIGN KEY (CreatedByUserId) REFERENCES Users (Id) ON DELETE SET NULL,
                FOREIGN KEY (SourcePurchaseId) REFERENCES Purchases (Id) ON DELETE RESTRICT,
                FOREIGN KEY (SourceSaleId) REFERENCES Sales (Id) ON DELETE RESTRICT
            );
            CREATE INDEX IF NOT EXISTS IX_FinancialEntries_EntryType ON FinancialEntries (EntryType);
            CREATE INDEX IF NOT EXISTS IX_FinancialEntries_DueDateUtc ON FinancialEntries (DueDateUtc);
            CREATE INDEX IF NOT EXISTS IX_FinancialEntries_Status ON FinancialEntries (Status);
            CREATE INDEX IF NOT EXISTS IX_FinancialEntries_CustomerId ON FinancialEntries (CustomerId);
            CREATE INDEX IF NOT EXISTS IX_FinancialEntries_SupplierId ON FinancialEntries (SupplierId);
            CREATE INDEX IF NOT EXISTS IX_FinancialEntries_CategoryId ON FinancialEntries (CategoryId);
            CREATE UNIQUE INDEX IF NOT EXISTS IX_FinancialEntries_SourcePurchaseId
            ON FinancialEntries (SourcePurchaseId)
            WHERE SourcePurchaseId IS NOT NULL;
            CREATE UNIQUE INDEX IF NOT EXISTS IX_FinancialEntries_SourceSaleId
            ON FinancialEntries (SourceSaleId)
            WHERE SourceSaleId IS NOT NULL;
            """,
            """
            CREATE TABLE IF NOT EXISTS FinancialPayments (
                Id TEXT NOT NULL PRIMARY KEY,
                EntryId TEXT NOT NULL,
                PaymentDateUtc TEXT NOT NULL,
                Amount TEXT NOT NULL DEFAULT '0',
                PosPaymentMethodId TEXT NULL,
                Notes TEXT NOT NULL DEFAULT '',
                IsReversed INTEGER NOT NULL DEFAULT 0,
                ReversedAtUtc TEXT NULL,
                ReversedByUserId TEXT NULL,
                CreatedByUserId TEXT NULL,
                CreatedAtUtc TEXT NOT NULL,
                FOREIGN KEY (EntryId) REFERENCES FinancialEntries (Id) ON DELETE CASCADE,
                FOREIGN KEY (PosPaymentMethodId) REFERENCES PosPaymentMethods (Id) ON DELETE SET NULL,
                FOREIGN KEY (CreatedByUserId) REFERENCES Users (Id) ON DELETE SET NULL
            );
            CREATE INDEX IF NOT EXISTS IX_FinancialPayments_EntryId ON FinancialPayments (EntryId);
            CREATE INDEX IF NOT EXISTS IX_FinancialPayments_PaymentDateUtc ON FinancialPayments (PaymentDateUtc);
            """
        };

        foreach (var statement in statements)
        {
            await context.Database.ExecuteSqlRawAsync(statement, cancellationToken).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Patches stage 5 tables that exist with fewer columns. Each added NOT NULL column needs a
    /// default for the existing rows, for example Status defaults to 'CLOSED' on CashSessions and
    /// to 'SUSPENDED' on Sales. Columns already present are left as they are.
    /// </summary>
    private static async Task EnsureStage5ColumnsAsync(AppDbContext context, CancellationToken cancellationToken)
    {
        // Lists the full column set for each stage 5 table, with definitions that give every NOT
        // NULL column a default, so each column can be added to a table that has rows. Nullable
        // links such as ClosedByUserId or CustomerId are added as plain TEXT NULL.
        var definitions = new Dictionary<string, (string Name, string Type)[]>(StringComparer.OrdinalIgnoreCase)
        {
            ["PosPaymentMethods"] =
            [
                ("Id", "TEXT NOT NULL DEFAULT ''"),
                ("Code", "TEXT NOT NULL DEFAULT ''"),
                ("Name", "TEXT NOT NULL DEFAULT ''"),
                ("IsActive", "INTEGER NOT NULL DEFAULT 1"),
                ("AcceptsTenderedAmount", "INTEGER NOT NULL DEFAULT 0"),
                ("SortOrder", "INTEGER NOT NULL DEFAULT 0"),
                ("IsSystem", "INTEGER NOT NULL DEFAULT 0"),
                ("CreatedAtUtc", "TEXT NOT NULL DEFAULT ''"),
                ("UpdatedAtUtc", "TEXT NOT NULL DEFAULT ''")
            ],
            ["CashSessions"] =
            [
                ("Id", "TEXT NOT NULL DEFAULT ''"),
                ("TerminalCode", "TEXT NOT NULL DEFAULT ''"),
                ("Status", "TEXT NOT NULL DEFAULT 'CLOSED'"),
                ("OpenedByUserId", "TEXT NOT NULL DEFAULT ''"),
                ("OpenedAtUtc", "TEXT NOT NULL DEFAULT ''"),
                ("ClosedByUserId", "TEXT NULL"),
                ("ClosedAtUtc", "TEXT NULL"),
                ("NextSaleNumber", "INTEGER NOT NULL DEFAULT 1"),
                ("Notes", "TEXT NOT NULL DEFAULT ''"),
                ("CreatedAtUtc", "TEXT NOT NULL DEFAULT ''"),
                ("UpdatedAtUtc", "TEXT NOT NULL DEFAULT ''")
            ],
            ["CashMovements"] =
            [
                ("CashSessionId", "TEXT NOT NULL DEFAULT ''"),
                ("MovementType", "TEXT NOT NULL DEFAULT ''"),
                ("PosPaymentMethodId", "TEXT NULL"),
                ("Amount", "TEXT NOT NULL DEFAULT '0'"),
                ("Reason", "TEXT NOT NULL DEFAULT ''"),
                ("Reference", "TEXT NULL"),
                ("SalePaymentId", "TEXT NULL"),
                ("UserId", "TEXT NULL"),
                ("CreatedAtUtc", "TEXT NOT NULL DEFAULT ''")
            ],
            ["CashClosingCounts"] =
            [
                ("Id", "TEXT NOT NULL DEFAULT ''"),
                ("CashSessionId", "TEXT NOT NULL DEFAULT ''"),
                ("PosPaymentMethodId", "TEXT NULL"),
                ("ExpectedAmount", "TEXT NOT NULL DEFAULT '0'"),
                ("CountedAmount", "TEXT NOT NULL DEFAULT '0'"),
                ("DifferenceAmount", "TEXT NOT NULL DEFAULT '0'"),
                ("CreatedAtUtc", "TEXT NOT NULL DEFAULT ''")
            ],
            ["Sales"] =
            [
                ("Id", "TEXT NOT NULL DEFAULT ''"),
                ("SaleNumber", "TEXT NULL"),
                ("Status", "TEXT NOT NULL DEFAULT 'SUSPENDED'"),
                ("TerminalCode", "TEXT NOT NULL DEFAULT ''"),
                ("CustomerId", "TEXT NULL"),
                ("CashSessionId", "TEXT NOT NULL DEFAULT ''"),
                ("SellerUserId", "TEXT NULL"),
                ("SellerName", "TEXT NOT NULL DEFAULT ''"),
                ("Subtotal", "TEXT NOT NULL DEFAULT '0'"),
                ("Discount", "TEXT NOT NULL DEFAULT '0'"),
                ("Total", "TEXT NOT NULL DEFAULT '0'"),
                ("ChangeAmount", "TEXT NOT NULL DEFAULT '0'"),
                ("Notes", "TEXT NOT NULL DEFAULT ''"),
                ("CreatedAtUtc", "TEXT NOT NULL DEFAULT ''"),
                ("UpdatedAtUtc", "TEXT NOT NULL DEFAULT ''"),
                ("SuspendedAtUtc", "TEXT NULL"),
                ("CompletedAtUtc", "TEXT NULL"),
                ("CancelledAtUtc", "TEXT NULL")
            ],
            ["SaleItems"] =
            [
                ("Id", "TEXT NOT NULL DEFAULT ''"),
                ("SaleId", "TEXT NOT NULL DEFAULT ''"),
                ("ProductId", "TEXT NULL"),
                ("ProductVariantId", "TEXT NULL"),
                ("ProductCode", "TEXT NOT NULL DEFAULT ''"),
                ("ProductName", "TEXT NOT NULL DEFAULT ''"),
                ("VariantCode", "TEXT NOT NULL DEFAULT ''"),
                ("SizeName", "TEXT NOT NULL DEFAULT ''"),
                ("ColorName", "TEXT NOT NULL DEFAULT ''"),
                ("Barcode", "TEXT NULL"),
                ("Quantity", "INTEGER NOT NULL DEFAULT 0"),
                ("UnitPrice", "TEXT NOT NULL DEFAULT '0'"),
                ("Discount", "TEXT NOT NULL DEFAULT '0'"),
                ("Total", "TEXT NOT NULL DEFAULT '0'")
            ],
            ["SalePayments"] =
            [
                ("Id", "TEXT NOT NULL DEFAULT ''"),
                ("SaleId", "TEXT NOT NULL DEFAULT ''"),
                ("PosPaymentMethodId", "TEXT NULL"),
                ("PaymentCode", "TEXT NOT NULL DEFAULT ''"),
                ("PaymentName", "TEXT NOT NULL DEFAULT ''"),
                ("Amount", "TEXT NOT NULL DEFAULT '0'"),
                ("TenderedAmount", "TEXT NOT NULL DEFAULT '0'"),
                ("Reference", "TEXT NULL"),
                ("CreatedAtUtc", "TEXT NOT NULL DEFAULT ''")
            ]
        };

        foreach (var definition in definitions)
        {
            // Read live, per table, because CreateStage5TablesAsync may have just created the
            // table with every column already in place.
            var existing = await GetColumnsAsync(context, definition.Key, cancellationToken).ConfigureAwait(false);
            foreach (var column in definition.Value)
            {
                if (!existing.Contains(column.Name))
                {
                    // For example, a Sales table lacking Status gets ALTER TABLE "Sales" ADD
                    // COLUMN "Status" TEXT NOT NULL DEFAULT 'SUSPENDED'; after which every
                    // existing sale reads 'SUSPENDED'.
                    var statement = $"ALTER TABLE \"{definition.Key}\" ADD COLUMN \"{column.Name}\" {column.Type};";
                    // Each ALTER runs on its own. SQLite's ADD COLUMN appends at the end of the
                    // table, so an older table's column order can differ from the CREATE TABLE
                    // order, which matters only to positional reads.
                    await context.Database.ExecuteSqlRawAsync(statement, cancellationToken).ConfigureAwait(false);
                }
            }
        }
    }

    /// <summary>
    /// These strings must stay single-line so that ReadIndexName can extract the names and skip
    /// indexes already in the snapshot.
    /// </summary>
    private static async Task EnsureStage5IndexesAsync(
        AppDbContext context,
        SchemaSnapshot snapshot,
        CancellationToken cancellationToken)
    {
        // IX_CashSessions_OpenTerminal allows at most one 'OPEN' session per terminal, while
        // closed sessions may repeat. IX_Sales_SaleNumber is unique only among non-null numbers,
        // so several sales can still have no number.
        var statements = new[]
        {
            "CREATE UNIQUE INDEX IF NOT EXISTS IX_PosPaymentMethods_Code ON PosPaymentMethods (Code);",
            "CREATE INDEX IF NOT EXISTS IX_PosPaymentMethods_SortOrder ON PosPaymentMethods (SortOrder);",
            "CREATE INDEX IF NOT EXISTS IX_CashSessions_TerminalCode ON CashSessions (TerminalCode);",
            "CREATE INDEX IF NOT EXISTS IX_CashSessions_Status ON CashSessions (Status);",
            "CREATE UNIQUE INDEX IF NOT EXISTS IX_CashSessions_OpenTerminal ON CashSessions (TerminalCode) WHERE Status = 'OPEN';",
            "CREATE UNIQUE INDEX IF NOT EXISTS IX_Sales_SaleNumber ON Sales (SaleNumber) WHERE SaleNumber IS NOT NULL;",
            "CREATE INDEX IF NOT EXISTS IX_Sales_Status ON Sales (Status);",
            "CREATE INDEX IF NOT EXISTS IX_Sales_CreatedAtUtc ON Sales (CreatedAtUtc);",
            "CREATE INDEX IF NOT EXISTS IX_Sales_CustomerId ON Sales (CustomerId);",
            "CREATE INDEX IF NOT EXISTS IX_SaleItems_SaleId ON SaleItems (SaleId);",
            "CREATE INDEX IF NOT EXISTS IX_SaleItems_ProductVariantId ON SaleItems (ProductVariantId);",
            "CREATE INDEX IF NOT EXISTS IX_SalePayments_SaleId ON SalePayments (SaleId);",
            "CREATE INDEX IF NOT EXISTS IX_SalePayments_PosPaymentMethodId ON SalePayments (PosPaymentMethodId);",
            "CREATE INDEX IF NOT EXISTS IX_CashMovements_CashSessionId ON CashMovements (CashSessionId);",
            "CREATE INDEX IF NOT EXISTS IX_CashMovements_PosPaymentMethodId ON CashMovements (PosPaymentMethodId);",
            "CREATE INDEX IF NOT EXISTS IX_CashMovements_SalePaymentId ON CashMovements (SalePaymentId);",
            "CREATE INDEX IF NOT EXISTS IX_CashMovements_CreatedAtUtc ON CashMovements (CreatedAtUtc);",
            "CREATE UNIQUE INDEX IF NOT EXISTS IX_CashClosingCounts_SessionMethod ON CashClosingCounts (CashSessionId, PosPaymentMethodId);"
        };

        // Uses the entry snapshot's names. An index that CreateStage5TablesAsync created during
        // this run is not in that set, so its statement is sent again and becomes a no-op through
        // IF NOT EXISTS.
        await ExecuteMissingIndexesAsync(context, statements, snapshot.Indexes, cancellationToken)
            .ConfigureAwait(false);
    }

    /// <summary>
    /// Idempotent. It returns without change when ImageFileName already exists on Products.
    /// </summary>
    private static async Task EnsureStage8ColumnsAsync(AppDbContext context, CancellationToken cancellationToken)
    {
        // Reads Products live. A missing Products table gives an empty set, and the ALTER below
        // then fails and aborts the run.
        var columns = await GetColumnsAsync(context, "Products", cancellationToken).ConfigureAwait(false);
        if (columns.Contains("ImageFileName"))
        {
            return;
        }

        // A nullable column with no default, so every existing product reads NULL for
        // ImageFileName.
        const string statement = "ALTER TABLE \"Products\" ADD COLUMN \"ImageFileName\" TEXT NULL;";
        await context.Database.ExecuteSqlRawAsync(statement, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Adds the nullable ExchangeId link to movement tables that predate stage 6.
    /// </summary>
    private static async Task EnsureStage6ColumnsAsync(AppDbContext context, CancellationToken cancellationToken)
    {
        // Both entries add a nullable ExchangeId with no default, so rows recorded before stage 6
        // keep NULL in it.
        var definitions = new Dictionary<string, (string Name, string Type)[]>(StringComparer.OrdinalIgnoreCase)
        {
            ["StockMovements"] =
            [
                ("ExchangeId", "TEXT NULL")
            ],
            ["CashMovements"] =
            [
                ("ExchangeId", "TEXT NULL")
            ]
        };

        foreach (var definition in definitions)
        {
            // A table that is missing entirely yields no columns here, and the ALTER then fails.
            // On the migration path, stages 3 and 5 have created both tables by this point.
            var existing = await GetColumnsAsync(context, definition.Key, cancellationToken).ConfigureAwait(false);
            foreach (var column in definition.Value)
            {
                if (!existing.Contains(column.Name))
                {
                    var statement = $"ALTER TABLE \"{definition.Key}\" ADD COLUMN \"{column.Name}\" {column.Type};";
                    await context.Database.ExecuteSqlRawAsync(statement, cancellationToken).ConfigureAwait(false);
                }
            }
        }
    }

    /// <summary>
    /// Thirteen single-line statements. The last two index the ExchangeId columns on the older
    /// movement tables, which is why EnsureStage6ColumnsAsync has to run before this method.
    /// </summary>
    private static async Task EnsureStage6IndexesAsync(
        AppDbContext context,
        SchemaSnapshot snapshot,
        CancellationToken cancellationToken)
    {
        // The ReceiptSnapshots partial unique indexes allow at most one receipt per sale and one
        // per exchange. Rows with a NULL link are not constrained.
        var statements = new[]
        {
            "CREATE UNIQUE INDEX IF NOT EXISTS IX_Exchanges_ExchangeNumber ON Exchanges (ExchangeNumber);",
            "CREATE INDEX IF NOT EXISTS IX_Exchanges_OriginalSaleId ON Exchanges (OriginalSaleId);",
            "CREATE INDEX IF NOT EXISTS IX_Exchanges_CashSessionId ON Exchanges (CashSessionId);",
            "CREATE INDEX IF NOT EXISTS IX_Exchanges_CreatedAtUtc ON Exchanges (CreatedAtUtc);",
            "CREATE INDEX IF NOT EXISTS IX_ExchangeReturnItems_ExchangeId ON ExchangeReturnItems (ExchangeId);",
            "CREATE INDEX IF NOT EXISTS IX_ExchangeReturnItems_SaleItemId ON ExchangeReturnItems (SaleItemId);",
            "CREATE INDEX IF NOT EXISTS IX_ExchangeReplacementItems_ExchangeId ON ExchangeReplacementItems (ExchangeId);",
            "CREATE INDEX IF NOT EXISTS IX_ExchangeReplacementItems_ProductVariantId ON ExchangeReplacementItems (ProductVariantId);",
            "CREATE UNIQUE INDEX IF NOT EXISTS IX_ReceiptSnapshots_SaleId ON ReceiptSnapshots (SaleId) WHERE SaleId IS NOT NULL;",
            "CREATE UNIQUE INDEX IF NOT EXISTS IX_ReceiptSnapshots_ExchangeId ON ReceiptSnapshots (ExchangeId) WHERE ExchangeId IS NOT NULL;",
            "CREATE INDEX IF NOT EXISTS IX_ReceiptSnapshots_IssuedAtUtc ON ReceiptSnapshots (IssuedAtUtc);",
            "CREATE INDEX IF NOT EXISTS IX_StockMovements_ExchangeId ON StockMovements (ExchangeId);",
            "CREATE INDEX IF NOT EXISTS IX_CashMovements_ExchangeId ON CashMovements (ExchangeId);"
        };

        // Also reached from the two shortcut paths, where the stage 6 flag being true guarantees
        // that both ExchangeId columns exist.
        await ExecuteMissingIndexesAsync(context, statements, snapshot.Indexes, cancellationToken)
            .ConfigureAwait(false);
    }

    /// <summary>
    /// Twelve statements matching the indexes in CreateStage7TablesAsync, written on single lines
    /// so that their names can be parsed and skipped.
    /// </summary>
    private static async Task EnsureStage7IndexesAsync(
        AppDbContext context,
        SchemaSnapshot snapshot,
        CancellationToken cancellationToken)
    {
        // The unique index on (NormalizedName, Type) lets the same category name exist once per
        // Type. The partial unique indexes allow at most one financial entry per source purchase
        // and one per source sale.
        var statements = new[]
        {
            "CREATE UNIQUE INDEX IF NOT EXISTS IX_FinancialCategories_NormalizedName_Type ON FinancialCategories (NormalizedName, Type);",
            "CREATE INDEX IF NOT EXISTS IX_FinancialCategories_Type ON FinancialCategories (Type);",
            "CREATE INDEX IF NOT EXISTS IX_FinancialEntries_EntryType ON FinancialEntries (EntryType);",
            "CREATE INDEX IF NOT EXISTS IX_FinancialEntries_DueDateUtc ON FinancialEntries (DueDateUtc);",
            "CREATE INDEX IF NOT EXISTS IX_FinancialEntries_Status ON FinancialEntries (Status);",
            "CREATE INDEX IF NOT EXISTS IX_FinancialEntries_CustomerId ON FinancialEntries (CustomerId);",
            "CREATE INDEX IF NOT EXISTS IX_FinancialEntries_SupplierId ON FinancialEntries (SupplierId);",
            "CREATE INDEX IF NOT EXISTS IX_FinancialEntries_CategoryId ON FinancialEntries (CategoryId);",
            "CREATE UNIQUE INDEX IF NOT EXISTS IX_FinancialEntries_SourcePurchaseId ON FinancialEntries (SourcePurchaseId) WHERE SourcePurchaseId IS NOT NULL;",
            "CREATE UNIQUE INDEX IF NOT EXISTS IX_FinancialEntries_SourceSaleId ON FinancialEntries (SourceSaleId) WHERE SourceSaleId IS NOT NULL;",
            "CREATE INDEX IF NOT EXISTS IX_FinancialPayments_EntryId ON FinancialPayments (EntryId);",
            "CREATE INDEX IF NOT EXISTS IX_FinancialPayments_PaymentDateUtc ON FinancialPayments (PaymentDateUtc);"
        };

        await ExecuteMissingIndexesAsync(context, statements, snapshot.Indexes, cancellationToken)
            .ConfigureAwait(false);
    }

    /// <summary>
    /// Holds one index, on Sales (Status, CompletedAtUtc). It is called on all three paths through
    /// ApplyAsync, so every database that ends with a Sales table also gets this index.
    /// </summary>
    private static async Task EnsureStage8IndexesAsync(
        AppDbContext context,
        SchemaSnapshot snapshot,
        CancellationToken cancellationToken)
    {
        var statements = new[]
        {
            "CREATE INDEX IF NOT EXISTS IX_Sales_Status_CompletedAtUtc ON Sales (Status, CompletedAtUtc);"
        };

        await ExecuteMissingIndexesAsync(context, statements, snapshot.Indexes, cancellationToken)
            .ConfigureAwait(false);
    }

    /// <summary>
    /// Seeds default categories, sizes and colors. Each group is inserted only when its table is
    /// completely empty, so partially edited catalogs are left alone.
    /// </summary>
    private static async Task SeedCatalogAsync(AppDbContext context, CancellationToken cancellationToken)
    {
        // The tracker is cleared so that SaveChanges below writes only these seed entities and
        // nothing tracked earlier on the context.
        context.ChangeTracker.Clear();

        // AnyAsync checks for at least one row, so a table holding even one category skips both
        // default categories.
        if (!await context.ProductCategories.AnyAsync(cancellationToken).ConfigureAwait(false))
        {
            // NormalizedName is given upper-cased with the accents kept, which is what
            // ToUpperInvariant produces for these names. The unique index on NormalizedName
            // rejects a second row with the same value.
            context.ProductCategories.AddRange(
                new ProductCategory { Name = "Calçados", NormalizedName = "CALÇADOS", Description = "Calçados em geral." },
                new ProductCategory { Name = "Acessórios", NormalizedName = "ACESSÓRIOS", Description = "Acessórios para calçados." });
        }

        if (!await context.Sizes.AnyAsync(cancellationToken).ConfigureAwait(false))
        {
            // Sixteen sizes: twelve numeric ones from 33 to 44, then P, M, G and GG.
            // ToUpperInvariant leaves all of them unchanged, so Name and NormalizedName are equal
            // for every size.
            var sizes = new[] { "33", "34", "35", "36", "37", "38", "39", "40", "41", "42", "43", "44", "P", "M", "G", "GG" };
            // SortOrder follows array position: "33" gets 0, "44" gets 11, "P" gets 12 and "GG"
            // gets 15. Numeric sizes therefore sort before the letter sizes.
            context.Sizes.AddRange(sizes.Select((name, index) => new Size
            {
                Name = name,
                NormalizedName = name.ToUpperInvariant(),
                SortOrder = index
            }));
        }

        if (!await context.Colors.AnyAsync(cancellationToken).ConfigureAwait(false))
        {
            // Six name and hex code pairs. Each hex code is stored exactly as written.
            var colors = new (string Name, string HexCode)[]
            {
                ("Preto", "#000000"),
                ("Branco", "#FFFFFF"),
                ("Bege", "#E6D2B5"),
                ("Marrom", "#6B4423"),
                ("Azul", "#1E6095"),
                ("Vermelho", "#B42318")
            };
            // NormalizedName upper-cases the name, so "Preto" is stored with "PRETO". The unique
            // index on Colors.NormalizedName keeps these values distinct.
            context.Colors.AddRange(colors.Select(item => new Color
            {
                Name = item.Name,
                NormalizedName = item.Name.ToUpperInvariant(),
                HexCode = item.HexCode
            }));
        }

        // Skips SaveChanges when all three tables already had rows.
        if (context.ChangeTracker.HasChanges())
        {
            // Inserts from all three groups are written in one SaveChangesAsync inside the
            // migration transaction, so a later stage failure removes the seed as well.
            await context.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Copies the database file, and any -wal and -shm side files, into backups/schema next to the
    /// database. The connection is closed first so the files are not held open mid-write by this
    /// context.
    /// </summary>
    private static async Task CreateBackupAsync(AppDbContext context, string databasePath, CancellationToken cancellationToken)
    {
        context.Database.CloseConnection();

        // The path comes from Path.GetFullPath, so its directory part is non-null for any file
        // path, which the null-forgiving operator relies on. Backups are placed beside the
        // database file.
        var root = Path.GetDirectoryName(databasePath)!;
        var directory = Path.Combine(root, "backups", "schema");
        // CreateDirectory does nothing when the folder exists, and otherwise builds both levels in
        // one call.
        Directory.CreateDirectory(directory);

        // The name combines the base file name, the target version and the local time to the
        // millisecond, so repeated runs do not collide. For example, "shop.db" becomes
        // "shop_before_v9_<yyyyMMdd_HHmmss_fff>.db".
        var fileName = $"{Path.GetFileNameWithoutExtension(databasePath)}_before_v{CurrentVersion}_{DateTime.Now:yyyyMMdd_HHmmss_fff}.db";
        var backupPath = Path.Combine(directory, fileName);
        // overwrite: true replaces a backup of the same name, which can happen only when two runs
        // fall within the same millisecond of local time.
        File.Copy(databasePath, backupPath, overwrite: true);

        // In WAL mode, recent commits may exist only in the -wal file, so it is copied alongside
        // and kept with the backup's name plus the same suffix.
        var walPath = databasePath + "-wal";
        var shmPath = databasePath + "-shm";
        // The side files are copied only when they are present. Without them, the .db copy stands
        // alone.
        if (File.Exists(walPath))
        {
            File.Copy(walPath, backupPath + "-wal", overwrite: true);
        }

        if (File.Exists(shmPath))
        {
            File.Copy(shmPath, backupPath + "-shm", overwrite: true);
        }

        // All work above is synchronous. This line only satisfies the async signature.
        await Task.CompletedTask.ConfigureAwait(false);
    }

    /// <summary>
    /// Reads one table's columns live, unlike the snapshot, so the result reflects any ALTER TABLE
    /// already run in the current migration.
    /// </summary>
    private static async Task<HashSet<string>> GetColumnsAsync(
        AppDbContext context,
        string tableName,
        CancellationToken cancellationToken)
    {
        // Case-insensitive like the snapshot sets, so column names written in any case by callers
        // still match.
        var columns = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // The table name is quoted and concatenated into the command text. Callers pass only fixed
        // names from this class.
        await using var command = CreateCommand(context, "PRAGMA table_info(\"" + tableName + "\");", cancellationToken);
        await using var reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
        while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
        {
            columns.Add(reader.GetString(1));
        }

        return columns;
    }

    /// <summary>
    /// Opens the shared EF Core connection if needed and leaves it open for the context to reuse.
    /// The caller owns and disposes the returned command.
    /// </summary>
    private static DbCommand CreateCommand(AppDbContext context, string commandText, CancellationToken cancellationToken)
    {
        // Every raw command in this class uses the context's own DbConnection. They share one
        // SQLite connection with EF Core's ExecuteSqlRawAsync and SaveChangesAsync calls.
        var connection = context.Database.GetDbConnection();
        // Opens only when the connection is not already open, for instance on the first snapshot
        // query. Later calls reuse the open connection without reopening it.
        if (connection.State != System.Data.ConnectionState.Open)
        {
            connection.Open();
        }

        var command = connection.CreateCommand();
        command.CommandText = commandText;
        return command;
    }

    /// <summary>
    /// Adds a named parameter whose database type the provider infers from the CLR value. For the
    /// two calls in SetVersionAsync that value is an int and a string.
    /// </summary>
    private static void AddParameter(DbCommand command, string name, object value)
    {
        var parameter = command.CreateParameter();
        parameter.ParameterName = name;
        parameter.Value = value;
        command.Parameters.Add(parameter);
    }

    /// <summary>
    /// Returns an empty string for in-memory or blank data sources. Otherwise a relative data
    /// source is resolved against the current working directory.
    /// </summary>
    private static string GetDatabasePath(AppDbContext context)
    {
        var connection = context.Database.GetDbConnection();
        var dataSource = connection.DataSource;
        // Path.GetFullPath resolves a relative name such as "shop.db" against the process's
        // current directory, so the backup folder depends on that directory as well. The
        // ":memory:" comparison ignores case.
        return string.IsNullOrWhiteSpace(dataSource) || string.Equals(dataSource, ":memory:", StringComparison.OrdinalIgnoreCase)
            ? string.Empty
            : Path.GetFullPath(dataSource);
    }
}
