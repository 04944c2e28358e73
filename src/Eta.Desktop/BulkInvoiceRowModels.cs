/*
 * Row model for the bulk-send grid. It raises PropertyChanged so bound cells update when a row is
 * revalidated or its status changes. Each row wraps a Document and holds flat display copies of
 * its fields. RefreshFromDocument copies those fields in, sets validity from an error list and
 * then raises change notices in bulk, because the plain auto-properties do not raise any
 * themselves. Badge colours are computed from EtaStatus, StatusText and IsValid, so each setter of
 * those also notifies the derived colour properties.
 */
using Eta.Domain.Models;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;

namespace Eta.Desktop
{
    /// <summary>
    /// موديل سطر الفاتورة المعروض في جدول حزمة الإرسال الجماعي للواجهة
    /// </summary>
    public class BulkInvoiceRowItem : INotifyPropertyChanged
    {
        /// <summary>
        /// New rows start selected.
        /// </summary>
        private bool _isSelected = true;
        private bool _isValid;
        private string _statusText = "";
        /// <summary>
        /// The default green is the same colour RefreshFromDocument assigns to a valid row.
        /// </summary>
        private string _statusColor = "#16A34A";
        private string _errorMessages = "";

        // --- خصائص ETA الجديدة ---
        private string _etaUuid = "";
        private string _etaSubmissionId = "";
        private string _etaStatus = "";
        private string _etaRejectionReason = "";

        public bool IsSelected
        {
            get => _isSelected;
            set { _isSelected = value; OnPropertyChanged(); }
        }

        public string InternalId { get; set; } = "";

        public string DocumentType { get; set; } = "I"; // I, C, D, ei

        public string DocumentTypeName
        {
            get
            {
                // The match is case-sensitive, so "ei" must be lowercase. Any unknown code, "EI"
                // included, is shown unchanged.
                return DocumentType switch
                {
                    "I" => "فاتورة قياسية (I)",
                    "C" => "إشعار دائن (C)",
                    "D" => "إشعار مدين (D)",
                    "ei" => "فاتورة تصدير (ei)",
                    _ => DocumentType
                };
            }
        }

        public string DateTimeIssued { get; set; } = "";

        public string ReceiverName { get; set; } = "";

        public string ReceiverType { get; set; } = "B"; // B, P, F

        public string ReceiverTypeName
        {
            get
            {
                // Unknown receiver types are shown as the raw code.
                return ReceiverType switch
                {
                    "B" => "شركة (B)",
                    "P" => "فرد (P)",
                    "F" => "أجنبي (F)",
                    _ => ReceiverType
                };
            }
        }

        public string ReceiverId { get; set; } = "";

        public int LinesCount { get; set; }

        public double NetAmount { get; set; }

        public double TaxAmount { get; set; }

        public double ExtraDiscountAmount { get; set; }

        public double TotalAmount { get; set; }

        public bool IsValid
        {
            get => _isValid;
            // Notifies the two badge properties and RowBackground because all three read IsValid.
            set
            {
                _isValid = value;
                OnPropertyChanged();
                OnPropertyChanged(nameof(StatusBadgeBackground));
                OnPropertyChanged(nameof(StatusBadgeForeground));
                OnPropertyChanged(nameof(RowBackground));
            }
        }

        public string StatusText
        {
            get => _statusText;
            set
            {
                _statusText = value;
                OnPropertyChanged();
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
                OnPropertyChanged();
                OnPropertyChanged(nameof(StatusBadgeBackground));
                OnPropertyChanged(nameof(StatusBadgeForeground));
            }
        }

        public string ErrorMessages
        {
            get => _errorMessages;
            set { _errorMessages = value; OnPropertyChanged(); }
        }

        // خصائص الواجهة ETA
        public string EtaUuid
        {
            get => _etaUuid;
            set { _etaUuid = value; OnPropertyChanged(); }
        }

        public string EtaSubmissionId
        {
            get => _etaSubmissionId;
            set { _etaSubmissionId = value; OnPropertyChanged(); }
        }

        public string EtaStatus
        {
            get => _etaStatus;
            // Notifies the badge colours too, since both check EtaStatus first.
            set { _etaStatus = value; OnPropertyChanged(); OnPropertyChanged(nameof(StatusBadgeBackground)); OnPropertyChanged(nameof(StatusBadgeForeground)); }
        }

        public string EtaRejectionReason
        {
            get => _etaRejectionReason;
            set { _etaRejectionReason = value; OnPropertyChanged(); }
        }

