/*
 * Watches an In folder for new .xlsx or .json files and turns each into ETA invoices. It parses
 * the file into Document objects, fills the issuer and other gaps from the first configured
 * branch, then validates, canonicalizes, signs and submits each document one at a time. It records
 * each outcome in the database and moves the file to Processed or Failed. Start creates the folder
 * tree and the FileSystemWatcher, whose Created handler runs HandleNewFileAsync under a one-slot
 * semaphore, so files are handled one at a time against the shared database context and signer.
 * Progress and outcomes are reported through OnLog and OnFileProcessed, not through exceptions.
 */
using System;
using System.IO;
using System.Linq;
using System.Collections.Generic;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using ClosedXML.Excel;
using Eta.Infrastructure.Persistence;
using Eta.Domain.Models;
using Eta.Domain.Enums;
using Eta.Infrastructure.HardwareToken;
using Eta.Infrastructure.Http;
using Eta.Core.Canonicalization;
using Eta.Core.Validation;

namespace Eta.Infrastructure.Integrations.HotFolder
{
    public class HotFolderWatcherService : IDisposable
    {
        /// <summary>
        /// Null while stopped: Start creates it, Stop disposes and clears it, and IsRunning reads
        /// its EnableRaisingEvents.
        /// </summary>
        private FileSystemWatcher? _watcher;
        private readonly AppDbContext _db;
        private readonly Pkcs11TokenSigner _signer;
        private readonly EtaApiClient _etaApi;
        private readonly EtaCanonicalizer _canonicalizer;
        private readonly DocumentValidator _validator;
        /// <summary>
        /// One-slot gate: events for files that arrive together queue here and are handled one
        /// after another.
        /// </summary>
        private readonly SemaphoreSlim _gate = new(1, 1);

        /// <summary>
        /// Root of the In, Processed and Failed folders. Start may replace it, and the three
        /// derived paths follow it.
        /// </summary>
        public string BaseFolder { get; private set; } = @"C:\Aspect\HotFolder";
        public string InFolder => Path.Combine(BaseFolder, "In");
        public string ProcessedFolder => Path.Combine(BaseFolder, "Processed");
        public string FailedFolder => Path.Combine(BaseFolder, "Failed");
        public bool IsRunning => _watcher?.EnableRaisingEvents ?? false;
        /// <summary>
        /// Gets the file name, whether at least one invoice was submitted without rejection, and a
        /// user-facing message. It is not raised for ignored extensions or for files that stay
        /// locked.
        /// </summary>
        public event Action<string, bool, string>? OnFileProcessed;
        public event Action<string>? OnLog;

        public HotFolderWatcherService(AppDbContext db, Pkcs11TokenSigner? signer = null, EtaApiClient? etaApi = null)
        {
            _db = db;
            // Collaborators that are not supplied are created here; the canonicalizer and
            // validator are always new instances.
            _signer = signer ?? new Pkcs11TokenSigner();
            _etaApi = etaApi ?? new EtaApiClient();
            _canonicalizer = new EtaCanonicalizer();
            _validator = new DocumentValidator();
        }

        public void Start(string? customPath = null)
        {
            // A second Start while running is ignored, including any new path, so Stop must come
            // first to change folders.
            if (IsRunning) return;

            if (!string.IsNullOrWhiteSpace(customPath))
            {
                BaseFolder = customPath.Trim();
            }

            // CreateDirectory does nothing for folders that already exist.
            Directory.CreateDirectory(InFolder);
            Directory.CreateDirectory(ProcessedFolder);
            Directory.CreateDirectory(FailedFolder);

            // Only new names in In raise events, so files already in the folder when Start runs
            // are not picked up.
            _watcher = new FileSystemWatcher(InFolder)
            {
                NotifyFilter = NotifyFilters.FileName | NotifyFilters.LastWrite | NotifyFilters.Size,
                Filter = "*.*",
                EnableRaisingEvents = true
            };

            // الملفات تُعالج واحداً تلو الآخر (سياق قاعدة البيانات والتوكن لا يحتملان الاستخدام المتزامن)،
            // ولا يُترك أي استثناء يخرج من معالج الحدث فيُنهي البرنامج
            _watcher.Created += async (s, e) =>
            {
                await _gate.WaitAsync();
                try
                {
                    await HandleNewFileAsync(e.FullPath);
                }
                catch (Exception ex)
                {
                    OnLog?.Invoke($"[HOT-FOLDER-ERROR] فشل معالجة الملف {e.Name}: {ex.Message}");
                }
                finally
                {
                    // Released in finally, so a file that fails does not block the files queued
                    // behind it.
                    _gate.Release();
                }
            };
            
            OnLog?.Invoke($"[INFO] تم تفعيل مراقبة المجلد التلقائي (Hot Folder) في: {InFolder}");
        }

