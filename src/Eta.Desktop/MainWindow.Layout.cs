using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using WpfBrushes = System.Windows.Media.Brushes;
using WpfColor = System.Windows.Media.Color;
using WpfSolidColorBrush = System.Windows.Media.SolidColorBrush;

namespace Eta.Desktop
{
    public partial class MainWindow : Window
    {
        // Builds the window in code from the controls declared in MainWindow.Controls.cs.
        // MainTabs indexes (the Tag of each navigation button, read by Nav_Click):
        // 0 dashboard, 1 invoice, 2 receipt, 3 sent invoices, 4 received, 5 sent receipts, 6 reports,
        // 7 master data, 8 settings, 9 users, 10 ERP/local API/hot folder/updates, 11 bulk invoices, 12 bulk receipts
        private void InitializeComponent()
        {
            Title = "منظومة Aspect";
            Width = 1280;
            Height = 800;
            FlowDirection = FlowDirection.RightToLeft;

            // ---------- Helpers ----------
            TextBlock L(string text) => new TextBlock { Text = text, Margin = new Thickness(4), VerticalAlignment = VerticalAlignment.Center };
            T In<T>(T c) where T : FrameworkElement
            {
                c.Margin = new Thickness(4);
                c.VerticalAlignment = VerticalAlignment.Center;
                if (c is Control) c.MinWidth = 160;
                return c;
            }
            StackPanel Row(string label, FrameworkElement c)
            {
                var p = new StackPanel { Orientation = Orientation.Horizontal };
                p.Children.Add(L(label));
                p.Children.Add(In(c));
                return p;
            }
            StackPanel Stack(params UIElement[] items)
            {
                var p = new StackPanel();
                foreach (var i in items) p.Children.Add(i);
                return p;
            }
            StackPanel Line(params UIElement[] items)
            {
                var p = new StackPanel { Orientation = Orientation.Horizontal };
                foreach (var i in items) p.Children.Add(i);
                return p;
            }
            WrapPanel Wrap(params UIElement[] items)
            {
                var p = new WrapPanel();
                foreach (var i in items) p.Children.Add(i);
                return p;
            }
            GroupBox Group(string header, params UIElement[] items) =>
                new GroupBox { Header = header, Margin = new Thickness(4), Padding = new Thickness(4), Content = Stack(items) };
            T C<T>(T c, object content) where T : ContentControl
            {
                c.Content = content;
                c.Margin = new Thickness(4);
                c.VerticalAlignment = VerticalAlignment.Center;
                return c;
            }
            Border Badge(Border b, UIElement child)
            {
                b.Child = child;
                b.Padding = new Thickness(6, 2, 6, 2);
                b.Margin = new Thickness(4);
                b.VerticalAlignment = VerticalAlignment.Center;
                return b;
            }
            Border Hidden(Border b, params UIElement[] items)
            {
                b.Child = Stack(items);
                b.Margin = new Thickness(4);
                b.Visibility = Visibility.Collapsed;
                return b;
            }
            Button Nav(Button b, string text, string? tag)
            {
                C(b, text);
                b.Tag = tag;
                return b;
            }
            TabItem Tab(string header, params UIElement[] items) =>
                // Headers stay hidden: sections are opened by the navigation buttons (Nav_Click guards Settings)
                new TabItem { Header = header, Visibility = Visibility.Collapsed, Content = new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Content = Stack(items) } };
            Border Overlay(Border o, params UIElement[] items)
            {
                o.Visibility = Visibility.Collapsed;
                o.Background = new WpfSolidColorBrush(WpfColor.FromArgb(0x99, 0, 0, 0));
                o.Child = new Border
                {
                    Background = WpfBrushes.White,
                    Padding = new Thickness(16),
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center,
                    Child = Stack(items)
                };
                return o;
            }
            void Items(ComboBox c, int selected, params string[] contents)
            {
                foreach (var content in contents) c.Items.Add(new ComboBoxItem { Content = content });
                c.SelectedIndex = selected;
            }
            void TagItems(ComboBox c, int selected, params (string Content, string Tag)[] items)
            {
                foreach (var item in items) c.Items.Add(new ComboBoxItem { Content = item.Content, Tag = item.Tag });
                c.SelectedIndex = selected;
            }
            void Bound(ComboBox c, string displayMemberPath, string? selectedValuePath = null)
            {
                c.DisplayMemberPath = displayMemberPath;
                if (selectedValuePath != null) c.SelectedValuePath = selectedValuePath;
            }
            DataGridTextColumn Col(string header, string path, string? format = null) =>
                new DataGridTextColumn { Header = header, Binding = new Binding(path) { Mode = BindingMode.OneWay, StringFormat = format } };
            DataGridTemplateColumn Check(RoutedEventHandler? click)
            {
                var f = new FrameworkElementFactory(typeof(CheckBox));
                f.SetBinding(ToggleButton.IsCheckedProperty, new Binding("IsSelected") { Mode = BindingMode.TwoWay, UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged });
                if (click != null) f.AddHandler(ButtonBase.ClickEvent, click);
                return new DataGridTemplateColumn { CellTemplate = new DataTemplate { VisualTree = f } };
            }
            DataGridTemplateColumn Act(string text, RoutedEventHandler click)
            {
                // Row button: Tag = the row item, which the handler reads
                var f = new FrameworkElementFactory(typeof(Button));
                f.SetValue(ContentControl.ContentProperty, text);
                f.SetBinding(FrameworkElement.TagProperty, new Binding());
                f.AddHandler(ButtonBase.ClickEvent, click);
                return new DataGridTemplateColumn { CellTemplate = new DataTemplate { VisualTree = f } };
            }
            void Cols(DataGrid g, params DataGridColumn[] cols)
            {
                g.AutoGenerateColumns = false;
                g.IsReadOnly = true;
                g.Height = 300;
                g.Margin = new Thickness(4);
                foreach (var c in cols) g.Columns.Add(c);
            }
            MenuItem M(MenuItem m, string header)
            {
                m.Header = header;
                return m;
            }
            ContextMenu CtxMenu(params MenuItem[] items)
            {
                var menu = new ContextMenu();
                foreach (var i in items) menu.Items.Add(i);
                return menu;
            }
            ScrollViewer Log(TextBlock t) => new ScrollViewer { MaxHeight = 150, VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Content = t };
            const string Money = "N2";
            const string Date = "yyyy-MM-dd HH:mm";

