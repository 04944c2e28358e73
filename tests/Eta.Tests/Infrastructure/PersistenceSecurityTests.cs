using Eta.Domain.Models;
using Eta.Infrastructure.Licensing;
using Eta.Infrastructure.Persistence;
using Eta.Infrastructure.Security;
using Xunit;

namespace Eta.Tests.Infrastructure;

public class AppDbContextTests
{
    [Fact]
    public void Seeding_creates_users_and_pos_device_and_keeps_secrets_encrypted_at_rest()
    {
        using var tmp = new TempDb();
        using (var db = tmp.Open())
        {
            db.EnsureAllTablesCreated();
            db.Branches.Add(new Branch { Name = "فرع", RegistrationNumber = "113355779", ClientSecret = "inv-secret", ClientSecretPos = "pos-secret", SerialDevice = "SN-1" });
            db.SaveChanges();
            db.SeedDefaultUsersIfEmpty();
        }

        var rawBranch = (string)tmp.Scalar("SELECT ClientSecret FROM Branches")!;
        var rawPos = (string)tmp.Scalar("SELECT ClientSecret FROM PosDevices")!;
        Assert.DoesNotContain("inv-secret", rawBranch);
        Assert.DoesNotContain("pos-secret", rawPos);
        Assert.NotEqual("", rawPos);
        Assert.Equal(0L, tmp.Scalar("SELECT COUNT(*) FROM ReceivedDocuments")); // a real taxpayer's store gets no sample purchases

        using (var db = tmp.Open())
        {
            Assert.Equal(new[] { "accountant", "admin", "cashier", "superadmin" }, db.Users.Select(u => u.Username).OrderBy(u => u).ToArray());
            Assert.Equal("inv-secret", db.Branches.Single().ClientSecret);
            var pos = db.PosDevices.Single();
            Assert.Equal(("pos-secret", "SN-1"), (pos.ClientSecret, pos.SerialNumber));
        }
        if (!OperatingSystem.IsWindows())
            Assert.Equal(UnixFileMode.UserRead | UnixFileMode.UserWrite, File.GetUnixFileMode(tmp.DbPath));
    }

    [Fact]
    public void Store_from_before_transmission_logs_gets_the_table_and_records_a_call()
    {
        using var tmp = new TempDb();
        using (var db = tmp.Open()) db.EnsureAllTablesCreated();
        tmp.Scalar("DROP TABLE TransmissionLogs");

        using (var db = tmp.Open())
        {
            db.EnsureAllTablesCreated();
            db.TransmissionLogs.Add(new EtaTransmissionLog { DocumentType = "Receipt", InternalId = "R-1", Endpoint = "/api/v1/receiptsubmissions", Method = "POST", Environment = "Preproduction", StatusCode = 400, ErrorMessage = "رفض" });
            db.SaveChanges();
        }

        using var db2 = tmp.Open();
        var log = db2.TransmissionLogs.Single();
        Assert.Equal(("R-1", false, 400, (string?)null), (log.InternalId, log.IsSuccess, log.StatusCode, log.RequestPayloadJson));
    }

    [Fact]
    public void Document_and_receipt_found_by_the_history_fetch_save_without_raw_json()
    {
        using var tmp = new TempDb();
        using (var db = tmp.Open())
        {
            db.EnsureAllTablesCreated();
            db.Documents.Add(new StoredDocument { Uuid = "D-UUID", InternalId = "ETA-D-UUID", IssuerId = "113355779", Status = "Valid", TotalAmount = 114 });
            db.Receipts.Add(new StoredReceipt { Uuid = "R-UUID", ReceiptNumber = "REC-R-UUID", SellerRin = "113355779", Status = "Valid", TotalAmount = 57 });
            db.SaveChanges();
        }

        using var db2 = tmp.Open();
        Assert.Equal(("ETA-D-UUID", (string?)null), (db2.Documents.Single().InternalId, db2.Documents.Single().RawJson));
        Assert.Equal(("REC-R-UUID", (string?)null), (db2.Receipts.Single().ReceiptNumber, db2.Receipts.Single().RawJson));
    }

    [Theory]
    [InlineData("legacy-plain-secret", "legacy-plain-secret")] // stored before encryption existed: read as is
    [InlineData("ENC1:AAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAA", "")] // ciphertext this machine cannot open
    public void Stored_secret_that_is_not_our_ciphertext_is_read_back_per_its_kind(string raw, string expected)
    {
        using var tmp = new TempDb();
        using (var db = tmp.Open())
        {
            db.EnsureAllTablesCreated();
            db.Branches.Add(new Branch { Name = "فرع", ClientSecret = "x" });
            db.SaveChanges();
        }
        tmp.Scalar($"UPDATE Branches SET ClientSecret = '{raw}'");

        using var db2 = tmp.Open();
        Assert.Equal(expected, db2.Branches.Single().ClientSecret);
    }
}