        public void Stop()
        {
            if (_watcher != null)
            {
                // Turning off events first stops new handlers; a file already being handled runs
                // to completion.
                _watcher.EnableRaisingEvents = false;
                _watcher.Dispose();
                _watcher = null;
                OnLog?.Invoke("[INFO] تم إيقاف مراقبة المجلد التلقائي (Hot Folder).");
            }
        }

        /// <summary>
        /// Handles one file from start to end. A file leaves In only through MoveToProcessed or
        /// MoveToFailed; other extensions and files still locked after the wait stay where they
        /// are. The file goes to Processed when at least one document was submitted without
        /// rejection, otherwise to Failed with an .error.txt reason.
        /// </summary>
        private async Task HandleNewFileAsync(string filePath)
        {
            var ext = Path.GetExtension(filePath).ToLowerInvariant();
            // The extension check ignores case; any other file is left in In with nothing logged.
            if (ext != ".xlsx" && ext != ".json") return;

            var fileName = Path.GetFileName(filePath);
            OnLog?.Invoke($"[HOT-FOLDER] تم رصد ملف جديد: {fileName}");

            // انتظر قليلاً حتى ينتهي نقل الملف تماماً ويصبح قابلاً للقراءة
            if (!await WaitForFileAvailableAsync(filePath, 15, 1000))
            {
                // The wait makes up to 15 attempts one second apart, about 15 s, to get exclusive
                // access. After that the file stays in place and no event fires, so it is not
                // retried unless it is created again.
                OnLog?.Invoke($"[HOT-FOLDER-ERROR] تعذر الوصول للملف (قيد الاستخدام): {fileName}");
                return;
            }

            // جلب الإعدادات المضبوطة للفرع
            var branch = _db.Branches.FirstOrDefault();
            // Only the first branch row is used. Without a client id or token PIN the file goes
            // straight to Failed. This step is outside the try, so if the move fails the Created
            // handler logs the exception.
            if (branch == null || string.IsNullOrWhiteSpace(branch.ClientId) || string.IsNullOrWhiteSpace(branch.TokenPin))
            {
                MoveToFailed(filePath, "بيانات الربط مع الضرائب أو الرقم السري للتوكن غير مضبوطة في إعدادات المنظومة.");
                OnFileProcessed?.Invoke(fileName, false, "إعدادات الربط غير مكتملة.");
                return;
            }

            int successCount = 0;
            try
            {
                List<Document> documents = new();

                if (ext == ".json")
                {
                    documents = ParseJsonInvoices(filePath, branch);
                }
                else if (ext == ".xlsx")
                {
                    documents = ParseExcelInvoices(filePath, branch);
                }

                // The JSON parser returns an empty list instead of throwing for unreadable
                // content, so an empty result is the usual sign of a bad file. An Excel file that
                // cannot be opened throws instead and reaches the catch below.
                if (!documents.Any())
                {
                    MoveToFailed(filePath, "لم يتم العثور على فواتير صالحة داخل الملف.");
                    OnFileProcessed?.Invoke(fileName, false, "لا توجد فواتير صالحة في الملف.");
                    return;
                }

                // معالجة وإرسال الفواتير دفعة واحدة مجمعة
                var env = branch.EnvironmentType == "Production" ? EtaEnvironment.Production : EtaEnvironment.Preproduction;

                // طلب توكن وصول مباشرة
                var token = await _etaApi.GetInvoiceTokenAsync(branch.ClientId, branch.ClientSecret, env);

                // One token request serves every document in the file. env follows the branch's
                // EnvironmentType, and any value other than exactly Production selects
                // preproduction.
                foreach (var doc in documents)
                {
                    // التحقق من الصحة
                    var validation = _validator.ValidateInvoice(doc);
                    // Invalid documents are logged and skipped without being stored, so they do
                    // not count towards success.
                    if (!validation.IsValid)
                    {
                        OnLog?.Invoke($"[WARN] أخطاء تحقق في الفاتورة {doc.InternalId}: " + string.Join(", ", validation.Errors));
                        continue;
                    }

                    // تجهيز التواقيع وعمل Canonicalization
                    var canonicalJson = _canonicalizer.Canonicalize(doc);
                    // The UTF-8 bytes of the canonical JSON are signed with the branch's token
                    // PIN, and the result replaces any signatures the document already had.
                    var sigBase64 = _signer.Sign(Encoding.UTF8.GetBytes(canonicalJson), branch.TokenPin);

                    doc.Signatures = new List<Signature>
                    {
                        new() { SignatureType = "I", Value = sigBase64 }
                    };

                    // إعداد الحزمة وإرسالها
                    var package = new DocumentSubmissionPackage { Documents = new List<Document> { doc } };
                    // Each document is sent in its own package, so one rejection does not affect
                    // the others in the file.
                    var submissionResp = await _etaApi.SubmitDocumentsAsync(package, token.AccessToken, branch.DocumentTypeVersion, env);

                    // حفظ النتائج في قاعدة البيانات
                    var uuid = submissionResp.AcceptedDocuments?.FirstOrDefault()?.Uuid ?? Guid.NewGuid().ToString("N");
                    // The uuid above is the first accepted UUID, or a fresh GUID in N format (32
                    // hex digits) when none was accepted, so the stored row still gets a unique
                    // key. isRejected is true only for a non-empty rejected list, so a response
                    // with neither list is stored as Submitted and counted as a success.
                    bool isRejected = submissionResp.RejectedDocuments?.Any() == true;

                    // DateTimeIssued is parsed with the current culture and falls back to the
                    // current UTC time; RawJson is the signed document serialized with default
                    // options.
                    _db.Documents.Add(new StoredDocument
                    {
                        Uuid = uuid,
                        SubmissionId = submissionResp.SubmissionId ?? "",
                        InternalId = doc.InternalId,
                        DocumentType = doc.DocumentType,
                        DateTimeIssued = DateTime.TryParse(doc.DateTimeIssued, out var dt) ? dt : DateTime.UtcNow,
                        IssuerId = doc.Issuer?.Id ?? "",
                        IssuerName = doc.Issuer?.Name ?? "",
                        ReceiverId = doc.Receiver?.Id ?? "",
                        ReceiverName = doc.Receiver?.Name ?? "",
                        TotalSales = doc.TotalSalesAmount,
                        NetAmount = doc.NetAmount,
                        TotalAmount = doc.TotalAmount,
                        Status = isRejected ? "Invalid" : "Submitted",
                        RawJson = JsonSerializer.Serialize(doc)
                    });
                    // Saved after each document, so rows for documents sent earlier in the file
                    // survive a later failure; the message in the catch below relies on this.
                    await _db.SaveChangesAsync();

                    if (isRejected)
                    {
                        OnLog?.Invoke($"[WARN] تم رفض الفاتورة {doc.InternalId} من منظومة الضرائب.");
                        continue;
                    }

                    successCount++;
                }

                // Also reached when every document failed validation.
                if (successCount == 0)
                {
                    MoveToFailed(filePath, "لم يتم قبول أي فاتورة من الملف (أخطاء تحقق أو رفض من منظومة الضرائب).");
                    OnFileProcessed?.Invoke(fileName, false, "لم يتم قبول أي فاتورة من الملف.");
                    return;
                }

                // نجاح المعالجة
                MoveToProcessed(filePath);
                // Partly accepted files go to Processed too; skipped and rejected documents show
                // only in the log and in the database.
                OnLog?.Invoke($"[HOT-FOLDER-SUCCESS] تم إرسال {successCount} فاتورة بنجاح من الملف {fileName}.");
                OnFileProcessed?.Invoke(fileName, true, $"تم اعتماد وإرسال {successCount} فاتورة بنجاح.");
            }
            catch (Exception ex)
            {
                // الفواتير التي أُرسلت قبل الخطأ محفوظة، فيُنبَّه إليها حتى لا يُعاد إرسالها مع الملف
                var error = successCount > 0 ? $"{ex.Message}\nتم إرسال {successCount} فاتورة من الملف قبل الخطأ، فلا تُعد إرسالها." : ex.Message;
                // If this move itself throws, the exception reaches the Created handler, which
                // logs it and leaves the file in In.
                MoveToFailed(filePath, error);
                OnLog?.Invoke($"[HOT-FOLDER-ERROR] فشل معالجة الملف {fileName}: {error}");
                OnFileProcessed?.Invoke(fileName, false, error);
            }
        }