            // ---------- ComboBox items (read by index, Content or Tag in the handlers) ----------
            // CmbDocType.SelectedIndex: 0 I, 1 C, 2 D, 3 ei (CmbDocType_SelectionChanged, BuildCurrentDocument, SentInvoices)
            Items(CmbDocType, 0, "فاتورة بيع (I)", "إشعار دائن (C)", "إشعار مدين (D)", "فاتورة تصدير (ei)");
            // Content.Split(' ')[0] is the currency code (BtnAddInvoiceLine_Click)
            Items(CmbExportCurrency, 0, "USD - دولار أمريكي", "EUR - يورو", "GBP - جنيه إسترليني", "SAR - ريال سعودي", "AED - درهم إماراتي");
            // 0 V009, 1 Tbl01, 2 W001, 3 V001 (CmbInvoiceTaxType_SelectionChanged, BtnAddInvoiceLine_Click)
            Items(CmbInvoiceTaxType, 0, "ضريبة ق.م (V009)", "ضريبة جدول (Tbl01)", "أ.ت.ص (W001)", "معفى (V001)");
            // 0 sale (S), 1 return (R) (CmbReceiptDocType_SelectionChanged, BtnGenerateReceipt_Click)
            Items(CmbReceiptDocType, 0, "إيصال بيع (S)", "إيصال مرتجع (R)");
            // 0 V009, 1 Tbl01, 2 exempt (CmbReceiptTaxType_SelectionChanged, BtnAddReceiptLine_Click)
            Items(CmbReceiptTaxType, 0, "ضريبة ق.م (V009)", "ضريبة جدول (Tbl01)", "معفى (V006)");
            // RefreshSentInvoicesList / RefreshSentReceiptsList: 0 = all
            Items(CmbSentInvStatus, 0, "الكل", "قيد المعالجة", "مقبولة", "مرفوضة", "ملغاة");
            Items(CmbSentRecStatus, 0, "الكل", "قيد المعالجة", "مُرسلة", "مقبولة", "مرفوضة");
            // BtnGenerateWht41_Click: quarter = SelectedIndex + 1, year = int.Parse(Content)
            Items(CmbWhtQuarter, (DateTime.Now.Month - 1) / 3, "الربع الأول", "الربع الثاني", "الربع الثالث", "الربع الرابع");
            int year = DateTime.Now.Year;
            Items(CmbWhtYear, 3, (year - 3).ToString(), (year - 2).ToString(), (year - 1).ToString(), year.ToString());
            // Customers filter: 1 B, 2 P, 3 F; products filter: 1 EGS, 2 GS1
            Items(CmbCustomerTypeFilter, 0, "الكل", "شركات (B)", "أفراد (P)", "أجانب (F)");
            Items(CmbProductCodeTypeFilter, 0, "الكل", "EGS", "GS1");
            // 0 Preproduction, 1 Production (SaveSettings, CmbSettingsEnvironment_SelectionChanged)
            Items(CmbSettingsEnvironment, 0, "البيئة التجريبية (Preprod)", "البيئة الفعلية (Production)");
            // Tag: All / Valid / Errors / Sent (RefreshBulkInvoicesGrid, RefreshBulkReceiptsGrid)
            TagItems(CmbBulkFilter, 0, ("الكل", "All"), ("الصالحة", "Valid"), ("بها أخطاء", "Errors"), ("المرسلة", "Sent"));
            TagItems(CmbBulkRecFilter, 0, ("الكل", "All"), ("الصالحة", "Valid"), ("بها أخطاء", "Errors"), ("المرسلة", "Sent"));
            // Tag = AppUser.Role (BtnSaveNewUser_Click); BtnOpenAddUserModal_Click selects index 1
            TagItems(CmbNewUserRole, 1, ("المدير العام", "Admin"), ("محاسب", "Accountant"), ("كاشير (POS)", "Cashier"), ("مراجع ضريبي", "Auditor"));
            // ItemsSource-bound: Customer (SelectedValue = Id), Product, PosDevice
            Bound(CmbCustomers, "Name", "Id");
            Bound(CmbReceiptCustomers, "Name", "Id");
            Bound(CmbInvoiceProducts, "DisplayText");
            Bound(CmbReceiptProducts, "DisplayText");
            Bound(CmbPosDevicesSelector, "SelectorDisplayText");
            Bound(CmbBulkReceiptPosDevice, "SelectorDisplayText");

