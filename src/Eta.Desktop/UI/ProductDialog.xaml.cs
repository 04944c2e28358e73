/*
 * Edits one Product in a modal WPF window. It either fills the form from a passed-in product or
 * starts from defaults: unit EA, tax T1/V009 at 14%. Three static lookup tables feed the unit, tax
 * type and tax sub-type combo boxes. Picking a tax type reloads the sub-type list and the rate,
 * and picking a sub-type overwrites the rate; both changes redraw the tax summary text.
 * BtnSave_Click validates the inputs, writes them into ProductResult and closes with DialogResult
 * true, while cancel closes with false.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Eta.Domain.Models;

namespace Eta.Desktop.UI
{
    public partial class ProductDialog : Window
    {
        /// <summary>
        /// Row shown in the unit combo box; DisplayText is the bound display string and Code is the
        /// selected value, as set up in the constructor.
        /// </summary>
        public class UnitOption
        {
            public string Code { get; set; } = "";
            public string NameAr { get; set; } = "";
            public string NameEn { get; set; } = "";
            public string DisplayText => $"{Code} - {NameAr} ({NameEn})";
        }

        /// <summary>
        /// DefaultRate and DefaultSubType are applied whenever this type is picked, in
        /// CmbTaxType_SelectionChanged.
        /// </summary>
        public class TaxTypeOption
        {
            public string Code { get; set; } = "";
            public string NameAr { get; set; } = "";
            public double DefaultRate { get; set; }
            public string DefaultSubType { get; set; } = "";
            public string DisplayText => $"{Code} - {NameAr}";
        }

        /// <summary>
        /// Rate replaces the text in the tax rate box when this sub-type is selected.
        /// </summary>
        public class TaxSubTypeOption
        {
            public string Code { get; set; } = "";
            public string NameAr { get; set; } = "";
            public double Rate { get; set; }
            public string DisplayText => $"{Code} - {NameAr}";
        }

        /// <summary>
        /// Units offered in the editable unit combo; a code not in this list can still be typed and
        /// is kept as free text on save.
        /// </summary>
        private static readonly List<UnitOption> StandardUnits = new List<UnitOption>
        {
            new UnitOption { Code = "EA", NameAr = "قطعة / حبة", NameEn = "Each" },
            new UnitOption { Code = "KGM", NameAr = "كيلوجرام", NameEn = "Kilogram" },
            new UnitOption { Code = "LTR", NameAr = "لتر", NameEn = "Litre" },
            new UnitOption { Code = "MTR", NameAr = "متر طولي", NameEn = "Metre" },
            new UnitOption { Code = "MTK", NameAr = "متر مربع", NameEn = "Square Metre" },
            new UnitOption { Code = "MTQ", NameAr = "متر مكعب", NameEn = "Cubic Metre" },
            new UnitOption { Code = "GRM", NameAr = "جرام", NameEn = "Gram" },
            new UnitOption { Code = "TNE", NameAr = "طن متري", NameEn = "Tonne" },
            new UnitOption { Code = "CMT", NameAr = "سنتيمتر", NameEn = "Centimetre" },
            new UnitOption { Code = "HUR", NameAr = "ساعة عمل / خدمة", NameEn = "Hour" },
            new UnitOption { Code = "DAY", NameAr = "يوم عمل", NameEn = "Day" },
            new UnitOption { Code = "MON", NameAr = "شهر", NameEn = "Month" },
            new UnitOption { Code = "PK", NameAr = "باقة / حزمة", NameEn = "Pack" },
            new UnitOption { Code = "CT", NameAr = "كرتونة", NameEn = "Carton" },
            new UnitOption { Code = "SET", NameAr = "مجموعة / طقم", NameEn = "Set" },
            new UnitOption { Code = "BX", NameAr = "صندوق", NameEn = "Box" },
            new UnitOption { Code = "PR", NameAr = "زوج", NameEn = "Pair" }
        };

        private static readonly List<TaxTypeOption> StandardTaxTypes = new List<TaxTypeOption>
        {
            new TaxTypeOption { Code = "T1", NameAr = "ضريبة القيمة المضافة (VAT)", DefaultRate = 14.0, DefaultSubType = "V009" },
            new TaxTypeOption { Code = "T2", NameAr = "ضريبة الجدول (نسبية Table Tax)", DefaultRate = 5.0, DefaultSubType = "Tbl01" },
            new TaxTypeOption { Code = "T3", NameAr = "ضريبة الجدول (نوعية مقطوعة)", DefaultRate = 0.0, DefaultSubType = "Tbl02" },
            new TaxTypeOption { Code = "T4", NameAr = "خصم تحت حساب الضريبة (WHT)", DefaultRate = 1.0, DefaultSubType = "W001" },
            new TaxTypeOption { Code = "T5", NameAr = "ضريبة الدمغة النسبية", DefaultRate = 0.5, DefaultSubType = "ST01" },
            new TaxTypeOption { Code = "T6", NameAr = "ضريبة الدمغة النوعية", DefaultRate = 0.0, DefaultSubType = "ST02" },
            new TaxTypeOption { Code = "T7", NameAr = "ضريبة الملاهي", DefaultRate = 10.0, DefaultSubType = "Ent01" },
            new TaxTypeOption { Code = "T8", NameAr = "رسم تنمية الموارد", DefaultRate = 2.0, DefaultSubType = "RD01" },
            new TaxTypeOption { Code = "T9", NameAr = "رسم خدمة", DefaultRate = 5.0, DefaultSubType = "SC01" },
            new TaxTypeOption { Code = "T10", NameAr = "رسم المحليات", DefaultRate = 2.0, DefaultSubType = "Mun01" },
            new TaxTypeOption { Code = "T11", NameAr = "تأمين صحي شامل (0.25% مساهمة تكافلية)", DefaultRate = 0.25, DefaultSubType = "UH01" },
            new TaxTypeOption { Code = "T12", NameAr = "رسوم أخرى", DefaultRate = 0.0, DefaultSubType = "OT01" }
        };

        /// <summary>
        /// Only T1 to T4 have sub-type lists. For any other type, UpdateTaxSubTypes clears the
        /// sub-type list and shows the type's default sub-type as plain text. Codes are matched
        /// case-insensitively, and Tbl02 appears under both T2 and T3.
        /// </summary>
        private static readonly Dictionary<string, List<TaxSubTypeOption>> TaxSubTypesMap = new Dictionary<string, List<TaxSubTypeOption>>
        {
            { "T1", new List<TaxSubTypeOption>
                {
                    new TaxSubTypeOption { Code = "V009", NameAr = "سلع وخدمات عامة (14%)", Rate = 14.0 },
                    new TaxSubTypeOption { Code = "V001", NameAr = "سلع معفاة (0%)", Rate = 0.0 },
                    new TaxSubTypeOption { Code = "V002", NameAr = "سلع وخدمات خاضعة لسعر مخفض (5%)", Rate = 5.0 },
                    new TaxSubTypeOption { Code = "V003", NameAr = "سلع مخفضة (10%)", Rate = 10.0 },
                    new TaxSubTypeOption { Code = "V004", NameAr = "صادرات للخارج خاضعة لسعر (0%)", Rate = 0.0 },
                    new TaxSubTypeOption { Code = "V008", NameAr = "إعفاءات للجهات الدبلوماسية (0%)", Rate = 0.0 },
                    new TaxSubTypeOption { Code = "V010", NameAr = "سلع مناطق حرة (0%)", Rate = 0.0 }
                }
            },
            { "T2", new List<TaxSubTypeOption>
                {
                    new TaxSubTypeOption { Code = "Tbl01", NameAr = "ضريبة جدول نسبية (5%)", Rate = 5.0 },
                    new TaxSubTypeOption { Code = "Tbl02", NameAr = "ضريبة جدول نسبية (10%)", Rate = 10.0 },
                    new TaxSubTypeOption { Code = "Tbl03", NameAr = "ضريبة جدول نسبية أخرى", Rate = 8.0 }
                }
            },
            { "T3", new List<TaxSubTypeOption>
                {
                    new TaxSubTypeOption { Code = "Tbl02", NameAr = "ضريبة جدول نوعية مقطوعة", Rate = 0.0 }
                }
            },
            { "T4", new List<TaxSubTypeOption>
                {
                    new TaxSubTypeOption { Code = "W001", NameAr = "توريدات ومقاولات (1%)", Rate = 1.0 },
                    new TaxSubTypeOption { Code = "W002", NameAr = "خدمات ومهن حرة (3%)", Rate = 3.0 },
                    new TaxSubTypeOption { Code = "W003", NameAr = "وكالة بالعمولة وسمسرة (5%)", Rate = 5.0 }
                }
            }
        };

        /// <summary>
        /// Set to the passed-in product when editing, otherwise to a new product with defaults; its
        /// fields are only overwritten by a save that passes every check.
        /// </summary>
        public Product ProductResult { get; private set; }

        /// <summary>
        /// companyRin is only used for a new product, where it fills the registration box and
        /// RegistrationTaxFlag; when editing, the stored registration value is shown instead.
        /// </summary>
        public ProductDialog(Product? existing = null, string companyRin = "")
        {
            InitializeComponent();

            // Populate standard unit picker items
            CmbUnitCode.ItemsSource = StandardUnits;
            // With these paths SelectedValue reads and writes the Code string, which is how the
            // rest of the dialog selects and reads units.
            CmbUnitCode.DisplayMemberPath = "DisplayText";
            CmbUnitCode.SelectedValuePath = "Code";

            // Populate standard tax type picker items
            CmbTaxType.ItemsSource = StandardTaxTypes;
            CmbTaxType.DisplayMemberPath = "DisplayText";
            CmbTaxType.SelectedValuePath = "Code";

            if (existing != null)
            {
                ProductResult = existing;
                TxtHeaderTitle.Text = "تعديل بيانات الصنف: " + existing.DescriptionArabic;
                TxtModeBadge.Text = "تعديل صنف";
                Title = "تعديل بيانات الصنف - " + existing.ItemCode;

                LoadProductData(existing);
            }
            else
            {
                // RowCode is stamped with the local time to the millisecond: PRD- followed by 17
                // digits.
                ProductResult = new Product
                {
                    RowCode = $"PRD-{DateTime.Now:yyyyMMddHHmmssfff}",
                    ItemCodeType = "EGS",
                    UnitCode = "EA",
                    UnitDescAr = "قطعة",
                    UnitDescEn = "Each",
                    TaxType = "T1",
                    TaxSubType = "V009",
                    TaxRate = 14.0,
                    RegistrationTaxFlag = companyRin
                };

                TxtHeaderTitle.Text = "إضافة صنف / خدمة جديدة للدليل";
                TxtModeBadge.Text = "صنف جديد";
                Title = "إضافة صنف جديد";

                TxtRowCode.Text = ProductResult.RowCode;
                TxtRegistrationTaxFlag.Text = companyRin;
                RbEgs.IsChecked = true;

                // Set defaults in selectors
                CmbUnitCode.SelectedValue = "EA";
                // Selecting T1 raises CmbTaxType_SelectionChanged, which loads T1's sub-types and
                // default rate; the lines below also set the same defaults directly.
                CmbTaxType.SelectedValue = "T1";
                TxtPrice.Text = "0.00";
                TxtTaxRate.Text = "14.0";

                // Refresh subtypes and default
                UpdateTaxSubTypes("T1", "V009");
            }
        }

        /// <summary>
        /// Copies a stored product into the controls; a unit code missing from StandardUnits goes
        /// into the editable combo's text rather than being dropped.
        /// </summary>
        private void LoadProductData(Product p)
        {
            TxtRowCode.Text = p.RowCode;
            TxtItemCode.Text = p.ItemCode;
            TxtDescriptionArabic.Text = p.DescriptionArabic;
            TxtDescriptionEnglish.Text = p.DescriptionEnglish;
            TxtParentCodeLookupValue.Text = p.ParentCodeLookupValue;
            TxtRegistrationTaxFlag.Text = p.RegistrationTaxFlag;
            // Shows two decimals with a dot, e.g. 12.5 becomes 12.50, matching the
            // invariant-culture parse on save.
            TxtPrice.Text = p.Price.ToString("0.00", CultureInfo.InvariantCulture);

            // Any value other than GS1 in any letter case, including null, is shown as EGS.
            if (string.Equals(p.ItemCodeType, "GS1", StringComparison.OrdinalIgnoreCase))
            {
                RbGs1.IsChecked = true;
            }
            else
            {
                RbEgs.IsChecked = true;
            }

            // Set unit code selection
            var matchedUnit = StandardUnits.FirstOrDefault(u => string.Equals(u.Code, p.UnitCode, StringComparison.OrdinalIgnoreCase));
            if (matchedUnit != null)
            {
                CmbUnitCode.SelectedValue = matchedUnit.Code;
            }
            else
            {
                CmbUnitCode.Text = p.UnitCode;
            }

            // Set tax type and subtype
            CmbTaxType.SelectedValue = string.IsNullOrWhiteSpace(p.TaxType) ? "T1" : p.TaxType;
            // Reselects the stored sub-type after the type change handler picked the type's
            // default; if the stored code is not in that type's list, the first entry is chosen
            // instead.
            UpdateTaxSubTypes(p.TaxType ?? "T1", p.TaxSubType ?? "V009");
            // Set the stored rate after the selectors, whose change handlers load the default rates
            TxtTaxRate.Text = p.TaxRate.ToString("0.##", CultureInfo.InvariantCulture);
            UpdateTaxSummaryBanner();
        }

        /// <summary>
        /// Runs when either code-type radio button is checked and swaps the label and hint text;
        /// the null check skips the work if the event arrives before the labels exist while the
        /// XAML is loading.
        /// </summary>
        private void RbCodeType_Checked(object sender, RoutedEventArgs e)
        {
            if (LblItemCode == null || LblCodeHint == null) return;

            if (RbEgs.IsChecked == true)
            {
                LblItemCode.Text = "كود الصنف EGS الرسمي (يبدأ بـ EG-):";
                LblCodeHint.Text = "مثال: EG-113355779-1001 (كود مسجل أو معتمد على بوابة الضرائب)";

                // Auto format prefix guide if empty
                if (string.IsNullOrWhiteSpace(TxtItemCode.Text) && !string.IsNullOrWhiteSpace(TxtRegistrationTaxFlag.Text))
                {
                    // Prefills the prefix only when the code box is empty, so a typed code is
                    // never replaced. For example, registration 123 gives EG-123-, which satisfies
                    // the EG- check in BtnSave_Click.
                    TxtItemCode.Text = $"EG-{TxtRegistrationTaxFlag.Text.Trim()}-";
                }
            }
            else
            {
                LblItemCode.Text = "الباركود الدولي العالمي (GS1 Barcode - 13/14 أرقام):";
                LblCodeHint.Text = "مثال: 6221234567890 (كود الباركود العالمي المسجل لدى GS1)";
            }
        }

        /// <summary>
        /// The unit is read from SelectedItem or Text only when saving, so nothing is done here.
        /// </summary>
        private void CmbUnitCode_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Edit in editable ComboBox handles it natively via Text property
        }

        private void CmbTaxType_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // A null selection, such as a SelectedValue set to a code not in the list, fails the
            // pattern match and leaves the sub-types and rate unchanged.
            if (CmbTaxType.SelectedItem is TaxTypeOption selectedTaxType)
            {
                UpdateTaxSubTypes(selectedTaxType.Code, selectedTaxType.DefaultSubType);
                // Selecting a sub-type in the previous call may already have set that sub-type's
                // rate; this line then replaces it with the type's default. For example, T4
                // selects W001 (1) and then writes DefaultRate 1.
                TxtTaxRate.Text = selectedTaxType.DefaultRate.ToString("0.##", CultureInfo.InvariantCulture);
                UpdateTaxSummaryBanner();
            }
        }

        private void UpdateTaxSubTypes(string taxTypeCode, string defaultSubType)
        {
            // Returns if the sub-type combo box does not exist yet, when there is no list to fill.
            if (CmbTaxSubType == null) return;

            if (TaxSubTypesMap.TryGetValue(taxTypeCode, out var subtypes))
            {
                CmbTaxSubType.ItemsSource = subtypes;
                CmbTaxSubType.DisplayMemberPath = "DisplayText";
                CmbTaxSubType.SelectedValuePath = "Code";

                // Example: T2 asked for V009 finds no match and falls back to its first entry,
                // Tbl01.
                var matchedSub = subtypes.FirstOrDefault(s => string.Equals(s.Code, defaultSubType, StringComparison.OrdinalIgnoreCase))
                                 ?? subtypes.FirstOrDefault();
                if (matchedSub != null)
                {
                    CmbTaxSubType.SelectedValue = matchedSub.Code;
                }
            }
            else
            {
                // For a type without a list, e.g. T7, the box is emptied and shows Ent01 as text;
                // BtnSave_Click then reads the sub-type from Text, since SelectedValue is null.
                CmbTaxSubType.ItemsSource = null;
                CmbTaxSubType.Text = defaultSubType;
            }
        }

        private void CmbTaxSubType_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (CmbTaxSubType.SelectedItem is TaxSubTypeOption selectedSubType)
            {
                TxtTaxRate.Text = selectedSubType.Rate.ToString("0.##", CultureInfo.InvariantCulture);
            }
            // The banner is refreshed even when the selection was cleared and the rate kept.
            UpdateTaxSummaryBanner();
        }

        private void UpdateTaxSummaryBanner()
        {
            if (TxtTaxSummary == null) return;

            string tType = (CmbTaxType.SelectedValue as string) ?? "T1";
            string tSub = (CmbTaxSubType.SelectedValue as string) ?? CmbTaxSubType.Text;
            // A failed parse leaves rate at 0, so unreadable text such as abc is shown with the
            // exempt 0.0% wording.
            double.TryParse(TxtTaxRate.Text.Trim(), NumberStyles.Any, CultureInfo.InvariantCulture, out double rate);

            if (rate == 0)
            {
                TxtTaxSummary.Text = $"💡 المعاملة الضريبية: معفى من الضريبة ({tType} - {tSub}) بنسبة 0.0%";
            }
            else
            {
                TxtTaxSummary.Text = $"💡 المعاملة الضريبية: {tType} ({tSub}) بنسبة {rate}%";
            }
        }

        private void BtnSave_Click(object sender, RoutedEventArgs e)
        {
            // Each check below shows one message, focuses the field at fault and returns without
            // closing; ProductResult is not touched until every check has passed, so a failed save
            // leaves it unchanged.
            TxtValidationMessage.Text = "";

            var code = TxtItemCode.Text.Trim();
            if (string.IsNullOrWhiteSpace(code))
            {
                TxtValidationMessage.Text = "⚠️ يرجى إدخال كود الصنف الضريبي الرسمي.";
                TxtItemCode.Focus();
                return;
            }

            bool isEgs = RbEgs.IsChecked == true;
            if (isEgs && !code.StartsWith("EG-", StringComparison.OrdinalIgnoreCase))
            {
                TxtValidationMessage.Text = "⚠️ كود معيار EGS المصري يجب أن يبدأ بـ 'EG-' متبوعاً برقم التسجيل الضريبي والكود.";
                TxtItemCode.Focus();
                return;
            }

            var nameAr = TxtDescriptionArabic.Text.Trim();
            if (string.IsNullOrWhiteSpace(nameAr))
            {
                TxtValidationMessage.Text = "⚠️ يرجى إدخال اسم الصنف / الخدمة باللغة العربية.";
                TxtDescriptionArabic.Focus();
                return;
            }

            // NumberStyles.Any with the invariant culture accepts thousands separators and a dot
            // decimal, e.g. 1,250.75 parses as 1250.75; zero passes, a negative value fails.
            if (!double.TryParse(TxtPrice.Text.Trim(), NumberStyles.Any, CultureInfo.InvariantCulture, out double parsedPrice) || parsedPrice < 0)
            {
                TxtValidationMessage.Text = "⚠️ يرجى إدخال سعر افتراضي صالح (قيمة موجبة أو صفر).";
                TxtPrice.Focus();
                return;
            }

            // Both bounds are inclusive: 0 and 100 pass, 100.5 fails.
            if (!double.TryParse(TxtTaxRate.Text.Trim(), NumberStyles.Any, CultureInfo.InvariantCulture, out double parsedRate) || parsedRate < 0 || parsedRate > 100)
            {
                TxtValidationMessage.Text = "⚠️ نسبة الضريبة يجب أن تكون رقماً صالحاً بين 0% و 100%.";
                TxtTaxRate.Focus();
                return;
            }

            // Get unit details
            string unitCode = "EA";
            string unitNameAr = "قطعة";
            string unitNameEn = "Each";

            // With no selected item and an empty text, the unit falls back to EA with its Arabic
            // and English names.
            if (CmbUnitCode.SelectedItem is UnitOption selectedUnit)
            {
                unitCode = selectedUnit.Code;
                unitNameAr = selectedUnit.NameAr;
                unitNameEn = selectedUnit.NameEn;
            }
            else if (!string.IsNullOrWhiteSpace(CmbUnitCode.Text))
            {
                // Example: typed kg becomes KG. If the product already had unit KG, its stored
                // descriptions are kept; otherwise both descriptions become KG.
                unitCode = CmbUnitCode.Text.Trim().ToUpperInvariant();
                // Custom unit: keep the stored descriptions of the same unit, else describe it by its code
                bool sameUnit = string.Equals(unitCode, ProductResult.UnitCode, StringComparison.OrdinalIgnoreCase);
                unitNameAr = sameUnit ? ProductResult.UnitDescAr : unitCode;
                unitNameEn = sameUnit ? ProductResult.UnitDescEn : unitCode;
            }

            string taxType = (CmbTaxType.SelectedValue as string) ?? "T1";
            // Without a selected sub-type, the typed text is used, and an empty box becomes V009.
            string taxSub = (CmbTaxSubType.SelectedValue as string) ?? (string.IsNullOrWhiteSpace(CmbTaxSubType.Text) ? "V009" : CmbTaxSubType.Text.Trim());

            // A cleared row code is replaced by a fresh timestamped one in the same PRD- format as
            // the constructor's.
            ProductResult.RowCode = string.IsNullOrWhiteSpace(TxtRowCode.Text.Trim())
                ? $"PRD-{DateTime.Now:yyyyMMddHHmmssfff}"
                : TxtRowCode.Text.Trim();

            ProductResult.ItemCode = code;
            ProductResult.ItemCodeType = isEgs ? "EGS" : "GS1";
            ProductResult.DescriptionArabic = nameAr;
            ProductResult.DescriptionEnglish = TxtDescriptionEnglish.Text.Trim();

            // Keep compatibility properties synced
            ProductResult.CodeName = string.IsNullOrWhiteSpace(TxtDescriptionEnglish.Text.Trim())
                ? nameAr
                : TxtDescriptionEnglish.Text.Trim();
            // CodeName above takes the English description, or the Arabic name if that is blank;
            // CodeNameAr always mirrors the Arabic name.
            ProductResult.CodeNameAr = nameAr;

            ProductResult.ParentCodeLookupValue = TxtParentCodeLookupValue.Text.Trim();
            ProductResult.RegistrationTaxFlag = TxtRegistrationTaxFlag.Text.Trim();
            ProductResult.Price = parsedPrice;
            ProductResult.UnitCode = unitCode;
            ProductResult.UnitDescAr = unitNameAr;
            ProductResult.UnitDescEn = unitNameEn;

            // Populate tax fields
            ProductResult.TaxType = taxType;
            ProductResult.TaxSubType = taxSub;
            ProductResult.TaxRate = parsedRate;

            // True marks the dialog as saved, with ProductResult holding the validated values.
            DialogResult = true;
            Close();
        }

        private void BtnCancel_Click(object sender, RoutedEventArgs e)
        {
            // False marks the dialog as cancelled; ProductResult keeps the values it had before
            // the dialog opened.
            DialogResult = false;
            Close();
        }
    }
}
