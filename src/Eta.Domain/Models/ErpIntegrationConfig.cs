/*
 * Stores integration settings for several invoice sources: two remote services with URL and key
 * fields, a SQL database, a local API port and a hot-folder path. Each source has its own enabled,
 * auto-sync and interval fields, and every interval defaults to 5 minutes. ErpFetchedInvoice and
 * ErpFetchedInvoiceLine hold an invoice and its lines as pulled from one of those sources. The
 * default SQL queries alias their columns to the property names of these two classes, so each
 * selected column has a property of the same name.
 */
using System;
using System.Collections.Generic;

namespace Eta.Domain.Models
{
    public class ErpIntegrationConfig
    {
        public int Id { get; set; }
        public bool OdooAutoSync { get; set; }
        public DateTime? OdooLastSyncAt { get; set; }
        public bool ErpNextAutoSync { get; set; }
        public DateTime? ErpNextLastSyncAt { get; set; }
        public bool LocalApiEnabled { get; set; }
        public bool RequireApiKey { get; set; }
        public bool HotFolderEnabled { get; set; }
        public bool SqlUseWindowsAuth { get; set; }
        public bool SqlAutoSync { get; set; }
        /// <summary>
        /// The last-sync timestamps are nullable, so a source has no sync time until one is
        /// assigned.
        /// </summary>
        public DateTime? SqlLastSyncAt { get; set; }

        public bool OdooEnabled { get; set; } = true;
        public string OdooUrl { get; set; } = "http://localhost:8069";
        public string OdooDb { get; set; } = "";
        public string OdooUsername { get; set; } = "";
        public string OdooApiKey { get; set; } = "";
        public int OdooSyncIntervalMinutes { get; set; } = 5;

        public bool ErpNextEnabled { get; set; } = true;
        public string ErpNextUrl { get; set; } = "https://mycompany.erpnext.com";
        public string ErpNextApiKey { get; set; } = "";
        public string ErpNextApiSecret { get; set; } = "";
        public int ErpNextSyncIntervalMinutes { get; set; } = 5;

        public int LocalApiPort { get; set; } = 5055;
        public string LocalApiKey { get; set; } = "";

        public string HotFolderPath { get; set; } = @"C:\Aspect\HotFolder";

        public bool SqlEnabled { get; set; } = true;
        public string SqlProvider { get; set; } = "SqlServer";
        public string SqlServer { get; set; } = "localhost";
        public string SqlPort { get; set; } = "1433";
        public string SqlDatabase { get; set; } = "";
        public string SqlUsername { get; set; } = "sa";
        public string SqlPassword { get; set; } = "";
        /// <summary>
        /// Columns are aliased to match ErpFetchedInvoice properties; for example, InvoiceId is
        /// returned as ErpId. Changing an alias breaks that name match.
        /// </summary>
        public string SqlQuery { get; set; } = "SELECT InvoiceId AS ErpId, InvoiceNumber, InvoiceDate, CustomerName, CustomerTaxId, TotalSales, NetAmount, TotalVat, GrandTotal FROM V_EtaPendingInvoices";
        public string SqlLinesQuery { get; set; } = "SELECT InvoiceId AS ErpId, ItemCode, ItemName, ItemType, Quantity, UnitType, UnitPrice, DiscountAmount, NetAmount, VatRate, VatAmount, TotalAmount FROM V_EtaPendingInvoiceLines WHERE InvoiceId = @InvoiceId";
        public int SqlSyncIntervalMinutes { get; set; } = 5;

        /// <summary>
        /// Set only when the object is constructed; nothing here refreshes it on later edits.
        /// </summary>
        public DateTime UpdatedAt { get; set; } = DateTime.UtcNow;
    }

    public class ErpFetchedInvoice
    {
        public string ErpSource { get; set; } = "Odoo";
        public string ErpId { get; set; } = "";
        public string InvoiceNumber { get; set; } = "";
        public DateTime InvoiceDate { get; set; } = DateTime.UtcNow;
        public string CustomerName { get; set; } = "";
        public string CustomerTaxId { get; set; } = "";
        /// <summary>
        /// ErpSource and Status start with fixed strings, so a fetcher that does not assign them
        /// leaves those values in place.
        /// </summary>
        public string Status { get; set; } = "Ready";
        
        public double TotalSales { get; set; }
        public double NetAmount { get; set; }
        public double TotalVat { get; set; }
        public double GrandTotal { get; set; }
        public string? EtaUuid { get; set; }
        public string? ErrorMessage { get; set; }

        public List<ErpFetchedInvoiceLine> Lines { get; set; } = new();
    }

    public class ErpFetchedInvoiceLine
    {
        public string ItemCode { get; set; } = "";
        public string ItemName { get; set; } = "";
        /// <summary>
        /// These defaults, "EGS" and "EA", equal the ItemType and UnitType defaults of InvoiceLine
        /// in the document model.
        /// </summary>
        public string ItemType { get; set; } = "EGS";
        public double Quantity { get; set; }
        public string UnitType { get; set; } = "EA";
        public double UnitPrice { get; set; }
        public double DiscountAmount { get; set; }
        public double NetAmount { get; set; }
        public double VatRate { get; set; }
        public double VatAmount { get; set; }
        public double TotalAmount { get; set; }
    }
}
