/*
 * Sets up the main window of a desktop e-invoicing app. The constructor creates the tax,
 * canonicalization, chaining, validation, signing, licensing, user and reporting services. It
 * shares one database context among the services that need persistence. It builds the window's
 * controls, creates a 15-minute license heartbeat timer and defers the remaining startup to the
 * Loaded event. The fields hold the collections bound to the window and the last built document,
 * receipt and reports, which other parts of the class use later.
 */
using Eta.Core.Calculators;
using Eta.Core.Canonicalization;
using Eta.Core.Chaining;
using Eta.Core.Validation;
using Eta.Domain.Models;
using Eta.Infrastructure.Http;
using Eta.Infrastructure.HardwareToken;
using Eta.Infrastructure.Licensing;
using Eta.Infrastructure.Persistence;
using Eta.Infrastructure.Security;
using Eta.Infrastructure.Reporting;
using Eta.Infrastructure.Excel;
using Eta.Infrastructure.Integrations.Odoo;
using Eta.Infrastructure.Integrations.ErpNext;
using Eta.Infrastructure.Integrations.Sql;
using Eta.Infrastructure.Integrations.LocalApi;
using Eta.Infrastructure.Integrations.HotFolder;
using Eta.Infrastructure.Updates;
using Eta.Desktop.Services.Printing;
using QRCoder;
using System;
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using System.Text.Json;
using System.Windows.Threading;
using System.Security.Cryptography;

namespace Eta.Desktop
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Taken from App.DbContext, so the window and the license, user and report services all
        /// work on the same context instance.
        /// </summary>
        private readonly AppDbContext _db;
        private readonly TaxCascadeCalculator _taxCalc;
        private readonly EtaCanonicalizer _canonicalizer;
        private readonly ReceiptChainingService _chainingService;
        private readonly DocumentValidator _validator;
        private readonly EtaApiClient _etaApi;
        private readonly Pkcs11TokenSigner _signer;
        private readonly LicenseManager _licenseManager;
        private readonly HardwareFingerprintService _fingerprintService;
        private readonly UserManager _userManager;
        private readonly TaxReportService _reportService;
        /// <summary>
        /// These services need no constructor arguments, so they are created with their field
        /// initializers before the constructor body runs.
        /// </summary>
        private readonly ExcelTemplateService _excelTemplateService = new();
        private readonly ExcelImportService _excelImportService = new();
        private readonly BulkInvoiceExcelService _bulkExcelService = new();
        private readonly BulkReceiptExcelService _bulkReceiptExcelService = new();
        private readonly PrintService _printService = new();
        private readonly OdooConnectorService _odooService = new();
        private readonly ErpNextConnectorService _erpNextService = new();
        private readonly SqlDatabaseConnectorService _sqlService = new();
        private readonly UpdateManagerService _updateService = new();

        // Heartbeat timer to automatically check license heartbeat every 15 minutes
        private readonly DispatcherTimer _heartbeatTimer;

        // Holds latest update check result
        private AppUpdateCheckResult? _latestAvailableUpdate;

        /// <summary>
        /// These collections are readonly, so each stays the same instance and any list bound to it
        /// keeps getting change notifications as items are added or removed.
        /// </summary>
        private readonly ObservableCollection<ErpFetchedInvoice> _erpInvoices = new();
        private readonly ObservableCollection<InvoiceLine> _currentInvoiceLines = new();
        private readonly ObservableCollection<ReceiptItemData> _currentReceiptLines = new();
        
        /// <summary>
        /// Nullable and not assigned in the constructor; these stay null until other code starts
        /// them.
        /// </summary>
        private LocalSignerMicroservice? _localSigner;
        private HotFolderWatcherService? _hotFolderWatcher;
        
        /// <summary>
        /// Null until a document, receipt or signed invoice has been built; code that reads these
        /// fields must handle the empty case.
        /// </summary>
        private Document? _lastConstructedDoc;
        private Receipt? _lastConstructedReceipt;
        private string? _signedInvoiceBase64;
        private AppUser? _selectedUserForPasswordChange;
        
        private VatReturnReport? _lastVatReturn;
        private WhtForm41Report? _lastWht41;
        private SalesAnalyticsReport? _lastSalesAnalytics;
        private PurchasesAnalyticsReport? _lastPurchasesAnalytics;
        private PosDailyZReport? _lastPosDailyZ;

        /// <summary>
        /// Set only after InitializeComponent returns, so it is still false while the XAML is
        /// loading and raising events.
        /// </summary>
        private bool _isInitialized;

        private readonly ObservableCollection<BulkInvoiceRowItem> _bulkInvoices = new();
        private readonly ObservableCollection<BulkReceiptRowItem> _bulkReceipts = new();

        public MainWindow()
        {
            _db = App.DbContext;
            _taxCalc = new TaxCascadeCalculator();
            _canonicalizer = new EtaCanonicalizer();
            _chainingService = new ReceiptChainingService();
            _validator = new DocumentValidator();
            _etaApi = new EtaApiClient();
            _signer = new Pkcs11TokenSigner();
            _licenseManager = new LicenseManager(_db);
            _fingerprintService = new HardwareFingerprintService();
            _userManager = new UserManager(_db);
            _reportService = new TaxReportService(_db);

            InitializeComponent();
            
            // If this line ran before InitializeComponent, handlers could treat the window as
            // ready before its controls exist.
            _isInitialized = true;

            // Initialize 15-minute background license heartbeat timer
            _heartbeatTimer = new DispatcherTimer
            {
                Interval = TimeSpan.FromMinutes(15)
            };
            // DispatcherTimer raises Tick on the UI dispatcher thread, so the heartbeat check
            // starts on that thread; this constructor does not start the timer.
            _heartbeatTimer.Tick += async (s, e) =>
            {
                await CheckRemoteHeartbeatAsync();
            };

            // Work that needs the window to be shown is deferred to MainWindow_Loaded rather than
            // done in the constructor.
            this.Loaded += MainWindow_Loaded;
        }
    }
}