            // ---------- DataGrid columns (row types put in ItemsSource) ----------
            // InvoiceLine
            Cols(DgInvoiceLines, Col("الوصف", "Description"), Col("كود الصنف", "ItemCode"), Col("الكمية", "Quantity"), Col("سعر الوحدة", "UnitValue.AmountEgp", Money),
                Col("الخصم", "Discount.Amount", Money), Col("إجمالي المبيعات", "SalesTotal", Money), Col("الصافي", "NetTotal", Money), Col("الإجمالي", "Total", Money));
            // ReceiptItemData
            Cols(DgReceiptLines, Col("الوصف", "Description"), Col("كود الصنف", "ItemCode"), Col("الكمية", "Quantity"), Col("سعر الوحدة", "UnitPrice", Money),
                Col("إجمالي البيع", "TotalSale", Money), Col("الصافي", "NetSale", Money), Col("الإجمالي", "Total", Money));
            // StoredDocument
            Cols(DgSentInvoices, Check(ChkSentInvoiceRow_Click), Col("الرقم الداخلي", "InternalId"), Col("النوع", "DocumentTypeDisplay"), Col("تاريخ الإصدار", "DateTimeIssued", Date),
                Col("العميل", "ReceiverName"), Col("رقم تسجيل العميل", "ReceiverId"), Col("الإجمالي", "TotalAmount", Money), Col("الحالة", "Status"), Col("UUID", "Uuid"), Col("الخطأ", "ErrorMessage"));
            // StoredReceivedDocument
            Cols(DgReceivedInvoices, Col("الرقم الداخلي", "InternalId"), Col("المورد", "IssuerName"), Col("رقم تسجيل المورد", "IssuerId"), Col("تاريخ الإصدار", "DateTimeIssued", Date),
                Col("الصافي", "NetAmount", Money), Col("ض.ق.م", "VatAmount", Money), Col("الخصم تحت حساب الضريبة", "WhtAmount", Money), Col("الإجمالي", "TotalAmount", Money),
                Col("الحالة", "Status"), Col("UUID", "Uuid"));
            // StoredReceipt
            Cols(DgSentReceipts, Check(ChkSentReceiptRow_Click), Col("رقم الإيصال", "ReceiptNumber"), Col("النوع", "ReceiptType"), Col("تاريخ الإصدار", "DateTimeIssued", Date),
                Col("المشتري", "BuyerName"), Col("الإجمالي", "TotalAmount", Money), Col("الحالة", "Status"), Col("UUID", "Uuid"), Col("الخطأ", "ErrorMessage"));
            // WhtForm41Line
            Cols(DgWht41Lines, Col("م", "Sequence"), Col("رقم تسجيل المورد", "SupplierRin"), Col("المورد", "SupplierName"), Col("رقم المستند", "DocumentNumber"),
                Col("التاريخ", "DocumentDate", "yyyy-MM-dd"), Col("طبيعة التعامل", "NatureOfDeal"), Col("الإجمالي", "GrossAmount", Money), Col("الصافي", "NetAmount", Money),
                Col("النسبة %", "TaxRate"), Col("الضريبة المخصومة", "TaxAmount", Money));
            // SalesCustomerSummary
            Cols(DgSalesAnalytics, Col("العميل", "CustomerName"), Col("رقم التسجيل", "CustomerRin"), Col("النوع", "CustomerType"), Col("عدد المستندات", "TransactionCount"),
                Col("المبيعات", "TotalSales", Money), Col("الصافي", "NetAmount", Money), Col("ض.ق.م", "VatAmount", Money), Col("الإجمالي", "TotalAmount", Money));
            // SupplierPurchasesSummary
            Cols(DgPurchasesAnalytics, Col("المورد", "SupplierName"), Col("رقم التسجيل", "SupplierRin"), Col("عدد الفواتير", "InvoicesCount"), Col("المشتريات", "TotalPurchases", Money),
                Col("الصافي", "NetAmount", Money), Col("ض.ق.م مدخلات", "VatInputAmount", Money), Col("الخصم تحت حساب الضريبة", "WhtAmount", Money), Col("الإجمالي", "GrandTotal", Money));
            // StoredReceipt (POS daily Z)
            Cols(DgPosDailyZReceipts, Col("رقم الإيصال", "ReceiptNumber"), Col("تاريخ الإصدار", "DateTimeIssued", Date), Col("المشتري", "BuyerName"),
                Col("الصافي", "NetAmount", Money), Col("الإجمالي", "TotalAmount", Money), Col("الحالة", "Status"));
            // Customer
            Cols(DgCustomers, Col("الكود", "RowCode"), Col("الاسم", "Name"), Col("النوع", "CustomerType"), Col("رقم التسجيل", "RegistrationNumber"), Col("الهاتف", "Phone"),
                Col("المحافظة", "Governate"), Col("المدينة", "RegionCity"));
            // Product
            Cols(DgProducts, Col("الكود", "RowCode"), Col("كود الصنف", "ItemCode"), Col("نوع الكود", "ItemCodeType"), Col("الوصف", "DescriptionArabic"), Col("الوحدة", "UnitCode"),
                Col("السعر", "Price", Money), Col("الضريبة", "TaxDescription"));
            // PosDevice
            Cols(DgPosDevices, Col("اسم الجهاز", "DeviceName"), Col("الرقم التسلسلي", "SerialNumber"), Col("الموديل", "Model"), Col("كود الفرع", "BranchCode"),
                Col("Client ID", "DisplayClientId"), Col("الحالة", "StatusText"),
                Act("تعيين كنشط", BtnSetActivePosDevice_Click), Act("اختبار", BtnTestPosDeviceFromGrid_Click), Act("حذف", BtnDeletePosDevice_Click));
            // AppUser
            Cols(DgUsers, Col("اسم المستخدم", "Username"), Col("الاسم الكامل", "FullName"), Col("الصلاحية", "RoleArabic"), Col("الحالة", "StatusText"),
                Col("آخر دخول", "LastLoginAt", Date),
                Act("تغيير كلمة المرور", BtnUserChangePassword_Click), Act("تفعيل / تعطيل", BtnUserToggleStatus_Click), Act("حذف", BtnUserDelete_Click));
            // ErpFetchedInvoice
            Cols(DgErpInvoices, Col("المصدر", "ErpSource"), Col("رقم الفاتورة", "InvoiceNumber"), Col("التاريخ", "InvoiceDate", Date), Col("العميل", "CustomerName"),
                Col("رقم تسجيل العميل", "CustomerTaxId"), Col("الإجمالي", "GrandTotal", Money), Col("الحالة", "Status"), Col("الخطأ", "ErrorMessage"),
                Act("إرسال", BtnSubmitSingleErpInvoice_Click), Act("حذف", BtnDeleteSingleErpInvoice_Click));
            // BulkInvoiceRowItem
            Cols(DgBulkInvoices, Check(null), Col("الرقم الداخلي", "InternalId"), Col("النوع", "DocumentTypeName"), Col("التاريخ", "DateTimeIssued"), Col("العميل", "ReceiverName"),
                Col("نوع العميل", "ReceiverTypeName"), Col("رقم التسجيل", "ReceiverId"), Col("البنود", "LinesCount"), Col("الصافي", "NetAmount", Money),
                Col("الضريبة", "TaxAmount", Money), Col("الإجمالي", "TotalAmount", Money), Col("الحالة", "StatusText"), Col("الأخطاء", "ErrorMessages"), Col("UUID", "EtaUuid"),
                Act("تعديل", BtnEditBulkInvoiceRow_Click), Act("حذف", BtnRemoveBulkInvoiceRow_Click));
            // BulkReceiptRowItem
            Cols(DgBulkReceipts, Check(null), Col("رقم الإيصال", "ReceiptNumber"), Col("النوع", "ReceiptTypeName"), Col("التاريخ", "DateTimeIssued"), Col("المشتري", "BuyerName"),
                Col("نوع المشتري", "BuyerTypeName"), Col("طريقة الدفع", "PaymentMethodName"), Col("البنود", "LinesCount"), Col("الصافي", "NetAmount", Money),
                Col("الضريبة", "TaxAmount", Money), Col("الإجمالي", "TotalAmount", Money), Col("الحالة", "StatusText"), Col("الأخطاء", "ErrorMessages"), Col("UUID", "EtaUuid"),
                Act("تعديل", BtnEditBulkReceiptRow_Click), Act("حذف", BtnRemoveBulkReceiptRow_Click));

            // ---------- Initial values the handlers expect ----------
            TxtTokenStatus.Text = "التوقيع الإلكتروني (Token)";
            DotToken.Width = 10;
            DotToken.Height = 10;
            DotToken.Fill = WpfBrushes.Gray;
            TxtWebsiteDashboard.Text = TxtWebsiteSettings.Text = "vendor-site.example";
            TxtEmailDashboard.Text = TxtEmailSettings.Text = "support@vendor-mail.example";
            TxtWhatsappDashboard.Text = TxtWhatsappSettings.Text = "WhatsApp";
            LblOriginalInvoiceRef.Text = "معرّف الفاتورة الأصلية (UUID / Internal ID) (*):";
            TxtInvoiceQty.Text = TxtReceiptQty.Text = "1";
            TxtInvoiceUnitPrice.Text = TxtReceiptUnitPrice.Text = "0.00";
            TxtInvoiceDiscount.Text = TxtReceiptDiscount.Text = "0.00";
            TxtInvoiceTaxRate.Text = TxtReceiptTaxRate.Text = "14";
            TxtInvoiceExtraDiscount.Text = TxtReceiptExtraDiscount.Text = "0.00";
            TxtReceiptChainedUuid.Text = "UUID: لم يُنشأ بعد";
            TxtLocalApiStatus.Text = "الخدمة متوقفة";
            TxtHotFolderStatus.Text = "المراقبة متوقفة";
            TxtSqlQuery.AcceptsReturn = TxtSqlLinesQuery.AcceptsReturn = true;
            TxtSqlQuery.MinHeight = TxtSqlLinesQuery.MinHeight = 60;
            TxtUpdateNotes.TextWrapping = TextWrapping.Wrap;
            ImgQrCode.Width = ImgQrCode.Height = 150;
            PrgUpdateDownload.Height = ProgBulkSend.Height = ProgBulkRecSend.Height = 12;
            PrgUpdateDownload.Visibility = Visibility.Collapsed;
            BtnApplyUpdate.IsEnabled = false;
            TxtAddUserError.Visibility = TxtChangePasswordError.Visibility = TxtAddPosDeviceError.Visibility = Visibility.Collapsed;

