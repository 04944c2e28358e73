/*
 * Creates or edits a customer. The constructor either loads an existing customer into the form or
 * builds a new one with a generated code, business type and EG country. The radio handler changes
 * the registration-number label and hint to match the chosen type. Save checks the name and
 * registration number, and only then copies the trimmed fields into CustomerResult and closes with
 * DialogResult true. CustomerResult is non-null from construction onward, even after a cancel, so
 * callers must check the dialog result before using it.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using Eta.Domain.Models;

namespace Eta.Desktop.UI
{
    public partial class CustomerDialog : Window
    {
        /// <summary>
        /// In edit mode this is the object passed in, so a successful Save writes straight into the
        /// caller's customer.
        /// </summary>
        public Customer? CustomerResult { get; private set; }

        /// <summary>
        /// Source list for the governorate combo box; new customers start with its first entry
        /// selected.
        /// </summary>
        private static readonly string[] EgyptianGovernorates = new[]
        {
            "القاهرة", "الجيزة", "الإسكندرية", "الدقهلية", "الشرقية", "القليوبية", "المنوفية", "الغربية",
            "البحيرة", "كفر الشيخ", "دمياط", "بورسعيد", "الإسماعيلية", "السويس", "بني سويف", "الفيوم",
            "المنيا", "أسيوط", "سوهاج", "قنا", "الأقصر", "أسوان", "البحر الأحمر", "الوادي الجديد",
            "مطروح", "شمال سيناء", "جنوب سيناء"
        };

        /// <summary>
        /// When suggestedCode is blank, a new customer gets "CUST-" plus the local time to
        /// milliseconds (yyyyMMddHHmmssfff); suggestedCode is ignored when editing.
        /// </summary>
        public CustomerDialog(Customer? existing = null, string suggestedCode = "")
        {
            InitializeComponent();
            CmbGovernate.ItemsSource = EgyptianGovernorates;

            if (existing != null)
            {
                CustomerResult = existing;
                TxtHeaderTitle.Text = "تعديل بيانات العميل: " + existing.Name;
                TxtModeBadge.Text = "تعديل عميل";
                this.Title = "تعديل بيانات العميل - " + existing.Name;
                LoadCustomerData(existing);
            }
            else
            {
                CustomerResult = new Customer
                {
                    RowCode = string.IsNullOrWhiteSpace(suggestedCode) ? $"CUST-{DateTime.Now:yyyyMMddHHmmssfff}" : suggestedCode,
                    CustomerType = "B",
                    Country = "EG"
                };
                TxtHeaderTitle.Text = "إضافة عميل جديد للدليل";
                TxtModeBadge.Text = "عميل جديد";
                this.Title = "إضافة عميل جديد";

                TxtRowCode.Text = CustomerResult.RowCode;
                TxtCountry.Text = "EG";
                CmbGovernate.SelectedItem = "القاهرة";
                RbBusiness.IsChecked = true;
            }
        }

        private void LoadCustomerData(Customer c)
        {
            TxtRowCode.Text = c.RowCode;
            TxtName.Text = c.Name;
            TxtRegistrationNumber.Text = c.RegistrationNumber;
            TxtPhone.Text = c.Phone;
            // A blank country is shown as EG, the same default new customers get.
            TxtCountry.Text = string.IsNullOrWhiteSpace(c.Country) ? "EG" : c.Country;
            CmbGovernate.Text = c.Governate;
            TxtRegionCity.Text = c.RegionCity;
            TxtStreet.Text = c.Street;
            TxtBuildingNumber.Text = c.BuildingNumber;
            TxtPostalCode.Text = c.PostalCode;
            TxtFloor.Text = c.Floor;
            TxtRoom.Text = c.Room;
            TxtLandmark.Text = c.Landmark;

            // Upper-casing makes "p" and "P" equivalent; a null or unrecognised type is shown as
            // Business.
            switch (c.CustomerType?.ToUpperInvariant())
            {
                case "P": RbPerson.IsChecked = true; break;
                case "F": RbForeigner.IsChecked = true; break;
                case "B":
                default:
                    RbBusiness.IsChecked = true; break;
            }
        }

        private void RbCustomerType_Checked(object sender, RoutedEventArgs e)
        {
            // Returns early while the labels do not yet exist, for example if the handler fires
            // during construction.
            if (LblRegistrationNumber == null || LblRegHint == null) return;

            if (RbBusiness.IsChecked == true)
            {
                LblRegistrationNumber.Text = "رقم التسجيل الضريبي (9 أرقام للشركات) (*):";
                LblRegHint.Text = "مثال: 123456789 (9 أرقام ضريبية مسجلة بمصلحة الضرائب المصرية)";
            }
            else if (RbPerson.IsChecked == true)
            {
                LblRegistrationNumber.Text = "الرقم القومي (14 رقم للأفراد B2C):";
                LblRegHint.Text = "مثال: 29001011234567 (اختياري للإيصالات أقل من 25,000 ج - إلزامي للإيصالات من 25,000 ج وفوق والفواتير فوق 150,000 ج)";
            }
            else if (RbForeigner.IsChecked == true)
            {
                LblRegistrationNumber.Text = "رقم جواز السفر / المعرف الأجنبي (اختياري لعملاء التصدير):";
                LblRegHint.Text = "رقم الهوية الرسمية أو جواز السفر أو المعرف الضريبي لغير المقيمين وعملاء التصدير للخارج";
            }
        }

        private void BtnSave_Click(object sender, RoutedEventArgs e)
        {
            // Clears any earlier error; each check below stops at the first failure and focuses
            // the box at fault.
            TxtValidationMessage.Text = "";

            string name = TxtName.Text.Trim();
            if (string.IsNullOrWhiteSpace(name))
            {
                TxtValidationMessage.Text = "⚠️ يرجى إدخال اسم العميل أو المنشأة بالكامل.";
                TxtName.Focus();
                return;
            }

            string regNo = TxtRegistrationNumber.Text.Trim();
            string customerType = "B";

            // For a person the number is optional, but if one is given, all non-digits are removed
            // and exactly 14 digits must remain; the stripped form is what gets stored.
            if (RbPerson.IsChecked == true)
            {
                customerType = "P";
                if (!string.IsNullOrWhiteSpace(regNo))
                {
                    string digitsOnly = System.Text.RegularExpressions.Regex.Replace(regNo, @"[^\d]", "");
                    if (digitsOnly.Length != 14)
                    {
                        TxtValidationMessage.Text = "⚠️ الرقم القومي للشخص الطبيعي يجب أن يتكون من 14 رقماً بالضبط (أو يمكن تركه فارغاً للمشتريات والإيصالات الأقل من 25,000 ج).";
                        TxtRegistrationNumber.Focus();
                        return;
                    }
                    regNo = digitsOnly;
                }
            }
            else if (RbForeigner.IsChecked == true)
            {
                // Foreign customers skip validation, and their number is stored trimmed but
                // otherwise as typed.
                customerType = "F";
            }
            else // Business
            {
                // For a business the number is required; "123-456-789" is stripped to "123456789"
                // and accepted, while 8 or 10 digits are rejected.
                customerType = "B";
                if (string.IsNullOrWhiteSpace(regNo))
                {
                    TxtValidationMessage.Text = "⚠️ رقم التسجيل الضريبي إلزامي لمعاملات الشركات B2B.";
                    TxtRegistrationNumber.Focus();
                    return;
                }
                string digitsOnly = System.Text.RegularExpressions.Regex.Replace(regNo, @"[^\d]", "");
                if (digitsOnly.Length != 9)
                {
                    TxtValidationMessage.Text = "⚠️ رقم التسجيل الضريبي المصري للشركات يتكون من 9 أرقام بالضبط (RIN).";
                    TxtRegistrationNumber.Focus();
                    return;
                }
                regNo = digitsOnly;
            }

            // Nothing is written until every check has passed, so a failed Save leaves an edited
            // customer unchanged; a row code cleared by the user is replaced with a fresh
            // timestamp code.
            CustomerResult!.RowCode = string.IsNullOrWhiteSpace(TxtRowCode.Text.Trim()) ? $"CUST-{DateTime.Now:yyyyMMddHHmmssfff}" : TxtRowCode.Text.Trim();
            CustomerResult.Name = name;
            CustomerResult.CustomerType = customerType;
            CustomerResult.RegistrationNumber = regNo;
            CustomerResult.Phone = TxtPhone.Text.Trim();
            // A blank country becomes EG, and anything else is upper-cased, so "eg" is stored as
            // "EG".
            CustomerResult.Country = string.IsNullOrWhiteSpace(TxtCountry.Text.Trim()) ? "EG" : TxtCountry.Text.Trim().ToUpperInvariant();
            CustomerResult.Governate = CmbGovernate.Text.Trim();
            CustomerResult.RegionCity = TxtRegionCity.Text.Trim();
            CustomerResult.Street = TxtStreet.Text.Trim();
            CustomerResult.BuildingNumber = TxtBuildingNumber.Text.Trim();
            CustomerResult.PostalCode = TxtPostalCode.Text.Trim();
            CustomerResult.Floor = TxtFloor.Text.Trim();
            CustomerResult.Room = TxtRoom.Text.Trim();
            CustomerResult.Landmark = TxtLandmark.Text.Trim();

            // DialogResult true is the caller's signal that CustomerResult holds validated data.
            this.DialogResult = true;
            this.Close();
        }

        private void BtnCancel_Click(object sender, RoutedEventArgs e)
        {
            // CustomerResult is left as it was: the untouched original when editing, or the
            // defaulted new object when adding.
            this.DialogResult = false;
            this.Close();
        }
    }
}
