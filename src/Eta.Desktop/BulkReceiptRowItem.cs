/*
 * A bindable row model for the bulk receipt grid that wraps one Receipt and mirrors its header,
 * buyer, payment and totals into flat display properties. The caller assigns Receipt and then
 * calls RefreshFromReceipt, which copies the values, sets validity from an optional error list and
 * raises change notifications. The plain auto-properties never notify on their own, so that
 * closing batch of notifications is the only way the grid learns of them. Badge and row colors are
 * read-only and computed from EtaStatus, StatusText and IsValid, so each setter of those inputs
 * also raises the computed color properties.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using Eta.Domain.Models;

namespace Eta.Desktop
{
    public class BulkReceiptRowItem : INotifyPropertyChanged
    {
        /// <summary>
        /// New rows start selected, so a bulk action includes every row unless the user unticks it.
        /// </summary>
        private bool _isSelected = true;
        /// <summary>
        /// A row counts as invalid until RefreshFromReceipt sets it from an error list.
        /// </summary>
        private bool _isValid = false;
        private string _statusText = "";
        private string _statusColor = "#16A34A";
        private string _errorMessages = "";
        private string _etaUuid = "";
        private string _etaSubmissionId = "";
        private string _etaStatus = "";

        public bool IsSelected
        {
            get => _isSelected;
            set
            {
                _isSelected = value;
                OnPropertyChanged(nameof(IsSelected));
            }
        }

        public string ReceiptNumber { get; set; } = "";
        public string ReceiptType { get; set; } = "S";

        /// <summary>
        /// An unknown code is shown as the raw code instead of a blank cell.
        /// </summary>
        public string ReceiptTypeName => ReceiptType switch
        {
            "S" => "بيع (S)",
            "R" => "مرتجع (R)",
            "RWR" => "مرتجع بدون مرجع",
            _ => ReceiptType
        };

        public string DateTimeIssued { get; set; } = "";
        public string BuyerName { get; set; } = "";
        public string BuyerType { get; set; } = "P";

        public string BuyerTypeName => BuyerType switch
        {
            "P" => "فرد (P)",
            "B" => "شركة (B)",
            "F" => "أجنبي (F)",
            _ => BuyerType
        };

        public string BuyerId { get; set; } = "";
        public string PaymentMethod { get; set; } = "C";

        public string PaymentMethodName => PaymentMethod switch
        {
            "C" => "نقدي (C)",
            "V" => "فيزا (V)",
            "CC" => "بطاقة (CC)",
            "VO" => "قسيمة (VO)",
            _ => PaymentMethod
        };

        /// <summary>
        /// These amounts and the other auto-properties raise no change event when set; only
        /// RefreshFromReceipt notifies the grid about them.
        /// </summary>
        public int LinesCount { get; set; }
        public double NetAmount { get; set; }
        public double TaxAmount { get; set; }
        public double ExtraDiscountAmount { get; set; }
        public double TotalAmount { get; set; }
        /// <summary>
        /// Validity drives both badge colors and the row background, so all three are raised along
        /// with IsValid.
        /// </summary>
        public bool IsValid
        {
            get => _isValid;
            set
            {
                _isValid = value;
                OnPropertyChanged(nameof(IsValid));
                OnPropertyChanged(nameof(StatusBadgeBackground));
                OnPropertyChanged(nameof(StatusBadgeForeground));
                OnPropertyChanged(nameof(RowBackground));
            }
        }
        /// <summary>
        /// The badge getters search this text, so changing it must also refresh both badge colors.
        /// </summary>
        public string StatusText
        {
            get => _statusText;
            set
            {
                _statusText = value;
                OnPropertyChanged(nameof(StatusText));
                OnPropertyChanged(nameof(StatusBadgeBackground));
                OnPropertyChanged(nameof(StatusBadgeForeground));
            }
        }
        public string StatusColor
        {
            get => _statusColor;
            set
            {
                _statusColor = value;
                OnPropertyChanged(nameof(StatusColor));
                OnPropertyChanged(nameof(StatusBadgeBackground));
                OnPropertyChanged(nameof(StatusBadgeForeground));
            }
        }
        public string ErrorMessages
        {
            get => _errorMessages;
            set
            {
                _errorMessages = value;
                OnPropertyChanged(nameof(ErrorMessages));
            }
        }

        public string EtaUuid
        {
            get => _etaUuid;
            set
            {
                _etaUuid = value;
                OnPropertyChanged(nameof(EtaUuid));
            }
        }

        public string EtaSubmissionId
        {
            get => _etaSubmissionId;
            set
            {
                _etaSubmissionId = value;
                OnPropertyChanged(nameof(EtaSubmissionId));
            }
        }

        public string EtaStatus
        {
            get => _etaStatus;
            set
            {
                _etaStatus = value;
                OnPropertyChanged(nameof(EtaStatus));
                OnPropertyChanged(nameof(StatusBadgeBackground));
                OnPropertyChanged(nameof(StatusBadgeForeground));
            }
        }

        /// <summary>
        /// Checks run in a fixed order: accepted, then rejected, then sending, then invalid, then
        /// valid. For example, EtaStatus "Rejected" with a status text containing the sending word
        /// still gets the rejected color. StatusBadgeForeground uses the same order, so change both
        /// together.
        /// </summary>
        public string StatusBadgeBackground
        {
            get
            {
                if (EtaStatus == "Accepted" || StatusText.Contains("مقبول")) return "#DCFCE7";
                if (EtaStatus == "Rejected" || StatusText.Contains("مرفوض")) return "#FEE2E2";
                if (StatusText.Contains("إرسال")) return "#EFF6FF"; // Sending (Blue)
                if (!IsValid) return "#FEF2F2";
                return "#F0FDF4";
            }
        }

        public string StatusBadgeForeground
        {
            get
            {
                if (EtaStatus == "Accepted" || StatusText.Contains("مقبول")) return "#166534";
                if (EtaStatus == "Rejected" || StatusText.Contains("مرفوض")) return "#991B1B";
                if (StatusText.Contains("إرسال")) return "#1D4ED8"; // Sending (Blue text)
                if (!IsValid) return "#DC2626";
                return "#16A34A";
            }
        }

        /// <summary>
        /// Depends only on IsValid, so ETA acceptance or rejection does not change the row tint.
        /// </summary>
        public string RowBackground
        {
            get
            {
                if (!IsValid) return "#FFF7ED"; // light orange for invalid
                return "Transparent"; // standard
            }
        }

        /// <summary>
        /// The default instance lets RefreshFromReceipt read Receipt before a real one is assigned,
        /// although its nested parts may still be null.
        /// </summary>
        public Receipt Receipt { get; set; } = new Receipt();

        public event PropertyChangedEventHandler? PropertyChanged;

        /// <summary>
        /// With no argument, CallerMemberName supplies the calling property's name.
        /// </summary>
        protected void OnPropertyChanged([CallerMemberName] string? name = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }

        /// <summary>
        /// Each null source falls back to the same default as the property initializer, for example
        /// "S" for ReceiptType and "C" for PaymentMethod. Passing null or an empty list marks the
        /// row valid.
        /// </summary>
        public void RefreshFromReceipt(List<string>? errors = null)
        {
            ReceiptNumber = Receipt.Header?.ReceiptNumber ?? "";
            ReceiptType = Receipt.DocumentType?.ReceiptType ?? "S";
            // If parsing fails, DateTimeIssued keeps its previous value. A value of unspecified
            // kind is treated as UTC and shifted to local time, and the format drops the seconds.
            if (System.DateTime.TryParse(Receipt.Header?.DateTimeIssued, out var parsedDt))
            {
                DateTimeIssued = parsedDt.ToLocalTime().ToString("yyyy-MM-dd HH:mm");
            }
            BuyerName = Receipt.Buyer?.Name ?? "";
            BuyerType = Receipt.Buyer?.Type ?? "P";
            BuyerId = Receipt.Buyer?.Id ?? "";
            PaymentMethod = Receipt.PaymentMethod ?? "C";
            LinesCount = Receipt.ItemData?.Count ?? 0;
            NetAmount = Receipt.NetAmount;
            // Sums every tax total line, and gives 0 when the list is null. An empty list also
            // sums to 0.
            TaxAmount = Receipt.TaxTotals?.Sum(t => t.Amount) ?? 0;
            ExtraDiscountAmount = Receipt.ExtraReceiptDiscountData?.Sum(d => d.Amount) ?? 0;
            TotalAmount = Receipt.TotalAmount;
            EtaUuid = Receipt.Header?.Uuid ?? "";

            // Errors are joined with " | ", so the list ["A", "B"] becomes "A | B".
            var errs = errors ?? new List<string>();
            IsValid = !errs.Any();
            ErrorMessages = string.Join(" | ", errs);
            
            // This replaces any earlier status text, but EtaStatus is not reset. A row whose
            // EtaStatus is already "Accepted" keeps the accepted badge colors after a refresh.
            if (IsValid)
            {
                StatusText = "✅ صالح وجاهز للإرسال";
                StatusColor = "#16A34A";
            }
            else
            {
                StatusText = "❌ خطأ في البيانات";
                StatusColor = "#DC2626";
            }

            // Both the code properties and their display names are raised, because the Name
            // properties are computed from the codes and have no setters of their own.
            OnPropertyChanged(nameof(ReceiptNumber));
            OnPropertyChanged(nameof(ReceiptType));
            OnPropertyChanged(nameof(ReceiptTypeName));
            OnPropertyChanged(nameof(DateTimeIssued));
            OnPropertyChanged(nameof(BuyerName));
            OnPropertyChanged(nameof(BuyerType));
            OnPropertyChanged(nameof(BuyerTypeName));
            OnPropertyChanged(nameof(BuyerId));
            OnPropertyChanged(nameof(PaymentMethod));
            OnPropertyChanged(nameof(PaymentMethodName));
            OnPropertyChanged(nameof(LinesCount));
            OnPropertyChanged(nameof(NetAmount));
            OnPropertyChanged(nameof(TaxAmount));
            OnPropertyChanged(nameof(ExtraDiscountAmount));
            OnPropertyChanged(nameof(TotalAmount));
            OnPropertyChanged(nameof(EtaUuid));
        }
    }
}