public class UserManagerTests
{
    private static (TempDb, AppDbContext, UserManager) Seeded()
    {
        var tmp = new TempDb();
        var db = tmp.Open();
        db.SeedDefaultUsersIfEmpty();
        return (tmp, db, new UserManager(db));
    }

    [Fact]
    public void Seeded_user_logs_in_and_wrong_password_is_refused()
    {
        var (tmp, db, users) = Seeded();
        using (tmp) using (db)
        {
            var ok = users.Authenticate("Admin", "Admin@2026");
            Assert.True(ok.Success);
            Assert.Equal("admin", ok.User!.Username);
            Assert.NotNull(ok.User.LastLoginAt);

            var bad = users.Authenticate("admin", "wrong");
            Assert.False(bad.Success);
            Assert.Null(bad.User);
        }
    }

    [Fact]
    public void Renamed_super_admin_is_not_recreated_with_the_built_in_password()
    {
        var (tmp, db, users) = Seeded();
        using (tmp) using (db)
        {
            db.Users.Single(u => u.Username == "superadmin").Username = "owner";
            db.SaveChanges();
            db.SeedDefaultUsersIfEmpty();

            Assert.False(users.Authenticate("superadmin", "SuperAdmin@2026").Success);
            Assert.True(users.Authenticate("owner", "SuperAdmin@2026").User!.IsSuperAdmin);
        }
    }

    [Fact]
    public void User_is_created_changed_disabled_and_deleted()
    {
        var (tmp, db, users) = Seeded();
        using (tmp) using (db)
        {
            var (created, _, user) = users.CreateUser("sara", "سارة", "pass1", "Accountant", "s@x.eg", "");
            Assert.True(created);
            Assert.False(users.CreateUser("SARA", "x", "p", "Cashier", null, null).Success); // duplicate name
            Assert.True(users.Authenticate("sara", "pass1").Success);

            Assert.True(users.ChangePassword(user!.Id, "pass2").Success);
            Assert.False(users.Authenticate("sara", "pass1").Success);
            Assert.True(users.Authenticate("sara", "pass2").Success);

            Assert.True(users.UpdateUser(user.Id, "سارة", "Accountant", false, null, null).Success);
            var disabled = users.Authenticate("sara", "pass2");
            Assert.False(disabled.Success);
            Assert.Contains("معطّل", disabled.Message);

            Assert.True(users.DeleteUser(user.Id).Success);
            Assert.False(users.DeleteUser(user.Id).Success);
            Assert.DoesNotContain(users.GetApplicationUsers(), u => u.Username == "sara");
        }
    }

    [Fact]
    public void Super_admin_is_hidden_from_user_list_and_has_its_own_password_change()
    {
        var (tmp, db, users) = Seeded();
        using (tmp) using (db)
        {
            Assert.Equal(new[] { "admin", "accountant", "cashier" }, users.GetApplicationUsers().Select(u => u.Username).ToArray());
            Assert.True(users.ChangeSuperAdminPassword("NewSuper#1").Success);
            Assert.False(users.Authenticate("superadmin", "SuperAdmin@2026").Success);
            Assert.True(users.Authenticate("superadmin", "NewSuper#1").User!.IsSuperAdmin);
        }
    }
}

public class LicenseManagerTests
{
    [Fact]
    public void No_licence_is_not_valid()
    {
        using var tmp = new TempDb();
        using var db = tmp.Open();
        db.EnsureAllTablesCreated();

        var (valid, message, license) = new LicenseManager(db).ValidateCurrentLicense();

        Assert.False(valid);
        Assert.Null(license);
        Assert.Contains("غير مفعّل", message);
    }

    [Theory]
    [InlineData(false, "غير مطابق لبصمة")] // seal intact: checks go on and the foreign machine is refused
    [InlineData(true, "Tamper Detected")]  // expiry pushed forward after sealing
    public void Sealed_licence_of_another_machine_is_refused_and_edits_are_caught(bool tamper, string expected)
    {
        using var tmp = new TempDb();
        using (var db = tmp.Open())
        {
            db.EnsureAllTablesCreated();
            var lic = new LicenseInfo
            {
                LicenseKey = "TEST-KEY", HardwareId = "ANOTHER-MACHINE", IsActive = true,
                IssuedAt = new DateTime(2026, 1, 1, 0, 0, 0, DateTimeKind.Utc),
                ExpiresAt = new DateTime(2026, 1, 2, 0, 0, 0, DateTimeKind.Utc),
                LastCheckedAt = DateTime.UtcNow
            };
            lic.Signature = CredentialProtectionService.ComputeLocalSeal(LicenseManager.BuildCanonicalSealPayload(lic));
            db.Licenses.Add(lic);
            db.SaveChanges();
        }
        if (tamper)
            tmp.Scalar("UPDATE Licenses SET ExpiresAt = '2099-01-01 00:00:00'");

        using var db2 = tmp.Open();
        var (valid, message, _) = new LicenseManager(db2).ValidateCurrentLicense();

        Assert.False(valid);
        Assert.Contains(expected, message);
    }
}
