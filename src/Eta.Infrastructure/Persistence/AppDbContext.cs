/*
 * Sets up the Entity Framework Core context for a local SQLite database holding branches,
 * customers, products, issued and received documents, receipts, licenses, users, POS devices, ERP
 * settings and transmission logs. The constructor fixes the database file path, and OnConfiguring
 * binds SQLite to that path. OnModelCreating adds indexes, a UTC rule for license timestamps, and
 * converters that store credential columns encrypted through CredentialProtectionService and
 * decrypt them on read. EnsureAllTablesCreated brings an existing file up to the shape the model
 * expects using repeatable raw SQL whose errors are ignored. SeedDefaultUsersIfEmpty calls it
 * first and then inserts default users, one POS device and sample received documents where those
 * are absent.
 */
using Microsoft.EntityFrameworkCore;
using Eta.Domain.Models;
using System;
using System.IO;
using System.Linq;

namespace Eta.Infrastructure.Persistence
{
    /// <summary>
    /// Each instance is bound to one SQLite file chosen at construction. Schema upgrades and
    /// seeding are explicit method calls, not something construction triggers.
    /// </summary>
    public class AppDbContext : DbContext
    {
        /// <summary>
        /// Full path of the SQLite file. It is set once in the constructor and read both for the
        /// connection string and for file protection in EnsureAllTablesCreated.
        /// </summary>
        private readonly string _dbPath;

        /// <summary>
        /// Each set is an expression-bodied property over Set&lt;T&gt;(), so every access asks the
        /// context for the set instead of holding it in a backing field.
        /// </summary>
        public DbSet<Branch> Branches => Set<Branch>();
        public DbSet<Customer> Customers => Set<Customer>();
        public DbSet<Product> Products => Set<Product>();
        public DbSet<StoredDocument> Documents => Set<StoredDocument>();
        public DbSet<StoredReceipt> Receipts => Set<StoredReceipt>();
        public DbSet<StoredReceivedDocument> ReceivedDocuments => Set<StoredReceivedDocument>();
        public DbSet<LicenseInfo> Licenses => Set<LicenseInfo>();
        public DbSet<AppUser> Users => Set<AppUser>();
        public DbSet<PosDevice> PosDevices => Set<PosDevice>();
        public DbSet<ErpIntegrationConfig> ErpConfigs => Set<ErpIntegrationConfig>();
        public DbSet<EtaTransmissionLog> TransmissionLogs => Set<EtaTransmissionLog>();

        /// <summary>
        /// A null, empty or whitespace-only path selects the per-user default location; any other
        /// value is used exactly as given.
        /// </summary>
        public AppDbContext(string? dbPath = null)
        {
            // The whitespace test means a path such as "  " falls back to the default rather than
            // being passed to SQLite.
            if (string.IsNullOrWhiteSpace(dbPath))
            {
                var folder = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "EtaTaxPortal");
                // Creating the folder here matters because SQLite can create the database file but
                // not missing parent directories. CreateDirectory does nothing if the folder
                // already exists.
                Directory.CreateDirectory(folder);
                _dbPath = Path.Combine(folder, "taxportal.db");
            }
            else
            {
                // A caller-supplied path is not checked or normalised, and its folder is not
                // created.
                _dbPath = dbPath;
            }
        }

        /// <summary>
        /// Runs when the context is first used, not when it is constructed. This is why _dbPath
        /// must already be set by the constructor.
        /// </summary>
        protected override void OnConfiguring(DbContextOptionsBuilder optionsBuilder)
        {
            // If a provider was already configured on the builder, that configuration is kept and
            // the SQLite connection for _dbPath is not added.
            if (!optionsBuilder.IsConfigured)
            {
                optionsBuilder.UseSqlite($"Data Source={_dbPath}");
            }
        }

