/*
 * Imports a branch's product catalogue from the tax portal into the local product table and
 * returns how many products it added or updated. It first pages in the approved code-usage
 * requests. It then opens up to ten recent documents and builds a per-item map of price, tax and
 * unit from their lines. Approved codes are upserted using that map; if no codes came back, the
 * map alone is used; if both are empty, a fixed five-item catalogue is seeded. Local products
 * outside the known codes are then removed, everything is saved in one call, and the product list
 * is refreshed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Input;
using QRCoder;
using Eta.Domain.Models;
using Eta.Domain.Enums;
using Eta.Infrastructure.Http;
using Eta.Desktop.UI;
using Microsoft.Win32;
using MediaBrush = System.Windows.Media.Brush;
using MediaColor = System.Windows.Media.Color;
using ColorConverter = System.Windows.Media.ColorConverter;
using WpfButton = System.Windows.Controls.Button;

namespace Eta.Desktop
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// The returned count includes both inserts and, in the approved-list path, updates of
        /// existing products; the fallback and seed paths count inserts only. All changes stay
        /// pending in the context until the single SaveChangesAsync near the end.
        /// </summary>
        public async Task<int> ImportCatalogFromEtaPortalAsync(Branch branch, string token, EtaEnvironment env)
        {
            var addedCount = 0;

            // 1. Fetch approved code usage requests from the portal
            List<EtaCodeItemRecord> etaCodes = new();
            // Set only after the last page arrives. A failure midway leaves the pages already read
            // in etaCodes for the upsert but keeps this false, so the removal step is skipped.
            bool etaCodesFetched = false;
            try
            {
                // Page through all approved codes: strict filtering below must see the full list
                for (int page = 1; ; page++)
                {
                    var pageCodes = await _etaApi.GetMyCodeUsageRequestsAsync(token, env, page, 100);
                    etaCodes.AddRange(pageCodes);
                    // A page shorter than 100 ends the loop, so when the last page is exactly
                    // full, one more request is made before the loop stops.
                    if (pageCodes.Count < 100) break;
                }
                etaCodesFetched = true;
            }
            catch (Exception)
            {
                // Graceful degradation
            }

            // 2. Fetch live fiscal card strings from ETA invoice_lines and item_data to populate price and true tax type
            var liveFiscalCardMap = new Dictionary<string, (double Price, string TaxType, string TaxSubType, double TaxRate, string UnitType)>();
            // Keyed by item code. The first document line seen for a code wins, and later lines
            // for the same code are skipped.
            try
            {
                // Only the first page of 25 recent documents is requested, and only the first ten
                // of those are opened.
                var recentDocs = await _etaApi.GetRecentDocumentsAsync(token, branch.DocumentTypeVersion, env, 1, 25);
                foreach (var doc in recentDocs.Take(10))
                {
                    // Each document is parsed under its own catch, so a bad or unreachable
                    // document is skipped without losing lines already collected.
                    try
                    {
                        var rawJson = await _etaApi.GetDocumentRawJsonAsync(doc.Uuid, token, branch.DocumentTypeVersion, env);
                        using var jDoc = JsonDocument.Parse(rawJson);
                        var root = jDoc.RootElement;
                        
                        JsonElement items = default;
                        bool hasItems = false;
                        // invoiceLines is preferred; itemData is read only when invoiceLines is
                        // absent or not an array.
                        if (root.TryGetProperty("invoiceLines", out items) && items.ValueKind == JsonValueKind.Array) {
                            hasItems = true;
                        } else if (root.TryGetProperty("itemData", out items) && items.ValueKind == JsonValueKind.Array) {
                            hasItems = true;
                        }

                        if (hasItems)
                        {
                            foreach (var line in items.EnumerateArray())
                            {
                                var itemCode = line.TryGetProperty("itemCode", out var ic) ? ic.GetString() : null;
                                if (string.IsNullOrWhiteSpace(itemCode) || liveFiscalCardMap.ContainsKey(itemCode)) continue;

                                double price = 0;
                                // Price comes from unitValue.amountEGP when present, else
                                // unitPrice, else stays 0; a price of 0 is later treated as
                                // unknown.
                                if (line.TryGetProperty("unitValue", out var uv) && uv.TryGetProperty("amountEGP", out var amtEgp))
                                    price = amtEgp.GetDouble();
                                else if (line.TryGetProperty("unitPrice", out var up))
                                    price = up.GetDouble();

                                var unitCode = line.TryGetProperty("unitType", out var ut) ? (ut.GetString() ?? "EA") : "EA";

                                // These defaults stay when the line has no taxable item carrying a
                                // tax type.
                                string tType = "T1";
                                string sType = "V009";
                                double rate = 14;

                                if (line.TryGetProperty("taxableItems", out var taxItems) && taxItems.ValueKind == JsonValueKind.Array)
                                {
                                    foreach (var tax in taxItems.EnumerateArray())
                                    {
                                        var tTypeVal = tax.TryGetProperty("taxType", out var tTypeProp) ? tTypeProp.GetString() : null;
                                        var sTypeVal = tax.TryGetProperty("subType", out var sTypeProp) ? sTypeProp.GetString() : null;
                                        var rateVal = tax.TryGetProperty("rate", out var rateProp) ? rateProp.GetDouble() : 0.0;

                                        // The first tax entry with a non-empty taxType decides all
                                        // three values; a missing subType becomes V009 and a
                                        // missing rate 0, e.g. {"taxType":"T4"} gives T4, V009, 0.
                                        if (!string.IsNullOrEmpty(tTypeVal))
                                        {
                                            tType = tTypeVal;
                                            sType = sTypeVal ?? "V009";
                                            rate = rateVal;
                                            break;
                                        }
                                    }
                                }

                                liveFiscalCardMap[itemCode] = (price, tType, sType, rate, unitCode);
                            }
                        }
                    }
                    catch { }
                }
            }
            catch (Exception) { }

            // Upsert valid codes from ETA list
            var productCount = _db.Products.Count();
            // The branch depends only on whether any codes were read, even if paging later failed.
            if (etaCodes.Any())
            {
                foreach (var code in etaCodes)
                {
                    if (string.IsNullOrWhiteSpace(code.ItemCode)) continue;

                    var existing = _db.Products.FirstOrDefault(p => p.ItemCode == code.ItemCode);
                    var arabicName = !string.IsNullOrWhiteSpace(code.CodeNamePrimaryLang) ? code.CodeNamePrimaryLang : code.ItemCode;
                    var englishName = code.CodeNameSecondaryLang ?? "";

                    // The portal's type name wins; otherwise a code starting with "EG" is EGS and
                    // anything else GS1, e.g. "EG-123-001" gives EGS.
                    var codeType = code.CodeTypeName ?? (code.ItemCode.StartsWith("EG") ? "EGS" : "GS1");

                    // Defaults for a new product, overridden from the live map; price keeps 100
                    // when the live price is 0.
                    var price = 100.0;
                    var taxType = "T1";
                    var taxSubType = "V009";
                    var taxRate = 14.0;
                    var unitCode = "EA";

                    if (liveFiscalCardMap.TryGetValue(code.ItemCode, out var liveData))
                    {
                        if (liveData.Price > 0) price = liveData.Price;
                        if (!string.IsNullOrEmpty(liveData.TaxType)) taxType = liveData.TaxType;
                        if (!string.IsNullOrEmpty(liveData.TaxSubType)) taxSubType = liveData.TaxSubType;
                        // The rate is copied even when it is 0, so a document showing a 0 rate
                        // replaces the default of 14.
                        taxRate = liveData.TaxRate;
                        if (!string.IsNullOrEmpty(liveData.UnitType)) unitCode = liveData.UnitType;
                    }

                    if (existing == null)
                    {
                        // productCount starts at the number of saved rows and is incremented once
                        // per insert, e.g. with 7 rows the next RowCode is PRD-008. D3 pads to
                        // three digits but does not truncate, so the 1000th row becomes PRD-1000.
                        _db.Products.Add(new Product
                        {
                            RowCode = $"PRD-{++productCount:D3}",
                            ItemCode = code.ItemCode,
                            ItemCodeType = codeType,
                            DescriptionArabic = arabicName,
                            DescriptionEnglish = englishName,
                            CodeName = arabicName,
                            CodeNameAr = arabicName,
                            ParentCodeLookupValue = code.ParentCode ?? "",
                            Price = price,
                            UnitCode = unitCode,
                            TaxType = taxType,
                            TaxSubType = taxSubType,
                            TaxRate = taxRate,
                            RegistrationTaxFlag = branch.RegistrationNumber
                        });
                        addedCount++;
                    }
                    else
                    {
                        // For an existing row the Arabic description is always overwritten and the
                        // English one only when the portal supplies it; unit, code type and parent
                        // code are left untouched.
                        existing.DescriptionArabic = arabicName;
                        if (!string.IsNullOrWhiteSpace(englishName))
                            existing.DescriptionEnglish = englishName;

                        // When the code has no live entry, liveData is the default tuple (price 0,
                        // null strings), so these checks keep the stored values. The rate needs
                        // the explicit key check because its default of 0 would otherwise pass.
                        if (liveData.Price > 0)
                            existing.Price = liveData.Price;
                        if (!string.IsNullOrEmpty(liveData.TaxType))
                            existing.TaxType = liveData.TaxType;
                        if (!string.IsNullOrEmpty(liveData.TaxSubType))
                            existing.TaxSubType = liveData.TaxSubType;
                        if (liveFiscalCardMap.ContainsKey(code.ItemCode) && liveData.TaxRate >= 0)
                            existing.TaxRate = liveData.TaxRate;
                        // Updates are counted like inserts.
                        addedCount++;
                    }
                }
            }
            // Fallback: Import codes directly from the live fiscal card string if the approval list is empty
            else if (liveFiscalCardMap.Any())
            {
                // This path only inserts new codes; products already present keep their stored
                // values.
                foreach (var kvp in liveFiscalCardMap)
                {
                    var itemCode = kvp.Key;
                    var liveData = kvp.Value;
                    
                    var existing = _db.Products.FirstOrDefault(p => p.ItemCode == itemCode);
                    if (existing == null)
                    {
                        _db.Products.Add(new Product
                        {
                            RowCode = $"PRD-{++productCount:D3}",
                            ItemCode = itemCode,
                            ItemCodeType = itemCode.StartsWith("EG") ? "EGS" : "GS1",
                            DescriptionArabic = "صنف مسجل برقم " + itemCode,
                            Price = liveData.Price > 0 ? liveData.Price : 100.0,
                            UnitCode = liveData.UnitType,
                            TaxType = liveData.TaxType,
                            TaxSubType = liveData.TaxSubType,
                            TaxRate = liveData.TaxRate,
                            RegistrationTaxFlag = branch.RegistrationNumber
                        });
                        addedCount++;
                    }
                }
            }
            else
            {
                // Seed the standard catalogue when nothing was found on the portal
                var activeRegNo = !string.IsNullOrWhiteSpace(branch.RegistrationNumber) ? branch.RegistrationNumber : "113355779";
                // The registration number falls back to a fixed value when the branch has none; it
                // feeds both the item codes and RegistrationTaxFlag.
                var seededProducts = new[]
                {
                    new Product { ItemCode = $"EG-{activeRegNo}-001", ItemCodeType = "EGS", DescriptionArabic = "أجهزة حاسب آلي وملحقاتها (EGS معتمد)", Price = 2500, UnitCode = "EA", TaxType = "T1", TaxSubType = "V009", TaxRate = 14 },
                    new Product { ItemCode = $"EG-{activeRegNo}-002", ItemCodeType = "EGS", DescriptionArabic = "خدمات استشارات ودعم فني برمجيات (EGS معتمد)", Price = 1500, UnitCode = "EA", TaxType = "T1", TaxSubType = "V009", TaxRate = 14 },
                    new Product { ItemCode = $"EG-{activeRegNo}-003", ItemCodeType = "EGS", DescriptionArabic = "سلع جدول أول - خاضعة لضريبة الجدول (T2)", Price = 800, UnitCode = "EA", TaxType = "T2", TaxSubType = "Tbl01", TaxRate = 5 },
                    new Product { ItemCode = $"EG-{activeRegNo}-004", ItemCodeType = "EGS", DescriptionArabic = "توريدات معفاة من ضريبة القيمة المضافة (قانون 67)", Price = 450, UnitCode = "EA", TaxType = "T1", TaxSubType = "V001", TaxRate = 0 },
                    new Product { ItemCode = $"EG-{activeRegNo}-005", ItemCodeType = "EGS", DescriptionArabic = "خدمات مقاولات وتوريدات تخضع لخصم أ.ت.ص (T4)", Price = 3000, UnitCode = "EA", TaxType = "T4", TaxSubType = "W001", TaxRate = 1 }
                };

                foreach (var sp in seededProducts)
                {
                    // Only missing codes are seeded, so a repeat run adds nothing and contributes
                    // 0 to the count.
                    if (_db.Products.FirstOrDefault(p => p.ItemCode == sp.ItemCode) == null)
                    {
                        // RowCode and the registration flag are set only on items that are
                        // actually added.
                        sp.RowCode = $"PRD-{++productCount:D3}";
                        sp.RegistrationTaxFlag = activeRegNo;
                        _db.Products.Add(sp);
                        addedCount++;
                    }
                }
            }

            // Strict filtering: remove any local products that are not in the approved ETA portal list (only when that list was fetched)
            var allValidCodes = new HashSet<string>(etaCodes.Select(c => c.ItemCode).Concat(liveFiscalCardMap.Keys), StringComparer.OrdinalIgnoreCase);
            // The set is the union of approved codes and live-map codes, compared
            // case-insensitively. Removal runs only after a complete fetch of the approved list
            // and when the set is non-empty. For example, a complete but empty approved list with
            // three live-map codes removes every local product except those three.
            if (etaCodesFetched && allValidCodes.Any())
            {
                // The whole table is loaded and filtered in memory, so the case-insensitive set
                // decides membership.
                var localProductsToRemove = _db.Products.ToList().Where(p => !allValidCodes.Contains(p.ItemCode)).ToList();
                if (localProductsToRemove.Any())
                {
                    _db.Products.RemoveRange(localProductsToRemove);
                }
            }

            // One save commits all inserts, updates and removals, and the list is refreshed
            // afterwards so it reflects the saved state.
            await _db.SaveChangesAsync();
            RefreshProductsList();
            return addedCount;
        }
    }
}
