using System;
using System.Collections.Generic;

namespace Eta.Desktop.Services.Printing
{
    /// <summary>
    /// تفقيط المبالغ: تحويل المبلغ إلى كلمات عربية بالجنيه المصري والقروش
    /// مثال: 1250.5 → "ألف ومائتان وخمسون جنيهاً مصرياً و50 قرشاً"
    /// </summary>
    public static class ArabicNumberToWords
    {
        private static readonly string[] Ones =
        {
            "", "واحد", "اثنان", "ثلاثة", "أربعة", "خمسة", "ستة", "سبعة", "ثمانية", "تسعة",
            "عشرة", "أحد عشر", "اثنا عشر", "ثلاثة عشر", "أربعة عشر", "خمسة عشر",
            "ستة عشر", "سبعة عشر", "ثمانية عشر", "تسعة عشر"
        };

        private static readonly string[] Tens =
        {
            "", "", "عشرون", "ثلاثون", "أربعون", "خمسون", "ستون", "سبعون", "ثمانون", "تسعون"
        };

        private static readonly string[] Hundreds =
        {
            "", "مائة", "مائتان", "ثلاثمائة", "أربعمائة", "خمسمائة", "ستمائة", "سبعمائة", "ثمانمائة", "تسعمائة"
        };

        // (مفرد مجرور، مثنى، جمع، مفرد منصوب)
        private static readonly (string One, string Two, string Plural, string Accusative)[] Scales =
        {
            ("ألف", "ألفان", "آلاف", "ألفاً"),
            ("مليون", "مليونان", "ملايين", "مليوناً"),
            ("مليار", "ملياران", "مليارات", "ملياراً")
        };

        /// <summary>
        /// Rounding in decimal first means the cast to double starts from a two-place value:
        /// 1250.505m becomes 1250.51.
        /// </summary>
        public static string ToArabicWords(decimal amount) => ToArabicWords((double)Math.Round(amount, 2, MidpointRounding.AwayFromZero));

        public static string ToArabicWords(double amount)
        {
            bool negative = amount < 0;
            amount = Math.Round(Math.Abs(amount), 2, MidpointRounding.AwayFromZero);
            long pounds = (long)Math.Floor(amount);
            int piasters = (int)Math.Round((amount - pounds) * 100, MidpointRounding.AwayFromZero);
            // If rounding the fraction ever yields 100, one pound is carried so piasters stay
            // within 0–99.
            if (piasters >= 100) { pounds++; piasters -= 100; }

            string result;
            // With zero pounds and some piasters the pound part stays empty, so only the piasters
            // are written; 0.5 gives "50 قرشاً".
            if (pounds == 0)
                result = piasters > 0 ? "" : "صفر جنيه مصري";
            else if (pounds == 1)
                result = "جنيه مصري واحد";
            else if (pounds == 2)
                result = "جنيهان مصريان";
            else
                result = NumberToWords(pounds) + " " + PoundNoun(pounds);

            if (piasters > 0)
            {
                // Counts 3–10 take the plural noun; every other count takes the singular
                // accusative.
                string piasterNoun = piasters >= 3 && piasters <= 10 ? "قروش" : "قرشاً";
                result = string.IsNullOrEmpty(result) ? $"{piasters} {piasterNoun}" : $"{result} و{piasters} {piasterNoun}";
            }

            return negative ? "سالب " + result : result;
        }

        private static string PoundNoun(long n)
        {
            long lastTwo = n % 100;
            if (lastTwo >= 3 && lastTwo <= 10) return "جنيهات مصرية";
            if (lastTwo >= 1) return "جنيهاً مصرياً";
            return "جنيه مصري";
        }

        /// <summary>العدد الصحيح بالكلمات العربية (حتى مئات المليارات)</summary>
        public static string NumberToWords(long n)
        {
            if (n == 0) return "صفر";
            if (n < 0) return "سالب " + NumberToWords(-n);

            var parts = new List<string>();
            long[] scaleValues = { 1_000_000_000L, 1_000_000L, 1_000L };
            for (int i = 0; i < scaleValues.Length; i++)
            {
                long count = n / scaleValues[i];
                n %= scaleValues[i];
                if (count == 0) continue;
                // scaleValues runs largest first while Scales runs smallest first, hence the
                // reversed index: i = 0 (billions) reads Scales[2].
                var scale = Scales[scaleValues.Length - 1 - i];
                if (count == 1) parts.Add(scale.One);
                else if (count == 2) parts.Add(scale.Two);
                else if (count >= 3 && count <= 10) parts.Add(BelowThousand((int)count) + " " + scale.Plural);
                else
                {
                    long lastTwo = count % 100;
                    // Counts of 11 or more take the accusative noun only when a lower part
                    // follows. For example, 15,000 leaves n = 0 and keeps the plain singular.
                    parts.Add(NumberToWords(count) + " " + (lastTwo >= 11 && n > 0 ? scale.Accusative : scale.One));
                }
            }
            if (n > 0) parts.Add(BelowThousand((int)n));

            return string.Join(" و", parts);
        }

        /// <summary>
        /// Expects 1–999. Callers pass only remainders below 1,000 and scale counts of 3–10.
        /// </summary>
        private static string BelowThousand(int n)
        {
            var parts = new List<string>();
            if (n >= 100)
            {
                parts.Add(Hundreds[n / 100]);
                n %= 100;
            }
            if (n > 0)
            {
                // Units come before tens, so 25 gives Ones[5] + " و" + Tens[2].
                if (n < 20) parts.Add(Ones[n]);
                else if (n % 10 == 0) parts.Add(Tens[n / 10]);
                else parts.Add(Ones[n % 10] + " و" + Tens[n / 10]);
            }
            return string.Join(" و", parts);
        }
    }
}
