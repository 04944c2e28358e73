/*
 * Starts the WPF desktop app and holds an editable invoice line model. Startup aborts with exit
 * code 1 if AntiTamperGuard reports a debugger. Otherwise it installs global exception handlers
 * and opens one AppDbContext kept in a static property for the process lifetime. It then creates
 * tables and default users, seeds demo branch, customer and product rows, and shows the login
 * window. OnExit disposes the context. The invoice line model recomputes its net, tax and total
 * amounts whenever a numeric input changes, and raises change notifications for data binding.
 */
using System;
using System.Linq;
using System.Windows;
using Microsoft.EntityFrameworkCore;
using Eta.Domain.Models;
using Eta.Infrastructure.Persistence;
using Eta.Desktop.UI;
using Eta.Infrastructure.Security;

namespace Eta.Desktop;

public partial class App : Application
{
    /// <summary>
    /// Assigned once in OnStartup and shared app-wide; it stays null if startup aborts at the
    /// debugger check or if the constructor throws.
    /// </summary>
    public static AppDbContext DbContext { get; private set; } = null!;
    /// <summary>
    /// Starts null; nothing in this file assigns it.
    /// </summary>
    public static AppUser? CurrentUser { get; set; }

    protected override void OnStartup(StartupEventArgs e)
    {
        // This check runs before the handlers and database setup, so nothing is opened when
        // startup is aborted.
        if (AntiTamperGuard.IsDebuggerDetected())
        {
            AppMessageBox.Show(
                "تم رصد محاولة تنقيح أو فحص غير مصرح به للذاكرة. تم إيقاف التشغيل لحماية بيانات المنظومة.",
                "حماية Aspect Shield",
                MessageBoxButton.OK,
                MessageBoxImage.Warning
            );
            Shutdown(1);
            // Shutdown does not leave this method, so the return is what stops the rest of startup
            // from running.
            return;
        }

        // Covers exceptions on the UI dispatcher thread; setting Handled keeps the app running
        // after the message and stack trace are shown.
        base.DispatcherUnhandledException += (sender, args) => {
            AppMessageBox.Show(
                "خطأ أثناء تشغيل المنظومة:\n\n" + args.Exception.Message + "\n\n" + args.Exception.StackTrace,
                "تنبيه نظام Aspect",
                MessageBoxButton.OK,
                MessageBoxImage.Error
            );
            args.Handled = true;
        };

        // Covers exceptions on other threads; this event cannot stop the process from terminating,
        // so it only reports the message.
        AppDomain.CurrentDomain.UnhandledException += (sender, args) => {
            if (args.ExceptionObject is Exception ex) {
                AppMessageBox.Show(
                    "خطأ حرج:\n\n" + ex.Message,
                    "تنبيه نظام Aspect",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error
                );
            }
        };

        // Any database failure becomes a warning and skips the remaining seed steps, but the login
        // window still opens.
        try
        {
            DbContext = new AppDbContext(null);
            DbContext.EnsureAllTablesCreated();
            DbContext.SeedDefaultUsersIfEmpty();

            // The demo branch is saved right away so that the FirstOrDefault query below can find
            // it in the database.
            if (!DbContext.Branches.Any())
            {
                DbContext.Branches.Add(new Branch
                {
                    RowCode = "BRN001",
                    Name = "الشركة المصرية للتجارة والصناعة (تجريبي)",
                    TaxNumber = "123456789",
                    RegistrationNumber = "123456789",
                    ActivityCode = "4610",
                    BranchId = "0",
                    Governate = "القاهرة",
                    RegionCity = "مدينة نصر",
                    Street = "شارع عباس العقاد",
                    BuildingNumber = "15",
                    EnvironmentType = "Preproduction",
                    DocumentTypeVersion = "1.0",
                    DocumentTypeVersionPos = "1.2",
                    SerialDevice = "POS-DEV-2026-001",
                    SystemVersion = "Windows 11 POS 2.0"
                });
                DbContext.SaveChanges();
            }

            // FirstOrDefault has no ordering, so with several branches the row it returns depends
            // on the database.
            var existingBranch = DbContext.Branches.FirstOrDefault();
            // True once the first branch has been customised: its registration number differs from
            // the seeded one, or either client id is filled in. On a fresh database the seeded
            // branch gives false, so demo customers and products are added. After a real
            // registration number is entered the flag is true, and empty tables stay empty.
            bool shouldSkipResetOrSeed = (existingBranch != null) && (
                (!string.IsNullOrWhiteSpace(existingBranch.RegistrationNumber) && existingBranch.RegistrationNumber != "123456789") ||
                !string.IsNullOrWhiteSpace(existingBranch.ClientId) ||
                !string.IsNullOrWhiteSpace(existingBranch.ClientIdPos)
            );

            // Customers are seeded only when the table is empty and the branch is still the demo
            // one; products use the same rule.
            if (!DbContext.Customers.Any() && !shouldSkipResetOrSeed)
            {
                DbContext.Customers.AddRange(
                    new Customer { RowCode = "CUS001", Name = "شركة النور للتوريدات (B2B)", CustomerType = "B", RegistrationNumber = "987654321", Governate = "الجيزة", RegionCity = "الدقي", Street = "شارع التحرير", BuildingNumber = "20" },
                    new Customer { RowCode = "CUS002", Name = "خالد سمير فؤاد (مستهلك نهائي B2C)", CustomerType = "P", RegistrationNumber = "29001010101234", Governate = "القاهرة", RegionCity = "المعادي", Street = "شارع النصر", BuildingNumber = "5" }
                );
                DbContext.SaveChanges();
            }

            if (!DbContext.Products.Any() && !shouldSkipResetOrSeed)
            {
                DbContext.Products.AddRange(
                    new Product { RowCode = "PRD001", ItemCode = "EG-123456789-001", ItemCodeType = "EGS", DescriptionArabic = "خدمات استشارات ودعم فني", DescriptionEnglish = "Technical Consulting Services", Price = 1000.0, UnitCode = "EA", UnitDescAr = "خدمة", UnitDescEn = "Each" },
                    new Product { RowCode = "PRD002", ItemCode = "EG-123456789-002", ItemCodeType = "EGS", DescriptionArabic = "جهاز إلكتروني وملحقاته", DescriptionEnglish = "Electronic Device & Accessories", Price = 2500.0, UnitCode = "EA", UnitDescAr = "قطعة", UnitDescEn = "Each" }
                );
                DbContext.SaveChanges();
            }
        }
        catch (Exception ex)
        {
            AppMessageBox.Show(
                "خطأ أثناء إعداد قاعدة البيانات في بدء التشغيل:\n" + ex.Message,
                "تنبيه بدء التشغيل",
                MessageBoxButton.OK,
                MessageBoxImage.Warning
            );
        }

        // The login window is created whether or not the database block succeeded.
        var loginWindow = new LoginWindow();
        MainWindow = loginWindow;
        loginWindow.Show();

        base.OnStartup(e);
    }