        /// <summary>
        /// The model is built once per context type and cached by EF Core. Changes here affect
        /// every instance, and they only reach an existing file through EnsureCreated or the raw
        /// SQL below.
        /// </summary>
        protected override void OnModelCreating(ModelBuilder modelBuilder)
        {
            base.OnModelCreating(modelBuilder);
            // These document indexes are not unique, so two stored documents may share a Uuid or
            // an InternalId.
            modelBuilder.Entity<StoredDocument>()
                .HasIndex(d => d.Uuid);

            modelBuilder.Entity<StoredDocument>()
                .HasIndex(d => d.InternalId);

            modelBuilder.Entity<StoredReceipt>()
                .HasIndex(r => r.Uuid);

            // The transmission log gets three separate single-column indexes, so lookups by Uuid,
            // InternalId or Timestamp can each use one.
            modelBuilder.Entity<EtaTransmissionLog>()
                .HasIndex(t => t.Uuid);

            modelBuilder.Entity<EtaTransmissionLog>()
                .HasIndex(t => t.InternalId);

            modelBuilder.Entity<EtaTransmissionLog>()
                .HasIndex(t => t.Timestamp);

            // The license table is keyed by the license key string rather than a numeric Id.
            modelBuilder.Entity<LicenseInfo>(l =>
            {
                // Because LicenseKey is the primary key, adding a second license with the same key
                // fails on save.
                l.HasKey(x => x.LicenseKey);
                // On write, a Local or Unspecified value is relabelled as Utc without shifting the
                // clock time. On read, the kind is always set to Utc. For example, 10:00 Local is
                // stored as 10:00 and comes back as 10:00 Utc, not converted to UTC.
                l.Property(x => x.ExpiresAt).HasConversion(v => v.Kind == DateTimeKind.Utc ? v : DateTime.SpecifyKind(v, DateTimeKind.Utc), v => DateTime.SpecifyKind(v, DateTimeKind.Utc));
                l.Property(x => x.IssuedAt).HasConversion(v => v.Kind == DateTimeKind.Utc ? v : DateTime.SpecifyKind(v, DateTimeKind.Utc), v => DateTime.SpecifyKind(v, DateTimeKind.Utc));
                l.Property(x => x.LastCheckedAt).HasConversion(v => v.Kind == DateTimeKind.Utc ? v : DateTime.SpecifyKind(v, DateTimeKind.Utc), v => DateTime.SpecifyKind(v, DateTimeKind.Utc));
            });

            // Uniqueness here is an exact string match in the database. The seeding code below,
            // however, looks names up case-insensitively.
            modelBuilder.Entity<AppUser>()
                .HasIndex(u => u.Username)
                .IsUnique();

            // Used for required credential columns. A null value is turned into an empty string
            // before encryption, so an empty secret is still written through Encrypt.
            var credentialConverter = new Microsoft.EntityFrameworkCore.Storage.ValueConversion.ValueConverter<string, string>(
                v => Eta.Infrastructure.Security.CredentialProtectionService.Encrypt(v ?? string.Empty),
                v => Eta.Infrastructure.Security.CredentialProtectionService.Decrypt(v)
            );

            // Used for optional credential columns. Null or empty strings pass through unchanged
            // in both directions, so "" is stored as "" and read back as "", not encrypted.
            var nullableCredentialConverter = new Microsoft.EntityFrameworkCore.Storage.ValueConversion.ValueConverter<string, string>(
                v => string.IsNullOrEmpty(v) ? v : Eta.Infrastructure.Security.CredentialProtectionService.Encrypt(v),
                v => string.IsNullOrEmpty(v) ? v : Eta.Infrastructure.Security.CredentialProtectionService.Decrypt(v)
            );

            // Branch secrets and the token PIN are stored encrypted. Code reading a Branch through
            // this context sees the plaintext returned by Decrypt.
            modelBuilder.Entity<Branch>(b =>
            {
                b.Property(x => x.ClientSecret).HasConversion(credentialConverter);
                // The second client secret on a branch uses the nullable converter, which lets the
                // empty-string backfill in EnsureAllTablesCreated be read back without calling
                // Decrypt.
                b.Property(x => x.ClientSecret2).HasConversion(nullableCredentialConverter);
                b.Property(x => x.TokenPin).HasConversion(credentialConverter);
                b.Property(x => x.ClientSecretPos).HasConversion(credentialConverter);
                b.Property(x => x.ClientSecretPos2).HasConversion(nullableCredentialConverter);
            });

            // POS device secrets use the same pair of converters. A value copied from a decrypted
            // branch secret is therefore encrypted again when the device is saved.
            modelBuilder.Entity<PosDevice>(p =>
            {
                p.Property(x => x.ClientSecret).HasConversion(credentialConverter);
                p.Property(x => x.ClientSecret2).HasConversion(nullableCredentialConverter);
            });
        }

