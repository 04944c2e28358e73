/*
 * Connects to a SQL Server database described by server, database, credentials and port, and turns
 * caller-supplied queries into invoice objects. Each public method builds its own connection
 * string through BuildConnectionString, opens a fresh connection and returns a tuple with a
 * success flag and a message rather than throwing. FetchInvoicesAsync runs the header query and
 * maps each row by trying several candidate column names through the SafeGet helpers. It fills in
 * missing identifiers and totals, runs the lines query once per invoice on the same connection,
 * and adds a single default line wherever none came back. MarkInvoiceSubmittedAsync runs an update
 * statement with the ERP id, a UUID and a UTC timestamp as parameters.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;
using Microsoft.Data.SqlClient;
using Eta.Domain.Models;

namespace Eta.Infrastructure.Integrations.Sql;

/// <summary>
/// Service to interact with customer Microsoft SQL Server databases.
/// Uses Microsoft.Data.SqlClient with strict 15-second connection timeouts.
/// </summary>
public class SqlDatabaseConnectorService
{
    /// <summary>
    /// Builds a dynamic connection string from configured values.
    /// </summary>
    public string BuildConnectionString(string server, string database, string username, string password, bool useWindowsAuth, string port = "1433")
    {
        string srv = server.Trim();
        // The port is appended only when it is non-blank, differs from the default 1433, and the
        // server has no port of its own. For example, "db01" with "1444" becomes "db01,1444",
        // while "db01,1500" is kept as given. A null server throws here on Trim.
        if (!string.IsNullOrWhiteSpace(port) && port.Trim() != "1433" && !srv.Contains(','))
        {
            srv = $"{srv},{port.Trim()}";
        }

        // The 15-second ConnectTimeout bounds how long OpenAsync waits in every caller.
        var builder = new SqlConnectionStringBuilder
        {
            DataSource = srv,
            InitialCatalog = database.Trim(),
            TrustServerCertificate = true,
            ConnectTimeout = 15,
            Encrypt = SqlConnectionEncryptOption.Optional
        };

        // With Windows authentication the username and password are ignored. Otherwise the
        // username is trimmed but the password is passed through unchanged, so surrounding spaces
        // in it are kept.
        if (useWindowsAuth)
        {
            builder.IntegratedSecurity = true;
        }
        else
        {
            builder.IntegratedSecurity = false;
            builder.UserID = username.Trim();
            builder.Password = password;
        }

        return builder.ConnectionString;
    }

    /// <summary>
    /// Tests the connection to the SQL Server.
    /// </summary>
    public async Task<(bool Success, string Message, string ServerVersion)> TestConnectionAsync(
        string server, string database, string username, string password, bool useWindowsAuth, string port = "1433")
    {
        // Any exception, including one from BuildConnectionString, ends up as a failure tuple
        // instead of propagating.
        try
        {
            var connStr = BuildConnectionString(server, database, username, password, useWindowsAuth, port);
            using var conn = new SqlConnection(connStr);
            await conn.OpenAsync();

            // Returns one row with the server version text and the name of the database actually
            // connected to.
            using var cmd = new SqlCommand("SELECT @@VERSION AS ServerVer, DB_NAME() AS CurrentDb", conn);
            cmd.CommandTimeout = 15;
            using var reader = await cmd.ExecuteReaderAsync();

            if (await reader.ReadAsync())
            {
                var version = reader["ServerVer"]?.ToString() ?? "SQL Server";
                var db = reader["CurrentDb"]?.ToString() ?? database;
                // @@VERSION spans several lines, so only its first line is kept for the message
                // and the returned version.
                var shortVersion = version.Split('\n')[0].Trim();
                return (true, $"تم الاتصال بنجاح بقاعدة البيانات [{db}]. الإصدار: {shortVersion}", shortVersion);
            }

            // Reached only if the query returns no row; the connection itself still succeeded.
            return (true, "تم الاتصال بقاعدة البيانات بنجاح.", "Microsoft SQL Server");
        }
        catch (SqlException sqlEx)
        {
            // SqlException is caught before the general handler so its error Number can be shown.
            return (false, $"خطأ اتصال SQL Server (كود {sqlEx.Number}): {sqlEx.Message}", string.Empty);
        }
        catch (Exception ex)
        {
            return (false, $"فشل الاتصال بقاعدة البيانات: {ex.Message}", string.Empty);
        }
    }

    /// <summary>
    /// Executes a SQL query to fetch invoices from customer SQL database.
    /// The lines query is automatically matched per invoice.
    /// </summary>
    public async Task<(bool Success, string Message, List<ErpFetchedInvoice> Invoices)> FetchInvoicesAsync(
        string server, string database, string username, string password, bool useWindowsAuth,
        string headerQuery, string linesQuery, string port = "1433")
    {
        // Created before the try block so that every failure path returns whatever invoices were
        // already collected.
        var invoices = new List<ErpFetchedInvoice>();

        if (string.IsNullOrWhiteSpace(headerQuery))
        {
            // A blank header query fails without opening a connection.
            return (false, "لم يتم تحديد استعلام جلب الفواتير (Header SQL Query).", invoices);
        }

        try
        {
            var connStr = BuildConnectionString(server, database, username, password, useWindowsAuth, port);
            using var conn = new SqlConnection(connStr);
            await conn.OpenAsync();

            using var headCmd = new SqlCommand(headerQuery, conn);
            headCmd.CommandTimeout = 30;
            using var headerReader = await headCmd.ExecuteReaderAsync();

            while (await headerReader.ReadAsync())
            {
                // Each field takes the first listed column that exists and is non-null. Missing
                // columns give an empty string, 0, or the current UTC time for the date.
                var inv = new ErpFetchedInvoice
                {
                    ErpSource = "SQL Server",
                    ErpId = SafeGetString(headerReader, "ErpId", "InvoiceId", "Id", "DocEntry"),
                    InvoiceNumber = SafeGetString(headerReader, "InvoiceNumber", "DocNum", "Number", "InvoiceNo"),
                    InvoiceDate = SafeGetDateTime(headerReader, "InvoiceDate", "DocDate", "Date"),
                    CustomerName = SafeGetString(headerReader, "CustomerName", "CardName", "ClientName", "Customer"),
                    CustomerTaxId = SafeGetString(headerReader, "CustomerTaxId", "LicTradNum", "TaxId", "VatNo"),
                    TotalSales = SafeGetDouble(headerReader, "TotalSales", "SubTotal", "GrossAmount"),
                    NetAmount = SafeGetDouble(headerReader, "NetAmount", "DocTotalNoVat", "TotalNet"),
                    TotalVat = SafeGetDouble(headerReader, "TotalVat", "VatSum", "TaxAmount", "VatAmount"),
                    GrandTotal = SafeGetDouble(headerReader, "GrandTotal", "DocTotal", "TotalAmount"),
                    Status = "Ready"
                };

                if (string.IsNullOrWhiteSpace(inv.InvoiceNumber))
                {
                    // For example, ErpId "5012" gives "INV-5012". With neither value present, the
                    // current UTC tick count is used instead.
                    inv.InvoiceNumber = string.IsNullOrWhiteSpace(inv.ErpId)
                        ? $"INV-{DateTime.UtcNow.Ticks}"
                        : $"INV-{inv.ErpId}";
                }

                if (string.IsNullOrWhiteSpace(inv.ErpId))
                {
                    // After this block both ErpId and InvoiceNumber are non-empty, which the lines
                    // query parameters rely on.
                    inv.ErpId = inv.InvoiceNumber;
                }

                // Recalculate totals if missing
                if (inv.GrandTotal == 0 && (inv.NetAmount > 0 || inv.TotalVat > 0))
                {
                    // Net 100 with VAT 14 and no grand total gives 114. A grand total of 0 with no
                    // positive net or VAT stays 0.
                    inv.GrandTotal = inv.NetAmount + inv.TotalVat;
                }
                if (inv.TotalSales == 0)
                {
                    // Falls back to net when it is positive, otherwise to the grand total, which
                    // may itself still be 0.
                    inv.TotalSales = inv.NetAmount > 0 ? inv.NetAmount : inv.GrandTotal;
                }

                invoices.Add(inv);
            }
            // The header reader must be closed before the line commands run on the same
            // connection, because SqlClient allows one open reader per connection unless multiple
            // active result sets are enabled.
            headerReader.Close();

            // Fetch lines for each invoice if lines query provided
            if (!string.IsNullOrWhiteSpace(linesQuery))
            {
                foreach (var invoice in invoices)
                {
                    try
                    {
                        // The lines query runs once per invoice. @InvoiceId and @ErpId both carry
                        // the ErpId value, so the query may filter on either name or on
                        // @InvoiceNumber.
                        using var lineCmd = new SqlCommand(linesQuery, conn);
                        lineCmd.CommandTimeout = 20;
                        lineCmd.Parameters.AddWithValue("@InvoiceId", invoice.ErpId);
                        lineCmd.Parameters.AddWithValue("@ErpId", invoice.ErpId);
                        lineCmd.Parameters.AddWithValue("@InvoiceNumber", invoice.InvoiceNumber);

                        using var lineReader = await lineCmd.ExecuteReaderAsync();
                        while (await lineReader.ReadAsync())
                        {
                            // A missing or non-positive quantity becomes 1, and a missing or
                            // non-positive VAT rate becomes 14.
                            var line = new ErpFetchedInvoiceLine
                            {
                                ItemCode = SafeGetString(lineReader, "ItemCode", "ItemNo", "Code"),
                                ItemName = SafeGetString(lineReader, "ItemName", "Dscription", "Description", "Name"),
                                ItemType = SafeGetString(lineReader, "ItemType", "CodeType"),
                                Quantity = SafeGetDouble(lineReader, "Quantity", "Qty", "Amount") > 0 ? SafeGetDouble(lineReader, "Quantity", "Qty", "Amount") : 1.0,
                                UnitType = SafeGetString(lineReader, "UnitType", "Unit", "Uom"),
                                UnitPrice = SafeGetDouble(lineReader, "UnitPrice", "Price"),
                                DiscountAmount = SafeGetDouble(lineReader, "DiscountAmount", "Discount"),
                                NetAmount = SafeGetDouble(lineReader, "NetAmount", "LineTotal"),
                                VatRate = SafeGetDouble(lineReader, "VatRate", "TaxRate") > 0 ? SafeGetDouble(lineReader, "VatRate", "TaxRate") : 14.0,
                                VatAmount = SafeGetDouble(lineReader, "VatAmount", "TaxAmount"),
                                TotalAmount = SafeGetDouble(lineReader, "TotalAmount", "GrossTotal")
                            };

                            // Blank text fields get fixed defaults so every line carries a code,
                            // name, type and unit.
                            if (string.IsNullOrWhiteSpace(line.ItemCode))
                            {
                                line.ItemCode = "EG-DEFAULT";
                            }
                            if (string.IsNullOrWhiteSpace(line.ItemName))
                            {
                                line.ItemName = "بند عام";
                            }
                            if (string.IsNullOrWhiteSpace(line.ItemType))
                            {
                                line.ItemType = "EGS";
                            }
                            if (string.IsNullOrWhiteSpace(line.UnitType))
                            {
                                line.UnitType = "EA";
                            }

                            if (line.NetAmount == 0 && line.UnitPrice > 0)
                            {
                                // Unit price 50, quantity 2 and discount 10 give a net of 90.
                                line.NetAmount = (line.UnitPrice * line.Quantity) - line.DiscountAmount;
                            }
                            if (line.VatAmount == 0 && line.NetAmount > 0 && line.VatRate > 0)
                            {
                                // Continuing the example, 90 at rate 14 gives VAT 12.6, rounded to
                                // five decimals.
                                line.VatAmount = Math.Round(line.NetAmount * (line.VatRate / 100.0), 5);
                            }
                            if (line.TotalAmount == 0)
                            {
                                // Continuing, the total becomes 102.6. An explicit total from the
                                // query is kept even when it disagrees.
                                line.TotalAmount = line.NetAmount + line.VatAmount;
                            }

                            invoice.Lines.Add(line);
                        }
                        lineReader.Close();
                    }
                    catch (Exception ex)
                    {
                        // If line fetching fails for specific invoice, report it instead of keeping partial or default lines
                        return (false, $"خطأ أثناء جلب بنود الفاتورة {invoice.InvoiceNumber} من SQL Server: {ex.Message}", invoices);
                    }
                }
            }

            // Inject default item lines for invoices without specific lines
            foreach (var inv in invoices)
            {
                // Only invoices whose lines query returned nothing, or that had no lines query,
                // get the synthesized line.
                if (inv.Lines.Count == 0)
                {
                    // The single line mirrors the header totals. Its VAT rate is derived as VAT
                    // over net, so net 100 and VAT 14 give 14.00, and a non-positive net falls
                    // back to 14.
                    inv.Lines.Add(new ErpFetchedInvoiceLine
                    {
                        ItemCode = "EG-DEFAULT",
                        ItemName = $"مبيعات فاتورة {inv.InvoiceNumber}",
                        ItemType = "EGS",
                        Quantity = 1.0,
                        UnitType = "EA",
                        UnitPrice = inv.NetAmount > 0 ? inv.NetAmount : inv.GrandTotal,
                        NetAmount = inv.NetAmount > 0 ? inv.NetAmount : inv.GrandTotal,
                        VatRate = inv.NetAmount > 0 ? Math.Round((inv.TotalVat / inv.NetAmount) * 100, 2) : 14.0,
                        VatAmount = inv.TotalVat,
                        TotalAmount = inv.GrandTotal
                    });
                }
            }

            return (true, $"تم جلب {invoices.Count} فواتير بنجاح من قاعدة بيانات SQL Server.", invoices);
        }
        catch (SqlException sqlEx)
        {
            // Query and connection errors both land here, with any invoices read before the
            // failure.
            return (false, $"خطأ في استعلام SQL Server ({sqlEx.Number}): {sqlEx.Message}", invoices);
        }
        catch (Exception ex)
        {
            return (false, $"خطأ أثناء جلب فواتير SQL: {ex.Message}", invoices);
        }
    }

    /// <summary>
    /// Marks the invoice as submitted/synced in the SQL database by executing the UpdateQuery.
    /// </summary>
    public async Task<(bool Success, string Message)> MarkInvoiceSubmittedAsync(
        string server, string database, string username, string password, bool useWindowsAuth,
        string updateQuery, string erpId, string etaUuid, string port = "1433")
    {
        // A blank update query counts as success, and no connection is opened.
        if (string.IsNullOrWhiteSpace(updateQuery))
        {
            return (true, "No update query configured.");
        }

        try
        {
            var connStr = BuildConnectionString(server, database, username, password, useWindowsAuth, port);
            using var conn = new SqlConnection(connStr);
            await conn.OpenAsync();

            using var cmd = new SqlCommand(updateQuery, conn);
            cmd.CommandTimeout = 20;
            cmd.Parameters.AddWithValue("@ErpId", erpId);
            cmd.Parameters.AddWithValue("@EtaUuid", etaUuid);
            // The timestamp is taken in UTC at the moment the statement is built.
            cmd.Parameters.AddWithValue("@SubmittedAt", DateTime.UtcNow);

            // Success is reported even when zero rows are affected; the count only appears in the
            // message.
            var affected = await cmd.ExecuteNonQueryAsync();
            return (true, $"تم تحديث حالة الفاتورة في قاعدة البيانات ({affected} صفوف).");
        }
        catch (Exception ex)
        {
            return (false, $"فشل تحديث حالة الفاتورة بقاعدة بيانات SQL: {ex.Message}");
        }
    }

    #region Helpers

    /// <summary>
    /// SqlDataReader.GetOrdinal throws IndexOutOfRangeException for an unknown column, and that is
    /// caught so the next name is tried. A column that exists but is null also moves on to the next
    /// name, and the result is trimmed.
    /// </summary>
    private static string SafeGetString(SqlDataReader reader, params string[] columnNames)
    {
        foreach (var name in columnNames)
        {
            try
            {
                var ordinal = reader.GetOrdinal(name);
                if (!reader.IsDBNull(ordinal))
                {
                    return reader.GetValue(ordinal)?.ToString()?.Trim() ?? string.Empty;
                }
            }
            catch (IndexOutOfRangeException) { }
        }
        return string.Empty;
    }

    /// <summary>
    /// Numeric column types are converted directly, and anything else is parsed from its text with
    /// the current culture. A value that fails to parse falls through to the next column name, and
    /// 0 is returned if no column yields a number.
    /// </summary>
    private static double SafeGetDouble(SqlDataReader reader, params string[] columnNames)
    {
        foreach (var name in columnNames)
        {
            try
            {
                var ordinal = reader.GetOrdinal(name);
                if (!reader.IsDBNull(ordinal))
                {
                    var val = reader.GetValue(ordinal);
                    if (val is double d) return d;
                    if (val is decimal dec) return (double)dec;
                    if (val is float f) return f;
                    if (val is int i) return i;
                    if (val is long l) return l;
                    if (double.TryParse(val.ToString(), out var parsedD)) return parsedD;
                }
            }
            catch (IndexOutOfRangeException) { }
        }
        return 0.0;
    }

    /// <summary>
    /// Non-DateTime values are parsed from text. If no column gives a date, the current UTC time is
    /// returned, so a missing date looks like a fresh invoice.
    /// </summary>
    private static DateTime SafeGetDateTime(SqlDataReader reader, params string[] columnNames)
    {
        foreach (var name in columnNames)
        {
            try
            {
                var ordinal = reader.GetOrdinal(name);
                if (!reader.IsDBNull(ordinal))
                {
                    var val = reader.GetValue(ordinal);
                    if (val is DateTime dt) return dt;
                    if (DateTime.TryParse(val.ToString(), out var parsedDt)) return parsedDt;
                }
            }
            catch (IndexOutOfRangeException) { }
        }
        return DateTime.UtcNow;
    }

    #endregion
}