        public string StatusBadgeBackground
        {
            get
            {
                // Rules are checked in priority order: accepted, rejected, the sending wording,
                // invalid, then valid. For example, a row with EtaStatus "Rejected" that is also
                // invalid gets the rejected colour. The EtaStatus comparisons are exact and
                // case-sensitive.
                if (EtaStatus == "Accepted" || StatusText.Contains("مقبول")) return "#DCFCE7";
                if (EtaStatus == "Rejected" || StatusText.Contains("مرفوض")) return "#FEE2E2";
                if (StatusText.Contains("إرسال")) return "#EFF6FF";
                if (!IsValid) return "#FEF2F2";
                return "#F0FDF4";
            }
        }

        public string StatusBadgeForeground
        {
            get
            {
                // Follows the same order as StatusBadgeBackground, so the text and background
                // colours of a badge always come from the same rule.
                if (EtaStatus == "Accepted" || StatusText.Contains("مقبول")) return "#166534";
                if (EtaStatus == "Rejected" || StatusText.Contains("مرفوض")) return "#991B1B";
                if (StatusText.Contains("إرسال")) return "#1D4ED8";
                if (!IsValid) return "#DC2626";
                return "#16A34A";
            }
        }

        /// <summary>
        /// Depends only on IsValid and ignores the ETA status.
        /// </summary>
        public string RowBackground => !IsValid ? "#FFF7ED" : "Transparent";

        /// <summary>
        /// Initialised to a new Document so RefreshFromDocument can read it without a null check.
        /// Its Receiver, InvoiceLines and TaxTotals can still be null and are guarded below.
        /// </summary>
        public Document Document { get; set; } = new Document();

        public event PropertyChangedEventHandler? PropertyChanged;

        /// <summary>
        /// CallerMemberName supplies the calling property's name when a setter calls this with no
        /// argument.
        /// </summary>
        protected void OnPropertyChanged([CallerMemberName] string? name = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }

        /// <summary>
        /// Re-derives every display field from Document and the given errors. It leaves the ETA
        /// fields and IsSelected untouched.
        /// </summary>
        public void RefreshFromDocument(List<string>? errors = null)
        {
            InternalId = Document.InternalId;
            DocumentType = Document.DocumentType;

            // DateTimeIssued is replaced only when the text parses, with the current culture.
            // Otherwise the previous value stays. The time part is dropped.
            if (DateTime.TryParse(Document.DateTimeIssued, out var dt))
            {
                DateTimeIssued = dt.ToString("yyyy-MM-dd");
            }
            ReceiverName = Document.Receiver?.Name ?? "";
            ReceiverType = Document.Receiver?.Type ?? "B";
            ReceiverId = Document.Receiver?.Id ?? "";
            LinesCount = Document.InvoiceLines?.Count ?? 0;
            NetAmount = Document.NetAmount;
            TaxAmount = Document.TaxTotals?.Sum(t => t.Amount) ?? 0.0;
            ExtraDiscountAmount = Document.ExtraDiscountAmount;
            TotalAmount = Document.TotalAmount;

            // A null error list counts as no errors, so calling this with no argument marks the
            // row valid.
            var errList = errors ?? new List<string>();
            IsValid = !errList.Any();
            ErrorMessages = string.Join(" | ", errList);

            // StatusText and StatusColor are set after IsValid, and their setters notify the
            // badges again with the final values.
            if (IsValid)
            {
                StatusText = "✅ صالحة وجاهزة للإرسال";
                StatusColor = "#16A34A";
            }
            else
            {
                StatusText = "❌ خطأ في البيانات";
                StatusColor = "#DC2626";
            }

            // These notices are needed because the plain setters above raise none.
            // DocumentTypeName and ReceiverTypeName are computed, so they must be named
            // explicitly.
            OnPropertyChanged(nameof(InternalId));
            OnPropertyChanged(nameof(DocumentType));
            OnPropertyChanged(nameof(DocumentTypeName));
            OnPropertyChanged(nameof(DateTimeIssued));
            OnPropertyChanged(nameof(ReceiverName));
            OnPropertyChanged(nameof(ReceiverType));
            OnPropertyChanged(nameof(ReceiverTypeName));
            OnPropertyChanged(nameof(ReceiverId));
            OnPropertyChanged(nameof(LinesCount));
            OnPropertyChanged(nameof(NetAmount));
            OnPropertyChanged(nameof(TaxAmount));
            OnPropertyChanged(nameof(ExtraDiscountAmount));
            OnPropertyChanged(nameof(TotalAmount));
        }
    }
}