        /// <summary>
        /// Upgrades the schema of the file at _dbPath. Each statement checks for existing objects
        /// or is allowed to fail, so the method can run on every start-up.
        /// </summary>
        public void EnsureAllTablesCreated()
        {
            // EnsureCreated builds the full model only when the database does not exist. For an
            // existing file it adds nothing, which is why the raw SQL that follows creates tables
            // and columns the model needs.
            Database.EnsureCreated();

            // استعادة الحماية ومنع المساس بملف قاعدة البيانات
            Eta.Infrastructure.Security.AntiTamperGuard.SecureDatabaseFile(_dbPath);

            // The statements below only fill gaps. "IF NOT EXISTS" leaves existing tables and
            // indexes untouched, and any error in the batch is ignored, so later steps still run.
            try
            {
                // These definitions must match the entity classes, because tables created here are
                // not compared with the model. This batch also gives ReceivedDocuments a unique
                // index on Uuid, so a second row with the same Uuid fails on insert.
                Database.ExecuteSqlRaw(@"
                CREATE TABLE IF NOT EXISTS ""Users"" (
                    ""Id"" INTEGER NOT NULL CONSTRAINT ""PK_Users"" PRIMARY KEY AUTOINCREMENT,
                    ""Username"" TEXT NOT NULL,
                    ""FullName"" TEXT NOT NULL,
                    ""PasswordHash"" TEXT NOT NULL,
                    ""PasswordSalt"" TEXT NOT NULL,
                    ""Role"" TEXT NOT NULL,
                    ""Email"" TEXT NULL,
                    ""Phone"" TEXT NULL,
                    ""IsActive"" INTEGER NOT NULL DEFAULT 1,
                    ""CreatedAt"" TEXT NOT NULL,
                    ""LastLoginAt"" TEXT NULL
                );
                CREATE UNIQUE INDEX IF NOT EXISTS ""IX_Users_Username"" ON ""Users"" (""Username"");

                CREATE TABLE IF NOT EXISTS ""ReceivedDocuments"" (
                    ""Id"" INTEGER NOT NULL CONSTRAINT ""PK_ReceivedDocuments"" PRIMARY KEY AUTOINCREMENT,
                    ""Uuid"" TEXT NOT NULL,
                    ""InternalId"" TEXT NOT NULL,
                    ""DocumentType"" TEXT NOT NULL,
                    ""DateTimeIssued"" TEXT NOT NULL,
                    ""DateTimeReceived"" TEXT NULL,
                    ""IssuerId"" TEXT NOT NULL,
                    ""IssuerName"" TEXT NOT NULL,
                    ""ReceiverId"" TEXT NOT NULL,
                    ""ReceiverName"" TEXT NOT NULL,
                    ""TotalSales"" REAL NOT NULL,
                    ""TotalDiscount"" REAL NOT NULL,
                    ""NetAmount"" REAL NOT NULL,
                    ""VatAmount"" REAL NOT NULL,
                    ""WhtAmount"" REAL NOT NULL,
                    ""TotalAmount"" REAL NOT NULL,
                    ""Status"" TEXT NOT NULL,
                    ""RawJson"" TEXT NULL,
                    ""SyncedAt"" TEXT NOT NULL
                );
                CREATE UNIQUE INDEX IF NOT EXISTS ""IX_ReceivedDocuments_Uuid"" ON ""ReceivedDocuments"" (""Uuid"");
                CREATE TABLE IF NOT EXISTS ""PosDevices"" (
                    ""Id"" INTEGER NOT NULL CONSTRAINT ""PK_PosDevices"" PRIMARY KEY AUTOINCREMENT,
                    ""DeviceName"" TEXT NOT NULL,
                    ""SerialNumber"" TEXT NOT NULL,
                    ""Model"" TEXT NOT NULL,
                    ""OsVersion"" TEXT NOT NULL,
                    ""ClientId"" TEXT NOT NULL,
                    ""ClientSecret"" TEXT NOT NULL,
                    ""BranchCode"" TEXT NOT NULL,
                    ""ActivityCode"" TEXT NOT NULL,
                    ""IsActive"" INTEGER NOT NULL DEFAULT 1,
                    ""CreatedAt"" TEXT NOT NULL,
                    ""LastSyncAt"" TEXT NULL
                );

                CREATE TABLE IF NOT EXISTS ""TransmissionLogs"" (
                    ""Id"" INTEGER NOT NULL CONSTRAINT ""PK_TransmissionLogs"" PRIMARY KEY AUTOINCREMENT,
                    ""DocumentType"" TEXT NOT NULL,
                    ""InternalId"" TEXT NOT NULL,
                    ""Uuid"" TEXT NOT NULL,
                    ""SubmissionId"" TEXT NOT NULL,
                    ""Endpoint"" TEXT NOT NULL,
                    ""Method"" TEXT NOT NULL,
                    ""Environment"" TEXT NOT NULL,
                    ""StatusCode"" INTEGER NOT NULL,
                    ""IsSuccess"" INTEGER NOT NULL,
                    ""RequestPayloadJson"" TEXT NULL,
                    ""ResponsePayloadJson"" TEXT NULL,
                    ""ErrorMessage"" TEXT NULL,
                    ""Timestamp"" TEXT NOT NULL
                );
                CREATE INDEX IF NOT EXISTS ""IX_TransmissionLogs_Uuid"" ON ""TransmissionLogs"" (""Uuid"");
                CREATE INDEX IF NOT EXISTS ""IX_TransmissionLogs_InternalId"" ON ""TransmissionLogs"" (""InternalId"");
                CREATE INDEX IF NOT EXISTS ""IX_TransmissionLogs_Timestamp"" ON ""TransmissionLogs"" (""Timestamp"");
            ");
            }
            catch { }

            // إضافة الحقول المفقودة إلى الجداول في قواعد البيانات القديمة
            try { Database.ExecuteSqlRaw("ALTER TABLE \"Documents\" ADD COLUMN \"PublicUrl\" TEXT NULL;"); } catch { }
            // Each ALTER sits in its own try because SQLite has no "ADD COLUMN IF NOT EXISTS". On
            // a file that already has the column the statement throws, and only that step is
            // skipped.
            try { Database.ExecuteSqlRaw("ALTER TABLE \"Documents\" ADD COLUMN \"ErrorMessage\" TEXT NULL;"); } catch { }
            try { Database.ExecuteSqlRaw("ALTER TABLE \"Receipts\" ADD COLUMN \"ErrorMessage\" TEXT NULL;"); } catch { }
            // A NOT NULL column added by ALTER TABLE needs a default, so existing product rows
            // receive these literal values for TaxType, TaxSubType and TaxRate.
            try { Database.ExecuteSqlRaw("ALTER TABLE \"Products\" ADD COLUMN \"TaxType\" TEXT NOT NULL DEFAULT 'T1';"); } catch { }
            try { Database.ExecuteSqlRaw("ALTER TABLE \"Products\" ADD COLUMN \"TaxSubType\" TEXT NOT NULL DEFAULT 'V009';"); } catch { }
            try { Database.ExecuteSqlRaw("ALTER TABLE \"Products\" ADD COLUMN \"TaxRate\" REAL NOT NULL DEFAULT 14.0;"); } catch { }
            // Existing branches get AutoSignInvoiceOnSend set to 1 (true) by the column default.
            try { Database.ExecuteSqlRaw("ALTER TABLE \"Branches\" ADD COLUMN \"AutoSignInvoiceOnSend\" INTEGER NOT NULL DEFAULT 1;"); } catch { }
            try { Database.ExecuteSqlRaw("ALTER TABLE \"Branches\" ADD COLUMN \"ClientSecretPos2\" TEXT NULL;"); } catch { }
            try { Database.ExecuteSqlRaw("ALTER TABLE \"Branches\" ADD COLUMN \"ClientSecret2\" TEXT NULL;"); } catch { }
            try { Database.ExecuteSqlRaw("ALTER TABLE \"PosDevices\" ADD COLUMN \"ClientSecret2\" TEXT NULL;"); } catch { }
            // These updates run after the columns are added and turn NULL secondary secrets into
            // empty strings. The nullable converter then returns them as "" without decrypting.
            try { Database.ExecuteSqlRaw("UPDATE \"Branches\" SET \"ClientSecretPos2\" = '' WHERE \"ClientSecretPos2\" IS NULL;"); } catch { }
            try { Database.ExecuteSqlRaw("UPDATE \"Branches\" SET \"ClientSecret2\" = '' WHERE \"ClientSecret2\" IS NULL;"); } catch { }
            try { Database.ExecuteSqlRaw("UPDATE \"PosDevices\" SET \"ClientSecret2\" = '' WHERE \"ClientSecret2\" IS NULL;"); } catch { }

            // ترقية حقول ربط قواعد بيانات SQL Server في جدول ErpConfigs
            try { Database.ExecuteSqlRaw("ALTER TABLE \"ErpConfigs\" ADD COLUMN \"SqlEnabled\" INTEGER NOT NULL DEFAULT 1;"); } catch { }
            // The ERP SQL settings are added one column at a time with defaults, so an existing
            // configuration row receives the values shown, for example port '1433' and a sync
            // interval of 5.
            try { Database.ExecuteSqlRaw("ALTER TABLE \"ErpConfigs\" ADD COLUMN \"SqlProvider\" TEXT NOT NULL DEFAULT 'SqlServer';"); } catch { }
            try { Database.ExecuteSqlRaw("ALTER TABLE \"ErpConfigs\" ADD COLUMN \"SqlServer\" TEXT NOT NULL DEFAULT 'localhost';"); } catch { }
            try { Database.ExecuteSqlRaw("ALTER TABLE \"ErpConfigs\" ADD COLUMN \"SqlPort\" TEXT NOT NULL DEFAULT '1433';"); } catch { }
            // Empty-string defaults leave the database name, password and queries blank on rows
            // that existed before the column was added.
            try { Database.ExecuteSqlRaw("ALTER TABLE \"ErpConfigs\" ADD COLUMN \"SqlDatabase\" TEXT NOT NULL DEFAULT '';"); } catch { }
            try { Database.ExecuteSqlRaw("ALTER TABLE \"ErpConfigs\" ADD COLUMN \"SqlUsername\" TEXT NOT NULL DEFAULT 'sa';"); } catch { }
            try { Database.ExecuteSqlRaw("ALTER TABLE \"ErpConfigs\" ADD COLUMN \"SqlPassword\" TEXT NOT NULL DEFAULT '';"); } catch { }
            try { Database.ExecuteSqlRaw("ALTER TABLE \"ErpConfigs\" ADD COLUMN \"SqlUseWindowsAuth\" INTEGER NOT NULL DEFAULT 0;"); } catch { }
            try { Database.ExecuteSqlRaw("ALTER TABLE \"ErpConfigs\" ADD COLUMN \"SqlQuery\" TEXT NOT NULL DEFAULT '';"); } catch { }
            try { Database.ExecuteSqlRaw("ALTER TABLE \"ErpConfigs\" ADD COLUMN \"SqlLinesQuery\" TEXT NOT NULL DEFAULT '';"); } catch { }
            try { Database.ExecuteSqlRaw("ALTER TABLE \"ErpConfigs\" ADD COLUMN \"SqlAutoSync\" INTEGER NOT NULL DEFAULT 0;"); } catch { }
            try { Database.ExecuteSqlRaw("ALTER TABLE \"ErpConfigs\" ADD COLUMN \"SqlSyncIntervalMinutes\" INTEGER NOT NULL DEFAULT 5;"); } catch { }
            // SqlLastSyncAt is the only ERP column here that may be NULL, so existing rows start
            // with no last-sync time.
            try { Database.ExecuteSqlRaw("ALTER TABLE \"ErpConfigs\" ADD COLUMN \"SqlLastSyncAt\" TEXT NULL;"); } catch { }
        }

        /// <summary>
        /// Despite the name, this also upgrades the schema and seeds POS and sample purchase data.
        /// Each seeding step checks its own table, so repeated calls add nothing new once data
        /// exists.
        /// </summary>
        public void SeedDefaultUsersIfEmpty()
        {
            // 1. التأكد من وجود الجداول الجديدة (Users, PosDevices)
            EnsureAllTablesCreated();

            // Any exception from here on is swallowed and ends the remaining steps. Because
            // SaveChanges is called after each step, steps that already finished stay saved.
            try
            {
                // 2. تشغيل Seeding للمستخدمين والأدوار الافتراضية (SuperAdmin, Admin, Accountant, Cashier)
                if (!Users.Any())
                {
                    // Each role account gets its own hash and salt from PasswordHasher. Only the
                    // hash and salt are stored, never the plaintext.
                    var (superHash, superSalt) = Eta.Core.Security.PasswordHasher.HashPassword("SuperAdmin@2026");
                    var (adminHash, adminSalt) = Eta.Core.Security.PasswordHasher.HashPassword("Admin@2026");
                    var (accHash, accSalt) = Eta.Core.Security.PasswordHasher.HashPassword("Acc@2026");
                    var (cashHash, cashSalt) = Eta.Core.Security.PasswordHasher.HashPassword("Cash@2026");

                    // Four users are added in one batch, one per role, all active and stamped with
                    // the current UTC time.
                    Users.AddRange(new[]
                    {
                        new AppUser
                        {
                            Username = "superadmin",
                            FullName = "مدير النظام الأعلى (Super Admin)",
                            Role = "SuperAdmin",
                            PasswordHash = superHash,
                            PasswordSalt = superSalt,
                            IsActive = true,
                            CreatedAt = DateTime.UtcNow
                        },
                        new AppUser
                        {
                            Username = "admin",
                            FullName = "المدير العام للتطبيق (Admin)",
                            Role = "Admin",
                            PasswordHash = adminHash,
                            PasswordSalt = adminSalt,
                            IsActive = true,
                            CreatedAt = DateTime.UtcNow
                        },
                        new AppUser
                        {
                            Username = "accountant",
                            FullName = "محاسب الضرائب العام",
                            Role = "Accountant",
                            PasswordHash = accHash,
                            PasswordSalt = accSalt,
                            IsActive = true,
                            CreatedAt = DateTime.UtcNow
                        },
                        new AppUser
                        {
                            Username = "cashier",
                            FullName = "كاشير نقاط البيع (POS)",
                            Role = "Cashier",
                            PasswordHash = cashHash,
                            PasswordSalt = cashSalt,
                            IsActive = true,
                            CreatedAt = DateTime.UtcNow
                        }
                    });
                    // Runs only when the Users table was empty. Otherwise the else branch repairs
                    // existing accounts instead of inserting.
                    SaveChanges();
                }
                else
                {
                    // Update existing users safely without resetting passwords
                    var superAdmin = Users.FirstOrDefault(u => u.Username.ToLower() == "superadmin") ?? Users.FirstOrDefault(u => u.Role == "SuperAdmin");
                    // The lookup matches "superadmin" in any letter case and falls back to any
                    // user already holding the SuperAdmin role. A new superadmin is created only
                    // when neither exists.
                    if (superAdmin == null)
                    {
                        var (superHash, superSalt) = Eta.Core.Security.PasswordHasher.HashPassword("SuperAdmin@2026");
                        Users.Add(new AppUser
                        {
                            Username = "superadmin",
                            FullName = "مدير النظام الأعلى (Super Admin)",
                            Role = "SuperAdmin",
                            PasswordHash = superHash,
                            PasswordSalt = superSalt,
                            IsActive = true,
                            CreatedAt = DateTime.UtcNow
                        });
                    }
                    else if (superAdmin.Role != "SuperAdmin")
                    {
                        // A user named superadmin with another role is promoted in place. Its
                        // password and other fields are kept.
                        superAdmin.Role = "SuperAdmin";
                    }

                    // The admin account is never created here, only corrected. If no user named
                    // admin exists, nothing happens.
                    var admin = Users.FirstOrDefault(u => u.Username.ToLower() == "admin");
                    if (admin != null)
                    {
                        // FullName is reset only together with the role, so an admin whose role is
                        // already correct keeps any custom display name.
                        if (admin.Role != "Admin")
                        {
                            admin.Role = "Admin";
                            admin.FullName = "المدير العام للتطبيق (Admin)";
                        }
                    }
                    // One save commits the superadmin insert or promotion and the admin correction
                    // together.
                    SaveChanges();
                }

                // 3. تشغيل Seeding لأجهزة نقاط البيع (POS Devices)
                if (!PosDevices.Any())
                {
                    // Takes whichever branch the query returns first, which may be null. Every
                    // field below then falls back to a fixed literal.
                    var branch = Branches.FirstOrDefault();
                    // The string.IsNullOrWhiteSpace tests mean blank branch values fall back as
                    // well as missing ones. ClientId and ClientSecret use ?? instead, so a blank
                    // branch value is copied as blank.
                    PosDevices.Add(new PosDevice
                    {
                        DeviceName = "نقطة البيع الرئيسية (POS 1)",
                        SerialNumber = !string.IsNullOrWhiteSpace(branch?.SerialDevice) ? branch!.SerialDevice : "POS-DEV-001",
                        Model = "Generic-POS-Terminal",
                        OsVersion = !string.IsNullOrWhiteSpace(branch?.SystemVersion) ? branch!.SystemVersion : "1.0",
                        ClientId = branch?.ClientIdPos ?? "",
                        ClientSecret = branch?.ClientSecretPos ?? "",
                        BranchCode = !string.IsNullOrWhiteSpace(branch?.BranchId) ? branch.BranchId : "0",
                        ActivityCode = !string.IsNullOrWhiteSpace(branch?.ActivityCode) ? branch.ActivityCode : "4610",
                        IsActive = true,
                        CreatedAt = DateTime.UtcNow
                    });
                    // Saved separately so the POS device persists even if the sample-document step
                    // fails.
                    SaveChanges();
                }

                // 4. تشغيل Seeding للمستندات الواردة التجريبية (Received Documents للمشتريات والموردين) ما دام لا يوجد فرع مربوط بممول حقيقي
                if (!ReceivedDocuments.Any() && !Branches.Any(b => (b.RegistrationNumber != "" && b.RegistrationNumber != "123456789") || b.ClientId != "" || b.ClientIdPos != ""))
                {
                    // Uses local time, unlike the UTC stamps above. Each sample's dates are
                    // offsets from this moment, so each seeding run produces different dates.
                    var now = DateTime.Now;
                    // Sample documents are inserted only when ReceivedDocuments is empty and no
                    // branch looks linked to a real taxpayer. A branch counts as linked if it has
                    // a non-empty registration number other than the one excluded literal, or a
                    // non-empty ClientId or ClientIdPos.
                    ReceivedDocuments.AddRange(new[]
                    {
                        new StoredReceivedDocument
                        {
                            // Totals are consistent: net is sales minus discount, VAT is 14% of
                            // net, and total is net plus VAT minus withholding. For example, 50000
                            // − 2000 = 48000, 48000 × 0.14 = 6720, and 48000 + 6720 − 480 = 54240.
                            Uuid = "REC-ETA-PURCH-8F7D6C5B4A3E2F10",
                            InternalId = "SUP-INV-2026-081",
                            DocumentType = "I",
                            DateTimeIssued = now.AddDays(-5),
                            DateTimeReceived = now.AddDays(-5).AddHours(2),
                            IssuerId = "100200300",
                            IssuerName = "شركة الشرق الأوسط لتكنولوجيا الخوادم وأنظمة الحوسبة",
                            ReceiverId = "113355779",
                            ReceiverName = "مؤسسة الواحة للتوريدات العامة",
                            TotalSales = 50000.0,
                            TotalDiscount = 2000.0,
                            NetAmount = 48000.0,
                            VatAmount = 6720.0,
                            WhtAmount = 480.0,
                            TotalAmount = 54240.0,
                            Status = "Valid",
                            SyncedAt = now.AddDays(-5)
                        },
                        new StoredReceivedDocument
                        {
                            Uuid = "REC-ETA-PURCH-9A8B7C6D5E4F3E21",
                            InternalId = "SUP-INV-2026-114",
                            DocumentType = "I",
                            DateTimeIssued = now.AddDays(-3),
                            DateTimeReceived = now.AddDays(-3).AddHours(1),
                            IssuerId = "200300400",
                            IssuerName = "شركة النيل السحابية لخدمات الاستضافة ومراكز البيانات",
                            ReceiverId = "113355779",
                            ReceiverName = "مؤسسة الواحة للتوريدات العامة",
                            TotalSales = 25000.0,
                            TotalDiscount = 0.0,
                            NetAmount = 25000.0,
                            VatAmount = 3500.0,
                            WhtAmount = 250.0,
                            TotalAmount = 28250.0,
                            Status = "Valid",
                            SyncedAt = now.AddDays(-3)
                        },
                        new StoredReceivedDocument
                        {
                            Uuid = "REC-ETA-PURCH-1B2C3D4E5F6A7B8C",
                            InternalId = "SUP-INV-2026-205",
                            DocumentType = "I",
                            DateTimeIssued = now.AddDays(-1),
                            DateTimeReceived = now.AddDays(-1).AddMinutes(45),
                            IssuerId = "300400500",
                            IssuerName = "شركة مصر للمهمات المكتبية والمطبوعات التجارية",
                            ReceiverId = "113355779",
                            ReceiverName = "مؤسسة الواحة للتوريدات العامة",
                            TotalSales = 12000.0,
                            TotalDiscount = 500.0,
                            NetAmount = 11500.0,
                            VatAmount = 1610.0,
                            WhtAmount = 115.0,
                            TotalAmount = 12995.0,
                            Status = "Valid",
                            SyncedAt = now.AddDays(-1)
                        }
                    });
                    // If this save fails, for example on the unique Uuid index, the error is
                    // swallowed by the outer catch and no sample documents are kept.
                    SaveChanges();
                }
            }
            catch { }
        }
    }
}
