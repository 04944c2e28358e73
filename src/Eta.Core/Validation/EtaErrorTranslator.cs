/*
 * Turns raw error text from the tax portal, the signing token or the local system into Arabic
 * messages for users. ExtractEtaErrorMessage pulls a JSON object out of the text, walks the known
 * response shapes and passes each gathered piece through Translate. Translate maps known codes
 * through ErrorDictionary, then tries a few keyword checks, and otherwise returns the text
 * unchanged. Any parse or shape failure falls back to translating the whole raw input.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;

namespace Eta.Core.Validation
{
    public static class EtaErrorTranslator
    {
        /// <summary>
        /// Keys are matched as substrings of the raw text, ignoring case, so a code anywhere inside
        /// a longer message counts.
        /// </summary>
        private static readonly Dictionary<string, string> ErrorDictionary = new(StringComparer.OrdinalIgnoreCase)
        {
            // DocumentSignatures Errors
            { "DS4001", "التوقيع الإلكتروني للمستند غير صالح. تأكد من توصيل فلاشة التوقيع (USB Token) وإدخال رمز PIN بشكل صحيح." },
            { "DS4002", "شهادة التوقيع الإلكتروني منتهية الصلاحية أو غير معتمدة من مصلحة الضرائب المصرية." },
            { "DS4003", "تم تعديل بيانات الفاتورة بعد التوقيع الرقمي (اختلال التسطيح الكنسي Canonicalization)." },

            // Business / Document API Errors
            { "CFPS-00100", "رقم التسجيل الضريبي للمشتري غير مسجل في منظومة مصلحة الضرائب المصرية." },
            { "CFPS-00101", "الرقم القومي للمشتري الفردي يجب أن يتكون من 14 رقماً صحيحاً عند تجاوز المعاملة 50,000 جنيه." },
            { "CFPS-00102", "رقم التسجيل الضريبي للشركة المصدرة غير مفعل لدى مصلحة الضرائب." },
            { "CFPS-00047", "كود الصنف (EGS/GS1) غير معتمد أو غير مربوط برقم تسجيل شركتكم على بوابة الضرائب." },
            { "CFPS-00048", "نوع كود الصنف غير صحيح، يجب أن يكون GS1 أو EGS ويبدأ بـ EG." },
            { "CFPS-00049", "وحدة القياس المستخدمة غير مطابقة للأكواد القياسية لمصلحة الضرائب (مثال: EA للقطعة، KGM للكيلوجرام)." },
            { "CFPS-00021", "خطأ في حسابات ضريبة القيمة المضافة (T1). القيمة المحسوبة تختلف عن مجموع بنود الفاتورة." },
            { "CFPS-00022", "قيمة الخصم تتجاوز إجمالي قيمة الصنف أو الفاتورة." },
            { "CFPS-00023", "نوع الضريبة المطبق غير مطابق للأنشطة المصرح بها للشركة." },
            { "CFPS-00010", "رقم الفاتورة الداخلي (Internal ID) تم تقديمه واعتماده مسبقاً لدى المصلحة." },
            { "CFPS-00011", "تاريخ إصدار الفاتورة قديم جداً أو في المستقبل. الحد الأقصى للإصدار بأثر رجعي هو 72 ساعة." },
            { "CFPS-00012", "لا يمكن إلغاء هذه الفاتورة نظراً لمرور المدة القانونية المسموحة للإلغاء (72 ساعة)." },

            // Token / General Errors
            { "TOKEN_NOT_FOUND", "لم يتم العثور على فلاشة التوقيع الإلكتروني (Dongle). يرجى توصيلها بمنفذ USB." },
            { "TOKEN_PIN_INVALID", "رمز PIN لفلاشة التوقيع غير صحيح. يرجى التأكد من الرمز وإعادة المحاولة." },
            { "NETWORK_ERROR", "تعذر الاتصال بخوادم مصلحة الضرائب المصرية. يرجى التحقق من اتصال الإنترنت أو حالة بوابة الضرائب." },
            { "UNAUTHORIZED", "بيانات الاعتماد (Client ID أو Client Secret) غير صحيحة أو منتهية الصلاحية." }
        };

        public static string Translate(string? rawError)
        {
            // Null, empty or whitespace-only input gets a generic message rather than an empty
            // string.
            if (string.IsNullOrWhiteSpace(rawError)) return "حدث خطأ غير محدد أثناء العملية. يرجى المحاولة لاحقاً.";

            // 1. Direct match or contains code
            foreach (var kvp in ErrorDictionary)
            {
                // The first key found in the text wins and the rest of the text is discarded. For
                // "[CFPS-00047] bad code | details", the result is the CFPS-00047 entry followed
                // by " (CFPS-00047)", and the portal's own wording and details are dropped. Text
                // holding two known codes yields only one.
                if (rawError.Contains(kvp.Key, StringComparison.OrdinalIgnoreCase))
                {
                    return $"{kvp.Value} ({kvp.Key})";
                }
            }

            // 2. Detect common SQLite / System errors
            if (rawError.Contains("no such table", StringComparison.OrdinalIgnoreCase))
            {
                // These keyword checks run only after no known code matched, so a code takes
                // precedence over them.
                return "جاري تحديث هيكل قاعدة البيانات تلقائياً، يرجى إعادة المحاولة.";
            }

            if (rawError.Contains("timeout", StringComparison.OrdinalIgnoreCase) || rawError.Contains("timed out", StringComparison.OrdinalIgnoreCase))
            {
                return "استغرقت الاستجابة من مصلحة الضرائب وقتاً أطول من المتوقع. تأكد من استقرار الإنترنت.";
            }

            // "SSL" is matched case-sensitively, while "certificate" ignores case.
            if (rawError.Contains("SSL") || rawError.Contains("certificate", StringComparison.OrdinalIgnoreCase))
            {
                return "خطأ في شهادة الأمان المشفرة أثناء الاتصال ببوابة الضرائب.";
            }

            // Unrecognised text comes back as given, untranslated.
            return rawError;
        }

        public static string ExtractEtaErrorMessage(string rawInput)
        {
            if (string.IsNullOrWhiteSpace(rawInput)) return "حدث خطأ غير محدد أثناء العملية.";

            try
            {
                string cleanString = rawInput.Trim();

                // If wrapped in wrappers like "خطأ من مصلحة الضرائب: { ... }", extract the JSON object
                int firstBrace = cleanString.IndexOf('{');
                // Taking the span from the first '{' to the last '}' strips any prefix or suffix
                // around the JSON: "Error: {...}" yields "{...}". Text with no such pair goes
                // straight to Translate of the raw input.
                int lastBrace = cleanString.LastIndexOf('}');

                if (firstBrace >= 0 && lastBrace > firstBrace)
                {
                    string jsonStr = cleanString.Substring(firstBrace, lastBrace - firstBrace + 1);

                    // Malformed JSON, a root that is not an object, or GetString on a non-string
                    // value all throw. Each ends in the catch below, which falls back to
                    // translating the raw input.
                    using var doc = JsonDocument.Parse(jsonStr);
                    var root = doc.RootElement;

                    // 1. E-Invoice Submission Structured Rejected Reasons
                    if (root.TryGetProperty("rejectedDocuments", out var rejected) && rejected.ValueKind == JsonValueKind.Array)
                    {
                        // Each rejected document with an error object contributes one entry;
                        // documents without one are skipped.
                        var translatedErrors = new List<string>();
                        foreach (var rejectedDoc in rejected.EnumerateArray())
                        {
                            string internalId = rejectedDoc.TryGetProperty("internalId", out var iId) ? iId.GetString() ?? "" : "";

                            if (rejectedDoc.TryGetProperty("error", out var rejErr))
                            {
                                string errCode = rejErr.TryGetProperty("code", out var c) ? c.GetString() ?? "" : "";
                                string errMsg = rejErr.TryGetProperty("message", out var m) ? m.GetString() ?? "" : "";

                                // The code is bracketed ahead of the message so Translate can find
                                // it: code CFPS-00010 with message "Duplicate" gives "[CFPS-00010]
                                // Duplicate".
                                string combinedRaw = !string.IsNullOrWhiteSpace(errCode) ? $"[{errCode}] {errMsg}" : errMsg;

                                // Filter/Extract specific details inside 'details' array
                                if (rejErr.TryGetProperty("details", out var details) && details.ValueKind == JsonValueKind.Array)
                                {
                                    var detailMsgs = new List<string>();
                                    foreach (var det in details.EnumerateArray())
                                    {
                                        string detMsg = det.TryGetProperty("message", out var dm) ? dm.GetString() ?? "" : "";
                                        string detTarget = det.TryGetProperty("target", out var dt) ? dt.GetString() ?? "" : "";
                                        if (!string.IsNullOrWhiteSpace(detMsg))
                                        {
                                            // Details with a blank message are left out, and a
                                            // target, when present, is appended in parentheses.
                                            detailMsgs.Add(string.IsNullOrWhiteSpace(detTarget) ? detMsg : $"{detMsg} ({detTarget})");
                                        }
                                    }

                                    if (detailMsgs.Any())
                                    {
                                        combinedRaw += " | التفاصيل: " + string.Join("; ", detailMsgs);
                                    }
                                }

                                // If the combined text holds a known code, Translate replaces all
                                // of it, details included, with the dictionary entry.
                                string translated = Translate(combinedRaw);
                                // The internal ID, when present, prefixes the entry so that
                                // several rejected invoices stay distinguishable.
                                translatedErrors.Add(!string.IsNullOrWhiteSpace(internalId) ? $"الفاتورة ({internalId}): {translated}" : translated);
                            }
                        }

                        // When no rejected entry carried an error, the checks continue with the
                        // other shapes below instead of returning.
                        if (translatedErrors.Any())
                        {
                            return string.Join("\n", translatedErrors);
                        }
                    }

                    // 2. Token ValidationResults Validation Steps
                    if (root.TryGetProperty("validationResults", out var valResults))
                    {
                        // validationSteps must be an array; otherwise this shape yields nothing.
                        if (valResults.TryGetProperty("validationSteps", out var steps) && steps.ValueKind == JsonValueKind.Array)
                        {
                            var translatedSteps = new List<string>();
                            foreach (var step in steps.EnumerateArray())
                            {
                                string stepStatus = step.TryGetProperty("status", out var stStat) ? stStat.GetString() ?? "" : "";
                                // Only steps whose status is Invalid, in any letter case, are
                                // reported, and steps without an error object add nothing.
                                if (string.Equals(stepStatus, "Invalid", StringComparison.OrdinalIgnoreCase))
                                {
                                    string stepName = step.TryGetProperty("name", out var sn) ? sn.GetString() ?? "تدقيق المصلحة" : "تدقيق المصلحة";
                                    if (step.TryGetProperty("error", out var err))
                                    {
                                        string code = err.TryGetProperty("code", out var c) ? c.GetString() ?? "" : "";
                                        string msg = err.TryGetProperty("message", out var m) ? m.GetString() ?? "" : "";
                                        // The code goes last in parentheses, as in "Signature: bad
                                        // (DS4001)", and Translate still matches DS4001 inside it.
                                        translatedSteps.Add(Translate($"{stepName}: {msg} ({code})"));
                                    }
                                }
                            }

                            if (translatedSteps.Any())
                            {
                                return string.Join("\n", translatedSteps);
                            }
                        }
                    }

                    // 3. Standard ETA Error / Message object
                    if (root.TryGetProperty("error", out var errorElem))
                    {
                        // A string error is translated as it is, and an object error is reduced to
                        // "message (code)". Any other kind falls through to the message check.
                        if (errorElem.ValueKind == JsonValueKind.String)
                        {
                            return Translate(errorElem.GetString() ?? "");
                        }
                        if (errorElem.ValueKind == JsonValueKind.Object)
                        {
                            string code = errorElem.TryGetProperty("code", out var c) ? c.GetString() ?? "" : "";
                            string msg = errorElem.TryGetProperty("message", out var m) ? m.GetString() ?? "" : "";
                            return Translate($"{msg} ({code})");
                        }
                    }

                    // This is reached only when none of the shapes above produced a result.
                    if (root.TryGetProperty("message", out var messageElem))
                    {
                        return Translate(messageElem.GetString() ?? "");
                    }
                }
            }
            catch
            {
                // JSON parse failed, fallback to Translate normally
            }

            // This is reached when the input holds no brace pair, parsing failed, or the JSON
            // matched none of the known shapes.
            return Translate(rawInput);
        }
    }
}