        /// <summary>
        /// First tries the file as one Document, accepted only when its InternalId is non-blank,
        /// then as an array of Documents. Deserialization errors are swallowed, so a JSON array
        /// fails the first attempt and succeeds on the second. A non-empty array is taken as it is,
        /// without the InternalId check. Errors reading the file are not caught here.
        /// </summary>
        private List<Document> ParseJsonInvoices(string filePath, Branch branch)
        {
            var docs = new List<Document>();
            var json = File.ReadAllText(filePath);

            try
            {
                // محاولة قراءة فاتورة مفردة
                var singleDoc = JsonSerializer.Deserialize<Document>(json);
                if (singleDoc != null && !string.IsNullOrWhiteSpace(singleDoc.InternalId))
                {
                    ApplyBranchDefaults(singleDoc, branch);
                    docs.Add(singleDoc);
                    return docs;
                }
            }
            catch { }

            try
            {
                // محاولة قراءة قائمة فواتير
                var list = JsonSerializer.Deserialize<List<Document>>(json);
                if (list != null && list.Any())
                {
                    foreach (var d in list)
                    {
                        ApplyBranchDefaults(d, branch);
                        docs.Add(d);
                    }
                    return docs;
                }
            }
            catch { }

            return docs;
        }

        private List<Document> ParseExcelInvoices(string filePath, Branch branch)
        {
            var docs = new List<Document>();

            // ClosedXML opens the workbook, and only the first worksheet is read.
            using var workbook = new XLWorkbook(filePath);
            var worksheet = workbook.Worksheets.FirstOrDefault();
            if (worksheet == null) return docs;

            // RowsUsed over the used range leaves out blank rows; the result is null when the
            // sheet has no used range.
            var rows = worksheet.RangeUsed()?.RowsUsed()?.Skip(1); // التخطي لصف العناوين

            if (rows == null) return docs;

            // Rows are grouped by invoice number. The first row of a number fixes the receiver
            // name, tax id and date, and later rows only add lines.
            var invoiceGroups = new Dictionary<string, (string Name, string Tax, DateTime Date, List<InvoiceLine> Lines)>();

            foreach (var row in rows)
            {
                // الأعمدة بناءً على نموذج برنامج التحويل الموديرن الجاهز:
                // InvoiceNumber | Date | ReceiverName | ReceiverTaxID | ItemCode | ItemName | Quantity | UnitPrice | VATRate | DiscountAmount
                var invNo = row.Cell(1).GetString().Trim();
                if (string.IsNullOrWhiteSpace(invNo)) continue; // صف فارغ

                var dateStr = row.Cell(2).GetString().Trim();
                // Parsed with the current culture; an unparsable date stays default and becomes
                // the current UTC time.
                DateTime.TryParse(dateStr, out var date);
                if (date == default) date = DateTime.UtcNow;

                var receiverName = row.Cell(3).GetString().Trim();
                var receiverTax = row.Cell(4).GetString().Trim();
                var itemCode = row.Cell(5).GetString().Trim();
                if (string.IsNullOrWhiteSpace(itemCode)) itemCode = "EG-11332766-001";
                
                var itemName = row.Cell(6).GetString().Trim();
                if (string.IsNullOrWhiteSpace(itemName)) itemName = "بند فاتورة مبيعات";

                // A missing or non-positive quantity becomes 1, and a missing price becomes 0. A
                // VAT cell that does not parse, a blank one included, gives 14, while an explicit
                // 0 stays 0. The discount defaults to 0.
                double.TryParse(row.Cell(7).GetString().Trim(), out var quantity); if (quantity <= 0) quantity = 1;
                double.TryParse(row.Cell(8).GetString().Trim(), out var unitPrice);
                if (!double.TryParse(row.Cell(9).GetString().Trim(), out var vatRate)) vatRate = 14;
                double.TryParse(row.Cell(10).GetString().Trim(), out var discount);

                // Worked example: quantity 2, price 50, discount 10 and VAT 14 give sales 100, net
                // 90, VAT 12.6 and total 102.6. The discount is an amount, and its Rate is always
                // 0.
                double salesTotal = quantity * unitPrice;
                double netTotal = salesTotal - discount;
                double vatAmount = netTotal * (vatRate / 100.0);
                double totalAmount = netTotal + vatAmount;

                var line = new InvoiceLine
                {
                    Description = itemName,
                    ItemType = "EGS",
                    ItemCode = itemCode,
                    UnitType = "EA",
                    Quantity = quantity,
                    UnitValue = new UnitValue { CurrencySold = "EGP", AmountEgp = unitPrice },
                    SalesTotal = salesTotal,
                    NetTotal = netTotal,
                    Total = totalAmount,
                    Discount = new Discount { Rate = 0, Amount = discount },
                    TaxableItems = new List<TaxableItem>
                    {
                        new TaxableItem { TaxType = "T1", SubType = "V009", Rate = vatRate, Amount = vatAmount }
                    }
                };

                if (!invoiceGroups.ContainsKey(invNo))
                {
                    invoiceGroups[invNo] = (receiverName, receiverTax, date, new List<InvoiceLine>());
                }
                invoiceGroups[invNo].Lines.Add(line);
            }

            // تجميع الفواتير
            foreach (var (invNo, info) in invoiceGroups)
            {
                // Header totals are sums over the lines, and the grand total is net plus VAT, so
                // an invoice holding only the example line totals 102.6.
                double totalSales = info.Lines.Sum(l => l.SalesTotal);
                double totalNet = info.Lines.Sum(l => l.NetTotal);
                double totalVat = info.Lines.Sum(l => l.TaxableItems?.Sum(t => t.Amount) ?? 0);
                double grandTotal = totalNet + totalVat;

                // A tax id of exactly nine characters makes the receiver type B; anything else, a
                // blank id included, gives P.
                bool isBusiness = !string.IsNullOrWhiteSpace(info.Tax) && info.Tax.Length == 9;

                // A blank tax id or name is replaced by a fixed default, and the receiver address
                // is fixed. The document type version and activity code are set here, so
                // ApplyBranchDefaults only adds the issuer.
                var doc = new Document
                {
                    InternalId = invNo,
                    DocumentType = "I",
                    DocumentTypeVersion = branch.DocumentTypeVersion ?? "1.0",
                    DateTimeIssued = info.Date.ToString("yyyy-MM-ddTHH:mm:ssZ"),
                    TaxpayerActivityCode = branch.ActivityCode ?? "4620",
                    Receiver = new Receiver
                    {
                        Id = !string.IsNullOrWhiteSpace(info.Tax) ? info.Tax : "100000000",
                        Name = !string.IsNullOrWhiteSpace(info.Name) ? info.Name : "عميل نقدي",
                        Type = isBusiness ? "B" : "P",
                        Address = new Address { Country = "EG", Governate = "Cairo", RegionCity = "Cairo", Street = "Main", BuildingNumber = "1" }
                    },
                    InvoiceLines = info.Lines,
                    TotalSalesAmount = totalSales,
                    TotalDiscountAmount = info.Lines.Sum(l => l.Discount?.Amount ?? 0),
                    NetAmount = totalNet,
                    TaxTotals = new List<TaxTotal>
                    {
                        new TaxTotal { TaxType = "T1", Amount = totalVat }
                    },
                    TotalAmount = grandTotal
                };

                // Excel documents are built without an issuer, so this call always adds the branch
                // issuer.
                ApplyBranchDefaults(doc, branch);
                docs.Add(doc);
            }

            return docs;
        }

