// Stand-in for the PDF library that the printing service applies watermarks with (not served):
// the watermark settings and page ranges, and its helpers for matching, chaining and checking
// arguments.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;

namespace MAPILab.PDFProcessing
{
    public enum PDFWatermarkRotation { None = 0, Rotate45 = 45, Rotate90 = 90, Rotate180 = 180, Rotate270 = 270, Rotate315 = 315 }

    public class PDFFont
    {
        public string FontName { get; set; }

        public float Size { get; set; }

        public Color Color { get; set; }

        public FontStyle FontStyle { get; set; }
    }

    public class PDFWatermark
    {
        private PDFWatermark() { }

        public string Text { get; private set; }

        public byte[] Image { get; private set; }

        public PDFWatermarkRotation Rotation { get; set; }

        public float Opacity { get; set; } = 1;

        public PageRange PageRange { get; set; }

        public PDFFont TextFont { get; } = new PDFFont();

        public static PDFWatermark CreateTextWatermark(string text)
        {
            return new PDFWatermark { Text = text };
        }

        public static PDFWatermark CreateImageWatermark(byte[] image)
        {
            return new PDFWatermark { Image = image };
        }

        public override string ToString()
        {
            return string.Format("{0}, rotation {1}, opacity {2}, pages {3}, font {4} {5} #{6:X8} {7}",
                Text != null ? "text \"" + Text + "\"" : "image of " + Image.Length + " bytes", Rotation, Opacity,
                PageRange, TextFont.FontName, TextFont.Size, TextFont.Color.ToArgb(), TextFont.FontStyle);
        }
    }

    /// <summary>
    /// Pages such as "1-3,5"; empty means every page. Anything else throws FormatException.
    /// </summary>
    public class PageRange
    {
        public PageRange(string range)
        {
            var ranges = new List<Tuple<int, int>>();
            foreach (string part in (range ?? string.Empty).Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries))
            {
                string[] bounds = part.Split('-');
                int from, to;
                if (bounds.Length > 2 || !int.TryParse(bounds[0].Trim(), out from)
                    || !int.TryParse(bounds[bounds.Length - 1].Trim(), out to) || from < 1 || to < from)
                    throw new FormatException("Invalid page range: " + range);
                ranges.Add(Tuple.Create(from, to));
            }
            Ranges = ranges;
        }

        public IList<Tuple<int, int>> Ranges { get; }

        public override string ToString()
        {
            return Ranges.Count == 0 ? "all" : string.Join(",", Ranges.Select(r => r.Item1 == r.Item2 ? r.Item1.ToString() : r.Item1 + "-" + r.Item2));
        }
    }
}

namespace MAPILab.PDFProcessing.FP.Core
{
    public static class Lambda
    {
        public static Func<T, TResult> F<T, TResult>(Func<T, TResult> f)
        {
            return f;
        }
    }

    /// <summary>Checks that throw ArgumentException when they fail.</summary>
    public static class Arguments
    {
        public static string StringArgumentCheck(string value, string name)
        {
            if (string.IsNullOrEmpty(value))
                throw new ArgumentException(name + " must not be empty", name);
            return value;
        }

        public static Action<string> ArgumentCheck<T>(T value, Func<T, bool> failWhen)
        {
            return message =>
            {
                if (failWhen(value))
                    throw new ArgumentException(message);
            };
        }
    }
}

namespace MAPILab.PDFProcessing.Extensions
{
    public static class ObjectExtensions
    {
        public static T Do<T>(this T value, Action<T> action)
        {
            if (value != null)
                action(value);
            return value;
        }

        public static TResult With<T, TResult>(this T value, Func<T, TResult> evaluator)
        {
            return value != null ? evaluator(value) : default(TResult);
        }

        public static Match<T, TResult> MatchOf<T, TResult>(this T value)
        {
            return new Match<T, TResult>(value);
        }
    }

    /// <summary>
    /// The cases are tried in order; the first whose condition holds gives the result.
    /// </summary>
    public class Match<T, TResult>
    {
        private readonly T _value;
        private readonly List<Tuple<Func<T, bool>, Func<T, TResult>>> _cases = new List<Tuple<Func<T, bool>, Func<T, TResult>>>();

        internal Match(T value) { _value = value; }

        public MatchCase Case(Func<T, bool> condition)
        {
            return new MatchCase(this, condition);
        }

        public TResult ProcessMatch()
        {
            var match = _cases.FirstOrDefault(c => c.Item1(_value))
                ?? throw new InvalidOperationException("No case matches " + _value);
            return match.Item2(_value);
        }

        public class MatchCase
        {
            private readonly Match<T, TResult> _match;
            private readonly Func<T, bool> _condition;

            internal MatchCase(Match<T, TResult> match, Func<T, bool> condition)
            {
                _match = match;
                _condition = condition;
            }

            public Match<T, TResult> Invoke(Func<T, TResult> result)
            {
                _match._cases.Add(Tuple.Create(_condition, result));
                return _match;
            }
        }
    }
}