            // ---------- Placement: every declared control exactly once ----------
            // Header
            var header = new DockPanel { Margin = new Thickness(8) };
            var headerRight = Line(
                Badge(BadgeEnv, TxtEnv),
                Badge(BadgeToken, Line(In(DotToken), TxtTokenStatus)),
                Badge(BadgeLicense, TxtLicenseStatus),
                In(TxtCurrentUser),
                C(BtnLogout, "تسجيل الخروج"));
            DockPanel.SetDock(headerRight, Dock.Right);
            header.Children.Add(headerRight);
            header.Children.Add(Stack(new TextBlock { Text = "منظومة Aspect", FontWeight = FontWeights.Bold, Margin = new Thickness(4) }, In(TxtCompanySubtitle)));

            // Navigation (Tag = index of the section's TabItem in MainTabs)
            var nav = Stack(
                Nav(NavDashboard, "لوحة التحكم", "0"),
                Nav(NavInvoice, "فاتورة جديدة", "1"),
                Nav(NavBulkInvoice, "الفواتير المجمعة", "11"),
                Nav(NavReceipt, "إيصال جديد (POS)", "2"),
                Nav(NavBulkReceipt, "الإيصالات المجمعة", "12"),
                Nav(NavSentInvoices, "الفواتير الصادرة", "3"),
                Nav(NavReceivedInvoices, "الفواتير المستلمة", "4"),
                Nav(NavSentReceipts, "الإيصالات الصادرة", "5"),
                Nav(NavReports, "التقارير الضريبية", "6"),
                Nav(NavMaster, "العملاء والأصناف", "7"),
                Nav(NavSettings, "الإعدادات والترخيص", "8"),
                Nav(NavUsers, "المستخدمون", "9"),
                Nav(NavTransmissionLogs, "سجل الإرسال", null),
                Nav(NavErp, "الربط مع الأنظمة", "10"));

            // 0 Dashboard
            var tabDashboard = Tab("لوحة التحكم",
                Wrap(Row("عدد الفواتير:", LblStatInvoices), Row("عدد الإيصالات:", LblStatReceipts), Row("إجمالي المبيعات:", LblStatSales), Row("ضريبة القيمة المضافة:", LblStatVat)),
                Wrap(C(BtnQuickNewInvoice, "فاتورة جديدة"), C(BtnQuickNewReceipt, "إيصال جديد"), C(BtnQuickReceived, "الفواتير المستلمة"), C(BtnQuickReports, "التقارير"),
                    C(BtnTestConnection, "اختبار الاتصال بالمصلحة"), C(BtnQuickLicense, "الترخيص")),
                Group("الدعم الفني", Wrap(In(TxtWebsiteDashboard), In(TxtEmailDashboard), In(TxtWhatsappDashboard),
                    C(BtnOpenWhatsappDashboard, "واتساب"), C(BtnOpenWebsiteDashboard, "الموقع الإلكتروني"))));

            // 1 Invoice
            var tabInvoice = Tab("فاتورة جديدة",
                Group("بيانات الفاتورة",
                    Wrap(Row("الرقم الداخلي:", TxtInvoiceInternalId), Row("نوع المستند:", CmbDocType), Row("تاريخ الإصدار:", DpInvoiceDate)),
                    Wrap(Row("بحث عن عميل:", TxtSearchCustomerInvoice), Row("العميل:", CmbCustomers), C(BtnQuickAddCustomer, "➕ عميل جديد")),
                    Hidden(PnlDocReferenceInfo, Wrap(LblOriginalInvoiceRef, In(TxtOriginalInvoiceRef), Row("السبب:", TxtReturnReason))),
                    Hidden(PnlExportInvoiceInfo, Wrap(Row("العملة:", CmbExportCurrency), Row("سعر الصرف:", TxtExportExchangeRate), Row("ميناء التصدير:", TxtExportPort)))),
                Wrap(C(BtnDownloadInvoiceTemplate, "تحميل قالب Excel"), C(BtnImportInvoiceExcel, "استيراد من Excel"), C(BtnSyncEtaProductsInvoice, "مزامنة الأصناف من المصلحة")),
                Group("إضافة بند",
                    Wrap(Row("بحث عن صنف:", TxtSearchInvoiceProduct), Row("الصنف:", CmbInvoiceProducts), Row("الكمية:", TxtInvoiceQty), Row("سعر الوحدة:", TxtInvoiceUnitPrice),
                        Row("الخصم:", TxtInvoiceDiscount), Row("نوع الضريبة:", CmbInvoiceTaxType), Row("النسبة %:", TxtInvoiceTaxRate),
                        C(BtnAddInvoiceLine, "➕ إضافة البند"), C(BtnClearInvoiceLines, "مسح البنود")),
                    In(TxtInvoiceLineLivePreview)),
                DgInvoiceLines,
                Wrap(Row("الصافي:", TxtInvNetTotal), Row("إجمالي الخصم:", TxtInvDiscountTotal), Row("ضريبة القيمة المضافة:", TxtInvVatTotal),
                    Row("خصم إضافي:", TxtInvoiceExtraDiscount), Row("الإجمالي:", TxtInvGrandTotal)),
                Wrap(C(ChkAutoSignSingleInvoice, "توقيع تلقائي عند الإرسال"), C(BtnNewInvoice, "فاتورة جديدة"), C(BtnSaveInvoiceDraft, "حفظ كمسودة"),
                    C(BtnPrintInvoice, "طباعة"), C(BtnSignToken, "توقيع بالتوكن"), C(BtnSubmitInvoice, "🚀 إرسال لمصلحة الضرائب")));