        /// <summary>
        /// Fills only what is missing. An issuer whose Id is blank is replaced as a whole by the
        /// branch identity, with fallback address values. A blank activity code or document type
        /// version takes the branch value or a fixed default. Values already present in a JSON
        /// document are kept.
        /// </summary>
        private void ApplyBranchDefaults(Document doc, Branch branch)
        {
            if (doc.Issuer == null || string.IsNullOrWhiteSpace(doc.Issuer.Id))
            {
                doc.Issuer = new Issuer
                {
                    Id = branch.TaxNumber,
                    Name = branch.Name,
                    Type = "B",
                    Address = new Address
                    {
                        Country = branch.Country ?? "EG",
                        Governate = branch.Governate ?? "Cairo",
                        RegionCity = branch.RegionCity ?? "Cairo",
                        Street = branch.Street ?? "Main St",
                        BuildingNumber = branch.BuildingNumber ?? "1",
                        PostalCode = branch.PostalCode ?? "11511"
                    }
                };
            }

            if (string.IsNullOrWhiteSpace(doc.TaxpayerActivityCode))
            {
                doc.TaxpayerActivityCode = branch.ActivityCode ?? "4620";
            }

            if (string.IsNullOrWhiteSpace(doc.DocumentTypeVersion))
            {
                doc.DocumentTypeVersion = branch.DocumentTypeVersion ?? "1.0";
            }
        }

