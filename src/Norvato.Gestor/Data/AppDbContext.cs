/*
 * Maps the entity classes onto SQLite tables and adds a connection interceptor that replaces EF's
 * decimal collation on every opened connection. It also stamps Utc on every DateTime read back. A
 * parameterless context builds its own connection string from DatabasePathProvider, while one
 * given options keeps the provider they name. OnModelCreating configures the tables area by area
 * and applies the date converters last. Across the model, dependent rows cascade with their
 * parent, optional references become null when their target goes, and Restrict blocks deleting a
 * row that others still point to.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage.ValueConversion;
using Norvato.Gestor.Models;

namespace Norvato.Gestor.Data;

/// <summary>
/// The SQLite database. The tables are created by hand-written SQL (DatabaseInitializer and
/// SchemaMigrator), never by EF: this model only maps onto them, so each name, key, foreign key
/// and unique index here follows that SQL.
/// </summary>
public sealed class AppDbContext : DbContext
{
    /// <summary>
    /// The form App uses; OnConfiguring then supplies the SQLite path.
    /// </summary>
    public AppDbContext()
    {
    }

    /// <summary>
    /// Options that already name a provider make OnConfiguring skip UseSqlite, but the collation
    /// interceptor is still added.
    /// </summary>
    public AppDbContext(DbContextOptions<AppDbContext> options)
        : base(options)
    {
    }

    /// <summary>
    /// Each property calls Set&lt;T&gt;() on access, so no field needs initialising, and EF finds
    /// each entity type through these properties.
    /// </summary>
    public DbSet<User> Users => Set<User>();
    public DbSet<Role> Roles => Set<Role>();
    public DbSet<Permission> Permissions => Set<Permission>();
    public DbSet<UserRole> UserRoles => Set<UserRole>();
    public DbSet<RolePermission> RolePermissions => Set<RolePermission>();
    public DbSet<AppSetting> AppSettings => Set<AppSetting>();
    public DbSet<CompanySettings> CompanySettings => Set<CompanySettings>();
    public DbSet<AuditLog> AuditLogs => Set<AuditLog>();
    public DbSet<Brand> Brands => Set<Brand>();
    public DbSet<ProductCategory> ProductCategories => Set<ProductCategory>();
    public DbSet<Size> Sizes => Set<Size>();
    public DbSet<Color> Colors => Set<Color>();
    public DbSet<Product> Products => Set<Product>();
    public DbSet<ProductVariant> ProductVariants => Set<ProductVariant>();
    public DbSet<StockMovement> StockMovements => Set<StockMovement>();
    public DbSet<Customer> Customers => Set<Customer>();
    public DbSet<Supplier> Suppliers => Set<Supplier>();
    public DbSet<Purchase> Purchases => Set<Purchase>();
    public DbSet<PurchaseItem> PurchaseItems => Set<PurchaseItem>();
    public DbSet<PosPaymentMethod> PosPaymentMethods => Set<PosPaymentMethod>();
    public DbSet<CashSession> CashSessions => Set<CashSession>();
    public DbSet<CashMovement> CashMovements => Set<CashMovement>();
    public DbSet<CashClosingCount> CashClosingCounts => Set<CashClosingCount>();
    public DbSet<Sale> Sales => Set<Sale>();
    public DbSet<SaleItem> SaleItems => Set<SaleItem>();
    public DbSet<SalePayment> SalePayments => Set<SalePayment>();
    public DbSet<Exchange> Exchanges => Set<Exchange>();
    public DbSet<ExchangeReturnItem> ExchangeReturnItems => Set<ExchangeReturnItem>();
    public DbSet<ExchangeReplacementItem> ExchangeReplacementItems => Set<ExchangeReplacementItem>();
    public DbSet<ReceiptSnapshot> ReceiptSnapshots => Set<ReceiptSnapshot>();
    public DbSet<FinancialCategory> FinancialCategories => Set<FinancialCategory>();
    public DbSet<FinancialEntry> FinancialEntries => Set<FinancialEntry>();
    public DbSet<FinancialPayment> FinancialPayments => Set<FinancialPayment>();

    protected override void OnConfiguring(DbContextOptionsBuilder optionsBuilder)
    {
        // True only when the options constructor supplied a provider.
        if (!optionsBuilder.IsConfigured)
        {
            // An absolute path: SchemaMigrator resolves a relative data source against the
            // working directory.
            optionsBuilder.UseSqlite("Data Source=" + DatabasePathProvider.GetDatabasePath());
        }

        // Added outside the if, so every context gets it, whichever constructor built it.
        optionsBuilder.AddInterceptors(InvariantDecimalCollation.Instance);
    }

    /// <summary>
    /// EF's EF_DECIMAL collation (ORDER BY on money) parses the stored invariant text with the
    /// current culture, so under pt-BR "19.95" sorts as 1995; it is registered again with the
    /// invariant culture each time a connection opens.
    /// </summary>
    private sealed class InvariantDecimalCollation : Microsoft.EntityFrameworkCore.Diagnostics.DbConnectionInterceptor
    {
        /// <summary>
        /// Holds no state, so one instance serves every context and connection.
        /// </summary>
        public static readonly InvariantDecimalCollation Instance = new();

        /// <summary>
        /// EF opens connections by the sync or the async path depending on the call, so both
        /// overrides register the collation.
        /// </summary>
        public override void ConnectionOpened(System.Data.Common.DbConnection connection, Microsoft.EntityFrameworkCore.Diagnostics.ConnectionEndEventData eventData) =>
            Register(connection);

        public override Task ConnectionOpenedAsync(System.Data.Common.DbConnection connection, Microsoft.EntityFrameworkCore.Diagnostics.ConnectionEndEventData eventData, CancellationToken cancellationToken = default)
        {
            Register(connection);
            return Task.CompletedTask;
        }

        /// <summary>
        /// A collation belongs to one SqliteConnection, so each opened connection gets its own
        /// registration, replacing EF's EF_DECIMAL on it. Null is compared as 0, and text that is
        /// not an invariant decimal makes decimal.Parse throw FormatException. Example: "2.5"
        /// against "10" parses to 2.5 and 10, so Compare is negative and 2.5 sorts first, where
        /// plain text order would put "10" first.
        /// </summary>
        private static void Register(System.Data.Common.DbConnection connection) =>
            ((Microsoft.Data.Sqlite.SqliteConnection)connection).CreateCollation("EF_DECIMAL", (string x, string y) =>
                decimal.Compare(
                    decimal.Parse(x ?? "0", System.Globalization.CultureInfo.InvariantCulture),
                    decimal.Parse(y ?? "0", System.Globalization.CultureInfo.InvariantCulture)));
    }

    /// <summary>
    /// ApplyUtcDateTimeConverters goes last and walks every entity type and property in the model,
    /// so any DateTime column declared anywhere gets a converter.
    /// </summary>
    protected override void OnModelCreating(ModelBuilder modelBuilder)
    {
        base.OnModelCreating(modelBuilder);

        ConfigureAccess(modelBuilder);
        ConfigureCatalog(modelBuilder);
        ConfigurePeopleAndPurchases(modelBuilder);
        ConfigurePointOfSale(modelBuilder);
        ConfigureExchanges(modelBuilder);
        ConfigureFinance(modelBuilder);
        ApplyUtcDateTimeConverters(modelBuilder);
    }

    /// <summary>
    /// Users, roles and permissions are unique by normalized name or code, so two names that
    /// normalize to the same text cannot both be stored.
    /// </summary>
    private static void ConfigureAccess(ModelBuilder modelBuilder)
    {
        modelBuilder.Entity<User>(entity =>
        {
            entity.HasIndex(item => item.NormalizedUsername).IsUnique().HasDatabaseName("IX_Users_NormalizedUsername");
        });

        modelBuilder.Entity<Role>(entity =>
        {
            entity.HasIndex(item => item.NormalizedName).IsUnique().HasDatabaseName("IX_Roles_NormalizedName");
        });

        modelBuilder.Entity<Permission>(entity =>
        {
            entity.HasIndex(item => item.Code).IsUnique().HasDatabaseName("IX_Permissions_Code");
        });

        modelBuilder.Entity<UserRole>(entity =>
        {
            // The pair is the key, so a user holds a given role at most once.
            entity.HasKey(item => new { item.UserId, item.RoleId });
            // Deleting a user or a role removes its links in UserRoles, but never the row on the
            // other side.
            entity.HasOne(item => item.User)
                .WithMany(user => user.UserRoles)
                .HasForeignKey(item => item.UserId)
                .OnDelete(DeleteBehavior.Cascade);
            entity.HasOne(item => item.Role)
                .WithMany(role => role.UserRoles)
                .HasForeignKey(item => item.RoleId)
                .OnDelete(DeleteBehavior.Cascade);
        });

        modelBuilder.Entity<RolePermission>(entity =>
        {
            // Same shape as UserRoles: one row per role and permission, dropped when either one is
            // deleted.
            entity.HasKey(item => new { item.RoleId, item.PermissionId });
            entity.HasOne(item => item.Role)
                .WithMany(role => role.RolePermissions)
                .HasForeignKey(item => item.RoleId)
                .OnDelete(DeleteBehavior.Cascade);
            entity.HasOne(item => item.Permission)
                .WithMany(permission => permission.RolePermissions)
                .HasForeignKey(item => item.PermissionId)
                .OnDelete(DeleteBehavior.Cascade);
        });

        modelBuilder.Entity<AppSetting>(entity =>
        {
            // The key is the setting's name, so writing a key that already exists must update that
            // row, not add another.
            entity.HasKey(item => item.Key);
        });

        // ValueGeneratedNever makes EF insert the Id as the code sets it; without it, EF would
        // take an integer key as generated by the store.
        modelBuilder.Entity<CompanySettings>(entity =>
        {
            // A single row whose Id is always 1, set by the code.
            entity.Property(item => item.Id).ValueGeneratedNever();
        });

        // AuditLog.UserId has no foreign key: a failed sign-in writes no user, and a restore
        // records a requester that may not exist in the restored file.
        modelBuilder.Entity<AuditLog>(entity =>
        {
            // Id maps to the AUTOINCREMENT column, so SQLite numbers each entry.
            entity.HasKey(item => item.Id);
        });
    }

    private static void ConfigureCatalog(ModelBuilder modelBuilder)
    {
        // The four lookup tables are each unique by normalized name.
        modelBuilder.Entity<Brand>()
            .HasIndex(item => item.NormalizedName).IsUnique().HasDatabaseName("IX_Brands_NormalizedName");
        modelBuilder.Entity<ProductCategory>()
            .HasIndex(item => item.NormalizedName).IsUnique().HasDatabaseName("IX_ProductCategories_NormalizedName");
        modelBuilder.Entity<Size>()
            .HasIndex(item => item.NormalizedName).IsUnique().HasDatabaseName("IX_Sizes_NormalizedName");
        modelBuilder.Entity<Color>()
            .HasIndex(item => item.NormalizedName).IsUnique().HasDatabaseName("IX_Colors_NormalizedName");

        modelBuilder.Entity<Product>(entity =>
        {
            // Each product has its own internal code; an insert or update with a code already in
            // use fails on this index.
            entity.HasIndex(item => item.InternalCode).IsUnique().HasDatabaseName("IX_Products_InternalCode");
            // Deleting a brand or a category keeps its products and clears their BrandId or
            // CategoryId.
            entity.HasOne(item => item.Brand)
                .WithMany()
                .HasForeignKey(item => item.BrandId)
                .OnDelete(DeleteBehavior.SetNull);
            entity.HasOne(item => item.Category)
                .WithMany()
                .HasForeignKey(item => item.CategoryId)
                .OnDelete(DeleteBehavior.SetNull);
        });

        modelBuilder.Entity<ProductVariant>(entity =>
        {
            // Declared so that EF deletes a variant before inserting one that reuses its key in
            // the same SaveChanges.
            entity.HasIndex(item => new { item.ProductId, item.VariantKey })
                .IsUnique()
                .HasDatabaseName("IX_ProductVariants_ProductId_VariantKey");
            // Variants belong to their product and go with it; deleting a size or a color only
            // clears it on each variant.
            entity.HasOne(item => item.Product)
                .WithMany(product => product.Variants)
                .HasForeignKey(item => item.ProductId)
                .OnDelete(DeleteBehavior.Cascade);
            entity.HasOne(item => item.Size)
                .WithMany()
                .HasForeignKey(item => item.SizeId)
                .OnDelete(DeleteBehavior.SetNull);
            entity.HasOne(item => item.Color)
                .WithMany()
                .HasForeignKey(item => item.ColorId)
                .OnDelete(DeleteBehavior.SetNull);
        });

        modelBuilder.Entity<StockMovement>(entity =>
        {
            // Stock history goes with its product, but deleting a single variant keeps its
            // movements with a null ProductVariantId.
            entity.HasOne(item => item.Product)
                .WithMany()
                .HasForeignKey(item => item.ProductId)
                .OnDelete(DeleteBehavior.Cascade);
            entity.HasOne(item => item.ProductVariant)
                .WithMany()
                .HasForeignKey(item => item.ProductVariantId)
                .OnDelete(DeleteBehavior.SetNull);
            // HasOne<User>() with no navigation means only the foreign key exists; a deleted user
            // leaves the movement with a null UserId.
            entity.HasOne<User>()
                .WithMany()
                .HasForeignKey(item => item.UserId)
                .OnDelete(DeleteBehavior.SetNull);
        });
    }

    private static void ConfigurePeopleAndPurchases(ModelBuilder modelBuilder)
    {
        // The filter leaves empty documents out of the index. Any number of customers may have ''
        // as NormalizedDocument, but two with the same non-empty document collide. Suppliers
        // follow the same rule.
        modelBuilder.Entity<Customer>()
            .HasIndex(item => item.NormalizedDocument)
            .IsUnique()
            .HasFilter("NormalizedDocument <> ''")
            .HasDatabaseName("IX_Customers_NormalizedDocument");

        modelBuilder.Entity<Supplier>()
            .HasIndex(item => item.NormalizedDocument)
            .IsUnique()
            .HasFilter("NormalizedDocument <> ''")
            .HasDatabaseName("IX_Suppliers_NormalizedDocument");

        modelBuilder.Entity<Purchase>(entity =>
        {
            // A supplier cannot be deleted while it has purchases.
            entity.HasOne(item => item.Supplier)
                .WithMany(supplier => supplier.Purchases)
                .HasForeignKey(item => item.SupplierId)
                .OnDelete(DeleteBehavior.Restrict);
            // A deleted user leaves the purchase with a null CreatedByUserId.
            entity.HasOne<User>()
                .WithMany()
                .HasForeignKey(item => item.CreatedByUserId)
                .OnDelete(DeleteBehavior.SetNull);
        });

        modelBuilder.Entity<PurchaseItem>(entity =>
        {
            // Items go with their purchase; a variant that appears in any purchase item cannot be
            // deleted.
            entity.HasOne(item => item.Purchase)
                .WithMany(purchase => purchase.Items)
                .HasForeignKey(item => item.PurchaseId)
                .OnDelete(DeleteBehavior.Cascade);
            entity.HasOne(item => item.ProductVariant)
                .WithMany()
                .HasForeignKey(item => item.ProductVariantId)
                .OnDelete(DeleteBehavior.Restrict);
        });
    }

    private static void ConfigurePointOfSale(ModelBuilder modelBuilder)
    {
        // Codes are unique, which lets the seeding find each built-in method by its code.
        modelBuilder.Entity<PosPaymentMethod>()
            .HasIndex(item => item.Code).IsUnique().HasDatabaseName("IX_PosPaymentMethods_Code");

        modelBuilder.Entity<CashSession>(entity =>
        {
            // Only rows whose Status is the text 'OPEN' enter the index, so a terminal can have
            // one open session and any number of closed ones; opening a second one on the same
            // terminal fails here.
            entity.HasIndex(item => item.TerminalCode)
                .IsUnique()
                .HasFilter("Status = 'OPEN'")
                .HasDatabaseName("IX_CashSessions_OpenTerminal");
            // The user who opened a session cannot be deleted while it exists; the closing user
            // only becomes null.
            entity.HasOne(item => item.OpenedBy)
                .WithMany()
                .HasForeignKey(item => item.OpenedByUserId)
                .OnDelete(DeleteBehavior.Restrict);
            entity.HasOne(item => item.ClosedBy)
                .WithMany()
                .HasForeignKey(item => item.ClosedByUserId)
                .OnDelete(DeleteBehavior.SetNull);
        });

        modelBuilder.Entity<CashMovement>(entity =>
        {
            // Movements go with their session; losing a payment method, a sale payment or a user
            // only clears that reference.
            entity.HasOne(item => item.CashSession)
                .WithMany(session => session.Movements)
                .HasForeignKey(item => item.CashSessionId)
                .OnDelete(DeleteBehavior.Cascade);
            entity.HasOne(item => item.PosPaymentMethod)
                .WithMany()
                .HasForeignKey(item => item.PosPaymentMethodId)
                .OnDelete(DeleteBehavior.SetNull);
            entity.HasOne(item => item.SalePayment)
                .WithMany()
                .HasForeignKey(item => item.SalePaymentId)
                .OnDelete(DeleteBehavior.SetNull);
            entity.HasOne<User>()
                .WithMany()
                .HasForeignKey(item => item.UserId)
                .OnDelete(DeleteBehavior.SetNull);
        });

        modelBuilder.Entity<CashClosingCount>(entity =>
        {
            // One count per method in a session. A deleted method nulls PosPaymentMethodId, and
            // SQLite treats NULLs as distinct in a unique index, so such rows no longer collide.
            entity.HasIndex(item => new { item.CashSessionId, item.PosPaymentMethodId })
                .IsUnique()
                .HasDatabaseName("IX_CashClosingCounts_SessionMethod");
            // Counts go with their session.
            entity.HasOne(item => item.CashSession)
                .WithMany(session => session.ClosingCounts)
                .HasForeignKey(item => item.CashSessionId)
                .OnDelete(DeleteBehavior.Cascade);
            entity.HasOne(item => item.PosPaymentMethod)
                .WithMany()
                .HasForeignKey(item => item.PosPaymentMethodId)
                .OnDelete(DeleteBehavior.SetNull);
        });

        modelBuilder.Entity<Sale>(entity =>
        {
            // Sales with a null SaleNumber are outside the index, so only numbered sales must
            // differ.
            entity.HasIndex(item => item.SaleNumber)
                .IsUnique()
                .HasFilter("SaleNumber IS NOT NULL")
                .HasDatabaseName("IX_Sales_SaleNumber");
            // Deleting a customer keeps the sale with no customer.
            entity.HasOne(item => item.Customer)
                .WithMany()
                .HasForeignKey(item => item.CustomerId)
                .OnDelete(DeleteBehavior.SetNull);
            // A cash session that holds sales cannot be deleted.
            entity.HasOne(item => item.CashSession)
                .WithMany(session => session.Sales)
                .HasForeignKey(item => item.CashSessionId)
                .OnDelete(DeleteBehavior.Restrict);
            // A deleted seller leaves SellerUserId null.
            entity.HasOne(item => item.Seller)
                .WithMany()
                .HasForeignKey(item => item.SellerUserId)
                .OnDelete(DeleteBehavior.SetNull);
        });

        modelBuilder.Entity<SaleItem>(entity =>
        {
            // Items go with their sale, and each item keeps its row with null ids when its product
            // or variant is deleted.
            entity.HasOne(item => item.Sale)
                .WithMany(sale => sale.Items)
                .HasForeignKey(item => item.SaleId)
                .OnDelete(DeleteBehavior.Cascade);
            entity.HasOne(item => item.Product)
                .WithMany()
                .HasForeignKey(item => item.ProductId)
                .OnDelete(DeleteBehavior.SetNull);
            entity.HasOne(item => item.ProductVariant)
                .WithMany()
                .HasForeignKey(item => item.ProductVariantId)
                .OnDelete(DeleteBehavior.SetNull);
        });

        modelBuilder.Entity<SalePayment>(entity =>
        {
            // Payments go with their sale; a deleted method only clears PosPaymentMethodId.
            entity.HasOne(item => item.Sale)
                .WithMany(sale => sale.Payments)
                .HasForeignKey(item => item.SaleId)
                .OnDelete(DeleteBehavior.Cascade);
            entity.HasOne(item => item.PosPaymentMethod)
                .WithMany()
                .HasForeignKey(item => item.PosPaymentMethodId)
                .OnDelete(DeleteBehavior.SetNull);
        });
    }

    private static void ConfigureExchanges(ModelBuilder modelBuilder)
    {
        modelBuilder.Entity<Exchange>(entity =>
        {
            // Unfiltered, so every exchange row needs a distinct number.
            entity.HasIndex(item => item.ExchangeNumber).IsUnique().HasDatabaseName("IX_Exchanges_ExchangeNumber");
            // A sale that has exchanges cannot be deleted, nor can the cash session an exchange
            // was made in.
            entity.HasOne(item => item.OriginalSale)
                .WithMany(sale => sale.Exchanges)
                .HasForeignKey(item => item.OriginalSaleId)
                .OnDelete(DeleteBehavior.Restrict);
            entity.HasOne(item => item.CashSession)
                .WithMany()
                .HasForeignKey(item => item.CashSessionId)
                .OnDelete(DeleteBehavior.Restrict);
            entity.HasOne<User>()
                .WithMany()
                .HasForeignKey(item => item.UserId)
                .OnDelete(DeleteBehavior.SetNull);
            entity.HasOne(item => item.PosPaymentMethod)
                .WithMany()
                .HasForeignKey(item => item.PosPaymentMethodId)
                .OnDelete(DeleteBehavior.SetNull);
        });

        // ProductId and ProductVariantId of a returned item have no foreign key.
        modelBuilder.Entity<ExchangeReturnItem>(entity =>
        {
            // Return items go with their exchange.
            entity.HasOne(item => item.Exchange)
                .WithMany(exchange => exchange.ReturnItems)
                .HasForeignKey(item => item.ExchangeId)
                .OnDelete(DeleteBehavior.Cascade);
            // A sale item that has been returned in an exchange cannot be deleted.
            entity.HasOne(item => item.SaleItem)
                .WithMany()
                .HasForeignKey(item => item.SaleItemId)
                .OnDelete(DeleteBehavior.Restrict);
        });

        // ProductId of a replacement item has no foreign key.
        modelBuilder.Entity<ExchangeReplacementItem>(entity =>
        {
            // Replacement items go with their exchange.
            entity.HasOne(item => item.Exchange)
                .WithMany(exchange => exchange.ReplacementItems)
                .HasForeignKey(item => item.ExchangeId)
                .OnDelete(DeleteBehavior.Cascade);
            // A variant given out in an exchange cannot be deleted.
            entity.HasOne(item => item.ProductVariant)
                .WithMany()
                .HasForeignKey(item => item.ProductVariantId)
                .OnDelete(DeleteBehavior.Restrict);
        });

        modelBuilder.Entity<ReceiptSnapshot>(entity =>
        {
            // At most one snapshot per sale and one per exchange; a row without one of the ids is
            // outside that index. Deleting the sale or the exchange deletes its snapshot.
            entity.HasIndex(item => item.SaleId)
                .IsUnique()
                .HasFilter("SaleId IS NOT NULL")
                .HasDatabaseName("IX_ReceiptSnapshots_SaleId");
            entity.HasIndex(item => item.ExchangeId)
                .IsUnique()
                .HasFilter("ExchangeId IS NOT NULL")
                .HasDatabaseName("IX_ReceiptSnapshots_ExchangeId");
            entity.HasOne<Sale>()
                .WithMany()
                .HasForeignKey(item => item.SaleId)
                .OnDelete(DeleteBehavior.Cascade);
            entity.HasOne<Exchange>()
                .WithMany()
                .HasForeignKey(item => item.ExchangeId)
                .OnDelete(DeleteBehavior.Cascade);
        });
    }

    private static void ConfigureFinance(ModelBuilder modelBuilder)
    {
        // A name may repeat across types, but only once within a type.
        modelBuilder.Entity<FinancialCategory>()
            .HasIndex(item => new { item.NormalizedName, item.Type })
            .IsUnique()
            .HasDatabaseName("IX_FinancialCategories_NormalizedName_Type");

        modelBuilder.Entity<FinancialEntry>(entity =>
        {
            // At most one entry per source purchase and per source sale; entries without a source
            // are outside both indexes.
            entity.HasIndex(item => item.SourcePurchaseId)
                .IsUnique()
                .HasFilter("SourcePurchaseId IS NOT NULL")
                .HasDatabaseName("IX_FinancialEntries_SourcePurchaseId");
            entity.HasIndex(item => item.SourceSaleId)
                .IsUnique()
                .HasFilter("SourceSaleId IS NOT NULL")
                .HasDatabaseName("IX_FinancialEntries_SourceSaleId");
            // The customer, supplier and category of an entry cannot be deleted while the entry
            // exists.
            entity.HasOne(item => item.Customer)
                .WithMany()
                .HasForeignKey(item => item.CustomerId)
                .OnDelete(DeleteBehavior.Restrict);
            entity.HasOne(item => item.Supplier)
                .WithMany()
                .HasForeignKey(item => item.SupplierId)
                .OnDelete(DeleteBehavior.Restrict);
            entity.HasOne(item => item.Category)
                .WithMany(category => category.Entries)
                .HasForeignKey(item => item.CategoryId)
                .OnDelete(DeleteBehavior.Restrict);
            // In the same way, a purchase or a sale that produced an entry cannot be deleted.
            entity.HasOne<Purchase>()
                .WithMany()
                .HasForeignKey(item => item.SourcePurchaseId)
                .OnDelete(DeleteBehavior.Restrict);
            entity.HasOne<Sale>()
                .WithMany()
                .HasForeignKey(item => item.SourceSaleId)
                .OnDelete(DeleteBehavior.Restrict);
            // A deleted creator only leaves CreatedByUserId null.
            entity.HasOne<User>()
                .WithMany()
                .HasForeignKey(item => item.CreatedByUserId)
                .OnDelete(DeleteBehavior.SetNull);
        });

        // ReversedByUserId has no foreign key.
        modelBuilder.Entity<FinancialPayment>(entity =>
        {
            // Payments go with their entry; losing the payment method or the creating user only
            // clears that reference.
            entity.HasOne(item => item.Entry)
                .WithMany(entry => entry.Payments)
                .HasForeignKey(item => item.EntryId)
                .OnDelete(DeleteBehavior.Cascade);
            entity.HasOne(item => item.PosPaymentMethod)
                .WithMany()
                .HasForeignKey(item => item.PosPaymentMethodId)
                .OnDelete(DeleteBehavior.SetNull);
            entity.HasOne(item => item.CreatedByUser)
                .WithMany()
                .HasForeignKey(item => item.CreatedByUserId)
                .OnDelete(DeleteBehavior.SetNull);
        });
    }

    /// <summary>
    /// SQLite keeps dates as text without a kind, so EF reads them back as Unspecified. Every value
    /// stored here is UTC; the converter stamps that kind on read.
    /// </summary>
    private static void ApplyUtcDateTimeConverters(ModelBuilder modelBuilder)
    {
        // The write side passes the value through unchanged, so a Local value would be stored as
        // its local time; values must already be UTC when saved. On read the ticks stay the same
        // and only Kind becomes Utc.
        var utcConverter = new ValueConverter<DateTime, DateTime>(
            value => value,
            value => DateTime.SpecifyKind(value, DateTimeKind.Utc));
        // Null stays null; any other value gets Kind Utc the same way.
        var nullableUtcConverter = new ValueConverter<DateTime?, DateTime?>(
            value => value,
            value => value.HasValue ? DateTime.SpecifyKind(value.Value, DateTimeKind.Utc) : value);

        foreach (var entityType in modelBuilder.Model.GetEntityTypes())
        {
            foreach (var property in entityType.GetProperties())
            {
                // ClrType is matched exactly, so properties of other types, DateTimeOffset
                // included, are left alone.
                if (property.ClrType == typeof(DateTime))
                {
                    // SetValueConverter replaces any converter set on the property before.
                    property.SetValueConverter(utcConverter);
                }
                else if (property.ClrType == typeof(DateTime?))
                {
                    property.SetValueConverter(nullableUtcConverter);
                }
            }
        }
    }
}