    protected override void OnExit(ExitEventArgs e)
    {
        // The null-conditional call covers the cases where the context was never created.
        DbContext?.Dispose();
        base.OnExit(e);
    }
}

/// <summary>
/// Quantity, UnitPrice, DiscountAmount and TaxRate trigger Recalculate. The text fields, including
/// TaxType and TaxSubType, only raise notifications. The three totals can be set only by
/// Recalculate.
/// </summary>
public class EditableInvoiceLineViewModel : System.ComponentModel.INotifyPropertyChanged
{
    private string _itemCode = "";
    private string _itemType = "EGS";
    private string _description = "";
    private string _unitType = "EA";
    /// <summary>
    /// New lines start at quantity 1 with a 14 percent rate, so a price alone is enough to produce
    /// totals.
    /// </summary>
    private double _quantity = 1.0;
    private double _unitPrice;
    private double _discountAmount;
    private string _taxType = "T1";
    private string _taxSubType = "V009";
    private double _taxRate = 14.0;

    private double _netTotal;
    private double _taxAmount;
    private double _lineTotal;

    public string ItemCode
    {
        get => _itemCode;
        set { _itemCode = value; OnPropertyChanged(nameof(ItemCode)); }
    }

    public string ItemType
    {
        get => _itemType;
        set { _itemType = value; OnPropertyChanged(nameof(ItemType)); }
    }

    public string Description
    {
        get => _description;
        set { _description = value; OnPropertyChanged(nameof(Description)); }
    }

    public string UnitType
    {
        get => _unitType;
        set { _unitType = value; OnPropertyChanged(nameof(UnitType)); }
    }

    public double Quantity
    {
        get => _quantity;
        set
        {
            // The field is stored before Recalculate so the new value is used. The derived totals
            // notify before Quantity does.
            _quantity = value;
            Recalculate();
            OnPropertyChanged(nameof(Quantity));
        }
    }

    public double UnitPrice
    {
        get => _unitPrice;
        set
        {
            _unitPrice = value;
            Recalculate();
            OnPropertyChanged(nameof(UnitPrice));
        }
    }

    public double DiscountAmount
    {
        get => _discountAmount;
        set
        {
            _discountAmount = value;
            Recalculate();
            OnPropertyChanged(nameof(DiscountAmount));
        }
    }

    public string TaxType
    {
        get => _taxType;
        set { _taxType = value; OnPropertyChanged(nameof(TaxType)); }
    }

    public string TaxSubType
    {
        get => _taxSubType;
        set { _taxSubType = value; OnPropertyChanged(nameof(TaxSubType)); }
    }

    public double TaxRate
    {
        get => _taxRate;
        set
        {
            _taxRate = value;
            Recalculate();
            OnPropertyChanged(nameof(TaxRate));
        }
    }

    public double NetTotal
    {
        get => _netTotal;
        private set { _netTotal = value; OnPropertyChanged(nameof(NetTotal)); }
    }

    public double TaxAmount
    {
        get => _taxAmount;
        private set { _taxAmount = value; OnPropertyChanged(nameof(TaxAmount)); }
    }

    public double LineTotal
    {
        get => _lineTotal;
        private set { _lineTotal = value; OnPropertyChanged(nameof(LineTotal)); }
    }

    /// <summary>
    /// Example: quantity 2, price 1000, discount 100 and rate 14 give subTotal 2000, NetTotal 1900,
    /// TaxAmount 266 and LineTotal 2166. A discount above the subtotal clamps NetTotal to 0.
    /// Math.Round uses banker's rounding by default.
    /// </summary>
    public void Recalculate()
    {
        var subTotal = Math.Round(Quantity * UnitPrice, 5);
        NetTotal = Math.Round(Math.Max(0, subTotal - DiscountAmount), 5);
        TaxAmount = Math.Round(NetTotal * (TaxRate / 100.0), 2);
        LineTotal = Math.Round(NetTotal + TaxAmount, 2);
    }

    public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;

    /// <summary>
    /// CallerMemberName supplies the name only when none is passed; every call here passes nameof
    /// explicitly.
    /// </summary>
    protected void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string? name = null)
    {
        PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(name));
    }
}
