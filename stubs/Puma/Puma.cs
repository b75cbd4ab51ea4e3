// Stand-in for the OCR engine Puma.NET over CuneiForm (32-bit Windows, not served), compiled into
// PumaOcrProxy: a page recognized by Debian's tesseract-ocr in the engine's language.
using System;
using System.Collections.Generic;
using FilterLibrary;

namespace Puma.Net
{
    /// <summary>The engine's language numbers.</summary>
    public enum PumaLanguage
    {
        English = 0, German = 1, French = 2, Russian = 3, Swedish = 4, Spanish = 5, Italian = 6, RussianEnglish = 7, Ukrainian = 8
    }

    public class PumaPage : IDisposable
    {
        private static readonly Dictionary<PumaLanguage, string> TesseractLanguages = new Dictionary<PumaLanguage, string>
        {
            { PumaLanguage.English, "eng" }, { PumaLanguage.German, "deu" }, { PumaLanguage.French, "fra" },
            { PumaLanguage.Russian, "rus" }, { PumaLanguage.Swedish, "swe" }, { PumaLanguage.Spanish, "spa" },
            { PumaLanguage.Italian, "ita" }, { PumaLanguage.RussianEnglish, "rus+eng" }, { PumaLanguage.Ukrainian, "ukr" }
        };

        private readonly string _imageFile;

        public PumaPage(string imageFile) { _imageFile = imageFile; }

        public PumaLanguage Language { get; set; }

        /// <summary>Keeps the spaces between words as they stand on the page.</summary>
        public bool PreserveFormatting { get; set; }

        public string RecognizeToString()
        {
            string language;
            if (!TesseractLanguages.TryGetValue(Language, out language))
                throw new NotSupportedException("Language " + (int)Language + " is not supported.");
            return FilterCode.Tesseract(_imageFile, "-l " + language + (PreserveFormatting ? " -c preserve_interword_spaces=1" : string.Empty));
        }

        public void Dispose()
        {
        }
    }
}