            // 2 Receipt (POS)
            var tabReceipt = Tab("إيصال جديد (POS)",
                Wrap(C(BtnNewReceiptTop, "إيصال جديد"), Row("جهاز نقطة البيع:", CmbPosDevicesSelector), Badge(BadgePosDeviceStatus, TxtPosDeviceStatusBadge),
                    C(BtnRefreshPosDevicesInPosTab, "تحديث الأجهزة"), C(BtnOpenPosSettingsFromPosTab, "إعدادات نقاط البيع")),
                Group("بيانات الإيصال",
                    Wrap(Row("رقم الإيصال:", TxtReceiptInternalId), C(BtnRegenerateReceiptInternalId, "رقم جديد"), Row("تاريخ الإصدار:", DpReceiptIssueDate),
                        Row("الوقت:", TxtReceiptIssueTime), C(BtnSetReceiptTimeToNow, "الآن"), Row("نوع الإيصال:", CmbReceiptDocType)),
                    Wrap(Row("بحث عن عميل:", TxtSearchCustomerReceipt), Row("العميل:", CmbReceiptCustomers), C(BtnQuickAddCustomerReceipt, "➕ عميل جديد")),
                    Hidden(PnlReceiptReturnInfo, Wrap(Row("UUID الإيصال الأصلي:", TxtReceiptOriginalUuid), Row("سبب الإرجاع:", TxtReceiptReturnReason)))),
                Wrap(C(BtnDownloadReceiptTemplate, "تحميل قالب Excel"), C(BtnImportReceiptExcel, "استيراد من Excel"), C(BtnSyncEtaProductsReceipt, "مزامنة الأصناف من المصلحة")),
                Group("إضافة بند",
                    Wrap(Row("بحث عن صنف:", TxtSearchReceiptProduct), Row("الصنف:", CmbReceiptProducts), Row("الكمية:", TxtReceiptQty), Row("سعر الوحدة:", TxtReceiptUnitPrice),
                        Row("الخصم:", TxtReceiptDiscount), Row("نوع الضريبة:", CmbReceiptTaxType), Row("النسبة %:", TxtReceiptTaxRate),
                        C(BtnAddReceiptLine, "➕ إضافة البند"), C(BtnClearReceiptLines, "مسح البنود")),
                    In(TxtReceiptLineLivePreview)),
                DgReceiptLines,
                Wrap(In(ImgQrCode), Stack(Row("خصم إضافي:", TxtReceiptExtraDiscount), Row("الإجمالي:", TxtReceiptSummaryTotal), In(TxtReceiptChainedUuid))),
                Wrap(C(BtnNewReceipt, "إيصال جديد"), C(BtnGenerateReceipt, "إنشاء الإيصال"), C(BtnSaveReceiptDraft, "حفظ كمسودة"), C(BtnPrintReceipt, "طباعة"),
                    C(BtnSubmitReceipt, "🚀 إرسال لمصلحة الضرائب")));

            // 3 Sent invoices
            DgSentInvoices.ContextMenu = CtxMenu(
                M(MenuItemCreateCreditNoteForSentInv, "إنشاء إشعار دائن"),
                M(MenuItemCreateDebitNoteForSentInv, "إنشاء إشعار مدين"),
                M(MenuItemPrintSelectedSentInv, "طباعة"),
                M(MenuItemOpenEtaOfficialPrint, "النسخة الرسمية من بوابة المصلحة"));
            var tabSentInvoices = Tab("الفواتير الصادرة",
                Wrap(C(ChkAutoSignInvoices, "توقيع تلقائي عند الإرسال"), C(BtnSendSelectedInvoices, "🚀 إرسال الفواتير المحددة إلى مصلحة الضرائب"),
                    C(BtnFetchSentInvoicesOvertimeFromEta, "📥 جلب الفواتير الصادرة من المصلحة (ETA)"), C(BtnRefreshSentInvFromEta, "🌐 استعلام وتحديث الحالات")),
                Wrap(Row("الحالة:", CmbSentInvStatus), Row("من:", DpSentInvFrom), Row("إلى:", DpSentInvTo), Row("بحث:", TxtSearchSentInv),
                    C(BtnFilterSentInvoices, "تصفية"), C(BtnResetSentInvFilter, "إعادة ضبط")),
                Wrap(C(BtnCreateCreditNoteFromSentInv, "إشعار دائن"), C(BtnCreateDebitNoteFromSentInv, "إشعار مدين"), C(BtnPrintSelectedSentInv, "طباعة"),
                    C(BtnOpenEtaOfficialPrint, "النسخة الرسمية (ETA)"), C(BtnDownloadSelectedSentInvPdf, "تحميل PDF"), C(BtnShowInvoiceLogs, "سجل الإرسال"),
                    C(BtnCancelSentInvOnEta, "إلغاء على المصلحة"), C(BtnDeleteFailedSentInvoices, "حذف الفواتير الفاشلة"),
                    C(BtnDownloadBulkInvoiceTemplate, "قالب الرفع المجمع"), C(BtnImportBulkInvoicesExcel, "استيراد مجمع من Excel"), C(BtnExportSentInvExcel, "تصدير Excel")),
                Wrap(Row("العدد:", LblStatSentInvCount), Row("المقبولة:", LblStatSentInvValid), Row("قيد المعالجة:", LblStatSentInvPending), Row("الإجمالي:", LblStatSentInvSales)),
                C(ChkSelectAllSentInvoices, "تحديد الكل"),
                DgSentInvoices);

            // 4 Received invoices
            var tabReceived = Tab("الفواتير المستلمة",
                Wrap(C(BtnFetchReceivedFromEta, "📥 جلب فواتير المشتريات من الضرائب"), C(BtnExportReceivedExcel, "تصدير Excel")),
                Wrap(Row("من:", DpReceivedFrom), Row("إلى:", DpReceivedTo), Row("بحث بالمورد:", TxtSearchReceivedSupplier),
                    C(BtnFilterReceived, "تصفية"), C(BtnResetReceivedFilter, "إعادة ضبط")),
                Wrap(C(BtnPrintReceivedDoc, "طباعة"), C(BtnViewReceivedDetails, "عرض التفاصيل"), C(BtnRejectReceivedDoc, "رفض المستند")),
                Wrap(Row("العدد:", LblStatReceivedCount), Row("الإجمالي:", LblStatReceivedGross), Row("ض.ق.م:", LblStatReceivedVat), Row("الخصم تحت حساب الضريبة:", LblStatReceivedWht)),
                DgReceivedInvoices);