        private void MoveToProcessed(string filePath)
        {
            // Processed files are grouped into one subfolder per local calendar day.
            var dateStamp = DateTime.Now.ToString("yyyy-MM-dd");
            var processedDayFolder = Path.Combine(ProcessedFolder, dateStamp);
            Directory.CreateDirectory(processedDayFolder);

            var destPath = Path.Combine(processedDayFolder, Path.GetFileName(filePath));
            
            // إذا كان الملف موجوداً مسبقاً، يتم حذفه لاستبداله بالجديد
            if (File.Exists(destPath))
            {
                // A same-named file from earlier that day is deleted first, because File.Move
                // without overwrite fails when the target exists.
                File.Delete(destPath);
            }

            File.Move(filePath, destPath);
        }

        private void MoveToFailed(string filePath, string errorMessage)
        {
            var fileName = Path.GetFileName(filePath);
            // Failed is a single folder, so a later failure of a same-named file replaces both the
            // file and its .error.txt.
            var destPath = Path.Combine(FailedFolder, fileName);

            if (File.Exists(destPath)) File.Delete(destPath);
            File.Move(filePath, destPath);

            // إنشاء ملف تعريف بالخطأ
            var errorLogPath = Path.Combine(FailedFolder, fileName + ".error.txt");
            // The reason file holds the local time and the error text, written as UTF-8.
            File.WriteAllText(errorLogPath, $"تاريخ الخطأ: {DateTime.Now}\nالسبب:\n{errorMessage}", Encoding.UTF8);
        }

        /// <summary>
        /// Opens the file exclusively for reading and writing, and success needs a non-zero length.
        /// An empty file, one still being written, or any IOException, FileNotFoundException
        /// included, counts as not ready. Every failed attempt waits delayMs, the last one
        /// included, so the worst case is retries × delayMs. Other exceptions, such as access
        /// denied, propagate.
        /// </summary>
        private static async Task<bool> WaitForFileAvailableAsync(string filePath, int retries = 10, int delayMs = 500)
        {
            for (int i = 0; i < retries; i++)
            {
                try
                {
                    using var stream = File.Open(filePath, FileMode.Open, FileAccess.ReadWrite, FileShare.None);
                    if (stream.Length > 0) return true;
                }
                catch (IOException)
                {
                }
                await Task.Delay(delayMs);
            }
            return false;
        }

        public void Dispose()
        {
            // Disposal does the same as Stop.
            Stop();
        }
    }
}
