using System.Linq;
using Common.Model;

namespace StandardHelper.Helper
{
    /// <summary>
    /// Reads scale barcodes through a scale mask: one mask character per barcode digit, where a digit
    /// must match, G is the scale group, P the PLU, I the price in cents and C the check digit (not checked).
    /// </summary>
    public static class PluHelper
    {
        public static BarcodeParseResult ParseBarcodeOnBag(string barcode, BalanceModel balance)
        {
            var result = new BarcodeParseResult { Result = isDigits(barcode) };
            if (result.Result && ReadMask(balance.MaskOnBag, barcode, out _, out var plu, out var price))
            {
                result.IsPlu = true;
                result.Plu = plu;
                result.Price = price;
            }

            return result;
        }

        /// <summary>The stored mask trimmed, in upper case and without spaces; null when blank.</summary>
        public static string NormalizeMask(string mask) =>
            string.IsNullOrWhiteSpace(mask) ? null : mask.Replace(" ", "").Trim().ToUpperInvariant();

        /// <summary>True when the code fits the mask and the mask has a PLU; group and price are 0 and null where the mask has none.</summary>
        public static bool ReadMask(string mask, string code, out int group, out int plu, out int? price)
        {
            group = 0;
            plu = 0;
            price = null;
            mask = NormalizeMask(mask);
            if (mask == null || !isDigits(code) || mask.Length != code.Length || mask.IndexOf('P') < 0) return false;

            string g = "", p = "", i = "";
            for (var k = 0; k < mask.Length; k++)
            {
                switch (mask[k])
                {
                    case 'G': g += code[k]; break;
                    case 'P': p += code[k]; break;
                    case 'I': i += code[k]; break;
                    case 'C': break;
                    default:
                        if (mask[k] != code[k]) return false;
                        break;
                }
            }

            group = g.Length > 0 ? int.Parse(g) : 0;
            plu = int.Parse(p);
            price = i.Length > 0 ? int.Parse(i) : (int?)null;
            return true;
        }

        private static bool isDigits(string code) => !string.IsNullOrEmpty(code) && code.All(c => c >= '0' && c <= '9');
    }
}