            // 5 Sent receipts
            DgSentReceipts.ContextMenu = CtxMenu(
                M(MenuItemCreateReturnReceipt, "إنشاء إيصال مرتجع"),
                M(MenuItemPrintSelectedSentRec, "طباعة"),
                M(MenuItemOpenEtaOfficialReceipt, "النسخة الرسمية من بوابة المصلحة"));
            var tabSentReceipts = Tab("الإيصالات الصادرة",
                Wrap(C(BtnSendSelectedReceipts, "🚀 إرسال الإيصالات المحددة إلى مصلحة الضرائب"), C(BtnFetchSentReceiptsOvertimeFromEta, "📥 جلب الإيصالات من الضرائب (ETA)"),
                    C(BtnRefreshSentReceiptsFromEta, "🌐 استعلام وتحديث الحالات")),
                Wrap(Row("الحالة:", CmbSentRecStatus), Row("من:", DpSentRecFrom), Row("إلى:", DpSentRecTo), Row("بحث:", TxtSearchSentRec),
                    C(BtnFilterSentReceipts, "تصفية"), C(BtnResetSentReceiptsFilter, "إعادة ضبط")),
                Wrap(C(BtnCreateReturnReceipt, "إيصال مرتجع"), C(BtnPrintSelectedSentRec, "طباعة"), C(BtnOpenEtaOfficialReceipt, "النسخة الرسمية (ETA)"),
                    C(BtnExportSentRecExcel, "تصدير Excel"), C(BtnShowReceiptLogs, "سجل الإرسال"), C(BtnDeleteFailedSentReceipts, "حذف الإيصالات الفاشلة")),
                Wrap(Row("العدد:", LblStatSentRecCount), Row("المقبولة:", LblStatSentRecValid), Row("قيد المعالجة:", LblStatSentRecPending), Row("الإجمالي:", LblStatSentRecSales)),
                C(ChkSelectAllSentReceipts, "تحديد الكل"),
                DgSentReceipts);

            // 6 Reports
            var tabReports = Tab("التقارير الضريبية",
                Group("إقرار ضريبة القيمة المضافة",
                    Wrap(Row("من:", DpVatReturnFrom), Row("إلى:", DpVatReturnTo), C(BtnGenerateVatReturn, "إنشاء الإقرار"), C(BtnExportVatReturnExcel, "تصدير Excel"),
                        C(BtnPrintVatReturn, "طباعة")),
                    Wrap(Row("إجمالي المبيعات:", TxtVatReturnGrossSales), Row("خصومات المبيعات:", TxtVatReturnDiscountSales), Row("صافي المبيعات:", TxtVatReturnNetSales),
                        Row("ضريبة المخرجات:", TxtVatReturnOutputVat), Row("خصم تحت حساب الضريبة من العملاء:", TxtVatReturnWhtCust)),
                    Wrap(Row("إجمالي المشتريات:", TxtVatReturnGrossPurch), Row("خصومات المشتريات:", TxtVatReturnDiscountPurch), Row("صافي المشتريات:", TxtVatReturnNetPurch),
                        Row("ضريبة المدخلات:", TxtVatReturnInputVat), Row("خصم تحت حساب الضريبة من الموردين:", TxtVatReturnWhtSupp)),
                    Wrap(In(TxtVatReturnStatusLabel), In(TxtVatReturnNetDue), Row("الخصم تحت حساب الضريبة المستحق:", TxtVatReturnWhtPayable))),
                Group("نموذج 41 (الخصم تحت حساب الضريبة)",
                    Wrap(Row("الربع:", CmbWhtQuarter), Row("السنة:", CmbWhtYear), C(BtnGenerateWht41, "إنشاء النموذج"), C(BtnExportWht41Excel, "تصدير Excel"),
                        C(BtnPrintWht41, "طباعة"), Row("إجمالي المخصوم:", TxtWht41TotalWithheld)),
                    DgWht41Lines),
                Group("تحليل المبيعات",
                    Wrap(Row("من:", DpSalesFrom), Row("إلى:", DpSalesTo), C(BtnGenerateSalesAnalytics, "إنشاء التقرير"), C(BtnExportSalesAnalyticsExcel, "تصدير Excel"),
                        Row("إجمالي المبيعات:", TxtSalesTotalGross), Row("ض.ق.م:", TxtSalesTotalVat)),
                    DgSalesAnalytics),
                Group("تحليل المشتريات",
                    Wrap(Row("من:", DpPurchFrom), Row("إلى:", DpPurchTo), C(BtnGeneratePurchasesAnalytics, "إنشاء التقرير"), C(BtnExportPurchasesAnalyticsExcel, "تصدير Excel"),
                        Row("إجمالي المشتريات:", TxtPurchTotalGross), Row("ض.ق.م:", TxtPurchTotalVat)),
                    DgPurchasesAnalytics),
                Group("تقرير Z اليومي لنقاط البيع",
                    Wrap(Row("التاريخ:", DpPosZDate), C(BtnGeneratePosDailyZ, "إنشاء التقرير"), C(BtnExportPosDailyZExcel, "تصدير Excel"), C(BtnPrintPosDailyZ, "طباعة")),
                    Wrap(Row("عدد الإيصالات:", TxtPosZReceiptCount), Row("إجمالي المبيعات:", TxtPosZGrossSales), Row("صافي المبيعات:", TxtPosZNetSales),
                        Row("ض.ق.م:", TxtPosZVatAmount), Row("الإجمالي:", TxtPosZGrandTotal)),
                    DgPosDailyZReceipts));

            // 7 Master data
            var tabMaster = Tab("العملاء والأصناف",
                Group("العملاء",
                    Wrap(C(BtnAddCustomer, "➕ إضافة"), C(BtnEditCustomer, "تعديل"), C(BtnDeleteCustomer, "حذف"), C(BtnExportCustomersExcel, "تصدير Excel"),
                        Row("بحث:", TxtCustomerSearch), Row("النوع:", CmbCustomerTypeFilter), In(TxtCustomersCountBadge)),
                    DgCustomers),
                Group("الأصناف",
                    Wrap(C(BtnAddProduct, "➕ إضافة"), C(BtnEditProduct, "تعديل"), C(BtnDeleteProduct, "حذف"), C(BtnExportProductsExcel, "تصدير Excel"),
                        C(BtnSyncEtaProductsMaster, "مزامنة الأصناف من المصلحة"), C(BtnPurgeUnrelatedProducts, "حذف الأصناف غير المرتبطة"),
                        Row("بحث:", TxtProductSearch), Row("نوع الكود:", CmbProductCodeTypeFilter), In(TxtProductsCountBadge)),
                    DgProducts));

            // 8 Settings
            var tabSettings = Tab("الإعدادات والترخيص",
                Group("بيانات الشركة والربط مع المصلحة",
                    C(BtnSyncCloudConfig, "مزامنة الإعدادات من السحابة"),
                    Wrap(Row("اسم الشركة:", TxtSettingsCompanyName), Row("البيئة:", CmbSettingsEnvironment), Row("رقم التسجيل الضريبي:", TxtSettingsRin),
                        Row("كود النشاط:", TxtSettingsActivityCode), Row("كود الفرع:", TxtSettingsBranchId), Row("Client ID:", TxtSettingsClientId),
                        Row("Client Secret 1:", TxtSettingsClientSecret), Row("Client Secret 2:", TxtSettingsClientSecret2), Row("PIN التوكن:", TxtSettingsTokenPin)),
                    Wrap(C(ChkSettingsAutoSignInvoices, "توقيع الفواتير تلقائياً عند الإرسال"), C(BtnClearAllDemoData, "مسح البيانات التجريبية"), C(BtnSaveSettings, "حفظ الإعدادات"))),
                Group("أجهزة نقاط البيع (POS)",
                    C(BtnOpenAddPosDeviceModal, "➕ إضافة جهاز"),
                    Wrap(Row("اسم الجهاز:", TxtSettingsPosDeviceName), Row("الرقم التسلسلي:", TxtSettingsPosSerial), Row("الموديل:", TxtSettingsPosModel),
                        Row("إصدار النظام:", TxtSettingsPosOsVersion), Row("Client ID:", TxtSettingsPosClientId), Row("Client Secret 1:", TxtSettingsPosClientSecret),
                        Row("Client Secret 2:", TxtSettingsPosClientSecret2), Row("كود الفرع:", TxtSettingsPosBranchCode), Row("إصدار المستند:", TxtSettingsPosDocVersion)),
                    Wrap(C(BtnTestPosConnection, "اختبار الاتصال"), C(BtnSavePosSettings, "حفظ إعدادات نقاط البيع")),
                    DgPosDevices),
                Group("الترخيص",
                    Wrap(Row("معرف الجهاز:", TxtHardwareId), C(BtnCopyHardwareId, "نسخ"), Row("مفتاح الترخيص:", TxtLicenseKey), Row("خادم الترخيص:", TxtSettingsServerUrl)),
                    Wrap(Row("الحالة:", LblCurrentLicenseStatus), Row("تاريخ الانتهاء:", LblCurrentLicenseExpiry), Row("آخر تحقق:", LblCurrentLicenseHeartbeat)),
                    Wrap(C(BtnActivateOnline, "تفعيل أونلاين"), C(BtnCheckHeartbeat, "تحقق الآن"), C(BtnResetLicenseLocal, "إعادة ضبط الترخيص المحلي"))),
                Group("كلمة مرور مدير النظام الأعلى",
                    Wrap(Row("كلمة المرور الجديدة:", TxtSettingsSuperAdminNewPass), Row("تأكيد كلمة المرور:", TxtSettingsSuperAdminConfirmPass),
                        C(BtnChangeSuperAdminPass, "تغيير كلمة المرور"))),
                Group("الدعم الفني", Wrap(In(TxtWebsiteSettings), In(TxtEmailSettings), In(TxtWhatsappSettings),
                    C(BtnOpenWhatsappSettings, "واتساب"), C(BtnOpenWebsiteSettings, "الموقع الإلكتروني"))));

            // 9 Users
            var tabUsers = Tab("المستخدمون",
                Wrap(C(BtnOpenAddUserModal, "➕ إضافة مستخدم"), C(BtnRefreshUsers, "تحديث")),
                Wrap(Row("إجمالي المستخدمين:", TxtTotalUsersCount), Row("النشطون:", TxtActiveUsersCount), Row("المديرون:", TxtAdminsCount), Row("صلاحية الجلسة:", TxtCurrentSessionRole)),
                DgUsers);

            // 10 ERP integrations, local API, hot folder, SQL, updates
            var tabErp = Tab("الربط مع الأنظمة",
                C(BtnSaveErpSettings, "حفظ إعدادات الربط"),
                Group("Odoo",
                    Badge(BadgeOdooStatus, TxtOdooStatus),
                    Wrap(Row("الرابط:", TxtOdooUrl), Row("قاعدة البيانات:", TxtOdooDb), Row("المستخدم:", TxtOdooUser), Row("كلمة المرور:", TxtOdooPass),
                        C(ChkOdooAutoSync, "مزامنة تلقائية"), Row("كل (دقيقة):", TxtOdooInterval), C(BtnTestOdoo, "اختبار الاتصال"), C(BtnFetchOdoo, "جلب الفواتير"))),
                Group("ERPNext",
                    Badge(BadgeErpNextStatus, TxtErpNextStatus),
                    Wrap(Row("الرابط:", TxtErpNextUrl), Row("API Key:", TxtErpNextKey), Row("API Secret:", TxtErpNextSecret),
                        C(ChkErpNextAutoSync, "مزامنة تلقائية"), Row("كل (دقيقة):", TxtErpNextInterval), C(BtnTestErpNext, "اختبار الاتصال"), C(BtnFetchErpNext, "جلب الفواتير"))),
                Group("خادم التوقيع المحلي (Local API)",
                    Badge(BadgeLocalApiStatus, TxtLocalApiStatus),
                    Wrap(Row("المنفذ:", TxtLocalApiPort), Row("API Key:", TxtLocalApiKey), C(ChkRequireApiKey, "طلب مفتاح API"),
                        C(BtnToggleLocalApi, "🚀 تشغيل خادم التوقيع المحلي (Start Microservice)")),
                    Log(TxtLocalApiLog)),
                Group("المجلد الساخن (Hot Folder)",
                    Badge(BadgeHotFolderStatus, TxtHotFolderStatus),
                    Wrap(Row("المسار:", TxtHotFolderPath), C(BtnBrowseHotFolder, "استعراض"), C(BtnToggleHotFolder, "▶️ بدء مراقبة المجلد التلقائية")),
                    Log(TxtHotFolderLog)),
                Group("قاعدة بيانات SQL",
                    Badge(BadgeSqlStatus, TxtSqlStatus),
                    Wrap(Row("الخادم:", TxtSqlServer), Row("قاعدة البيانات:", TxtSqlDb), Row("المستخدم:", TxtSqlUser), Row("كلمة المرور:", TxtSqlPass),
                        C(ChkSqlWindowsAuth, "مصادقة Windows"), C(ChkSqlAutoSync, "مزامنة تلقائية"), Row("كل (دقيقة):", TxtSqlInterval)),
                    Row("استعلام الفواتير:", TxtSqlQuery),
                    Row("استعلام البنود:", TxtSqlLinesQuery),
                    Wrap(C(BtnTestSql, "اختبار الاتصال"), C(BtnFetchSql, "جلب الفواتير"))),
                Group("التحديثات",
                    Badge(BadgeUpdateStatus, TxtUpdateStatus),
                    Row("أحدث إصدار:", TxtLatestServerVersion),
                    In(TxtUpdateNotes),
                    In(PrgUpdateDownload),
                    Wrap(C(BtnCheckUpdates, "التحقق من التحديثات"), C(BtnApplyUpdate, "تثبيت التحديث"))),
                Group("الفواتير المجلوبة من الأنظمة",
                    Wrap(Row("عدد الفواتير:", TxtErpQueueCount), C(BtnSubmitAllErpInvoices, "إرسال الكل"), C(BtnClearErpQueue, "مسح القائمة")),
                    DgErpInvoices));

            // 11 Bulk invoices
            var tabBulkInvoices = Tab("الفواتير المجمعة",
                Wrap(C(BtnBulkDownloadTemplate, "تحميل قالب Excel"), C(BtnBulkUploadExcel, "رفع ملف Excel")),
                Wrap(Row("الإجمالي:", LblBulkTotalCount), Row("الصالحة:", LblBulkValidCount), Row("بها أخطاء:", LblBulkErrorCount), Row("المرسلة:", LblBulkSentCount),
                    Row("إجمالي القيمة:", LblBulkTotalAmount)),
                Wrap(C(ChkBulkSelectAll, "تحديد الكل"), Row("عرض:", CmbBulkFilter), Row("بحث:", TxtBulkSearch), C(ChkAutoSignBulkInvoices, "توقيع تلقائي عند الإرسال"),
                    C(BtnClearBulkList, "مسح القائمة"), C(BtnExportBulkResults, "تصدير النتائج"), C(BtnSubmitBulkToEta, "🚀 إرسال المحدد إلى مصلحة الضرائب")),
                In(PnlBulkProgress),
                DgBulkInvoices);
            PnlBulkProgress.Visibility = Visibility.Collapsed;
            PnlBulkProgress.Children.Add(Line(TxtBulkProgressLabel, TxtBulkProgressPercent));
            PnlBulkProgress.Children.Add(ProgBulkSend);

            // 12 Bulk receipts
            var tabBulkReceipts = Tab("الإيصالات المجمعة",
                Wrap(C(BtnBulkDownloadReceiptTemplate, "تحميل قالب Excel"), C(BtnBulkUploadReceiptExcel, "رفع ملف Excel")),
                Wrap(Row("الإجمالي:", LblBulkRecTotalCount), Row("الصالحة:", LblBulkRecValidCount), Row("بها أخطاء:", LblBulkRecErrorCount), Row("المرسلة:", LblBulkRecSentCount),
                    Row("إجمالي القيمة:", LblBulkRecTotalAmount)),
                Wrap(C(ChkBulkRecSelectAll, "تحديد الكل"), Row("عرض:", CmbBulkRecFilter), Row("بحث:", TxtBulkRecSearch), Row("جهاز نقطة البيع:", CmbBulkReceiptPosDevice),
                    C(BtnClearBulkRecList, "مسح القائمة"), C(BtnExportBulkRecResults, "تصدير النتائج"), C(BtnSubmitBulkReceiptsToEta, "🚀 إرسال المحدد إلى مصلحة الضرائب")),
                In(PnlBulkRecProgress),
                DgBulkReceipts);
            PnlBulkRecProgress.Visibility = Visibility.Collapsed;
            PnlBulkRecProgress.Children.Add(Line(TxtBulkRecProgressLabel, TxtBulkRecProgressPercent));
            PnlBulkRecProgress.Children.Add(ProgBulkRecSend);

            MainTabs.Items.Add(tabDashboard);     // 0
            MainTabs.Items.Add(tabInvoice);       // 1
            MainTabs.Items.Add(tabReceipt);       // 2
            MainTabs.Items.Add(tabSentInvoices);  // 3
            MainTabs.Items.Add(tabReceived);      // 4
            MainTabs.Items.Add(tabSentReceipts);  // 5
            MainTabs.Items.Add(tabReports);       // 6
            MainTabs.Items.Add(tabMaster);        // 7
            MainTabs.Items.Add(tabSettings);      // 8
            MainTabs.Items.Add(tabUsers);         // 9
            MainTabs.Items.Add(tabErp);           // 10
            MainTabs.Items.Add(tabBulkInvoices);  // 11
            MainTabs.Items.Add(tabBulkReceipts);  // 12
            MainTabs.SelectedIndex = 0;

            // Overlays above the tabs, collapsed until the code shows them
            var lockOverlay = Overlay(LockOverlay,
                new TextBlock { Text = "المنظومة غير مفعّلة - يرجى تفعيل الترخيص", FontWeight = FontWeights.Bold, Margin = new Thickness(4) },
                Badge(OverlayAlertBorder, TxtOverlayAlert),
                Line(Row("معرف الجهاز:", TxtOverlayHardwareId), C(BtnOverlayCopyHardwareId, "نسخ")),
                Row("مفتاح الترخيص:", TxtOverlayLicenseKey),
                Line(C(BtnOverlayActivate, "تفعيل"), C(BtnOverlayRecheck, "إعادة التحقق")));
            var addUserOverlay = Overlay(AddUserOverlay,
                new TextBlock { Text = "إضافة مستخدم جديد", FontWeight = FontWeights.Bold, Margin = new Thickness(4) },
                Row("اسم المستخدم:", TxtNewUserUsername),
                Row("الاسم الكامل:", TxtNewUserFullName),
                Row("كلمة المرور:", TxtNewUserPassword),
                Row("الصلاحية:", CmbNewUserRole),
                Row("الهاتف:", TxtNewUserPhone),
                Row("البريد الإلكتروني:", TxtNewUserEmail),
                In(TxtAddUserError),
                Line(C(BtnSaveNewUser, "حفظ"), C(BtnCancelAddUser, "إلغاء")));
            var changePasswordOverlay = Overlay(ChangePasswordOverlay,
                In(TxtTargetUserPrompt),
                Row("كلمة المرور الجديدة:", TxtChangeNewPassword),
                Row("تأكيد كلمة المرور:", TxtChangeConfirmPassword),
                In(TxtChangePasswordError),
                Line(C(BtnSaveChangedPassword, "حفظ"), C(BtnCancelChangePassword, "إلغاء")));
            var addPosDeviceOverlay = Overlay(AddPosDeviceOverlay,
                new TextBlock { Text = "إضافة جهاز نقطة بيع", FontWeight = FontWeights.Bold, Margin = new Thickness(4) },
                Row("اسم الجهاز:", TxtModalPosName),
                Row("الرقم التسلسلي:", TxtModalPosSerial),
                Row("الموديل:", TxtModalPosModel),
                Row("إصدار النظام:", TxtModalPosOsVersion),
                Row("Client ID:", TxtModalPosClientId),
                Row("Client Secret 1:", TxtModalPosClientSecret),
                Row("Client Secret 2:", TxtModalPosClientSecret2),
                Row("كود الفرع:", TxtModalPosBranchCode),
                Row("كود النشاط:", TxtModalPosActivityCode),
                In(TxtAddPosDeviceError),
                Line(C(BtnSaveNewPosDevice, "حفظ"), C(BtnCancelAddPosDevice, "إلغاء")));

            var body = new Grid();
            body.Children.Add(MainTabs);
            body.Children.Add(lockOverlay);
            body.Children.Add(addUserOverlay);
            body.Children.Add(changePasswordOverlay);
            body.Children.Add(addPosDeviceOverlay);

            var navScroll = new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Content = nav };
            var root = new DockPanel();
            DockPanel.SetDock(header, Dock.Top);
            DockPanel.SetDock(navScroll, Dock.Left);
            root.Children.Add(header);
            root.Children.Add(navScroll);
            root.Children.Add(body);
            Content = root;

            ConnectLayoutEvents();
            // Not wired by ConnectLayoutEvents: the license badge opens the Settings section
            BadgeLicense.MouseLeftButtonDown += BadgeLicense_Click;
        }
    }
}
