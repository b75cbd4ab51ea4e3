/*
 * A workflow activity that prints nothing itself and instead describes a PDF watermark, text or
 * image, for a printing activity in the same workflow. Its Execute only closes; its effect comes
 * when a printing activity's scan calls ValidateArguments and then InitPrintOptions on it.
 * ValidateArguments checks every property, and InitPrintOptions builds a PDFWatermark from them
 * and stores it in the shared options, fetching the image bytes from SharePoint or over HTTP when
 * no text is given.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Net;
using System.Workflow.ComponentModel;
using MAPILab.PDFProcessing;
using MAPILab.PDFProcessing.Extensions;
using MAPILab.PDFProcessing.FP.Core;
using Microsoft.SharePoint;
using PrintingServiceApplication;
using System.Linq;
using System.Workflow.ComponentModel.Compiler;
using Microsoft.SharePoint.Workflow;
using Microsoft.SharePoint.WorkflowActions;

namespace PrintingActivities
{
    [ToolboxBitmap(typeof(Resfinder), "PrintingActivities.Images.SetPdfWatermarkOptions.bmp")]
    public class SetPdfWatermarkOptions : PrintingActivityBase
    {
        public static DependencyProperty __ContextProperty = DependencyProperty.Register("__Context", typeof(WorkflowContext), typeof(SetPdfWatermarkOptions));
        public static readonly DependencyProperty TextProperty = DependencyProperty.Register("Text", typeof(string), typeof(SetPdfWatermarkOptions));
        public static readonly DependencyProperty ImageUrlProperty = DependencyProperty.Register("ImageUrl", typeof(string), typeof(SetPdfWatermarkOptions));
        /// <summary>
        /// Rotation and FontStyle hold enum values as ints; ValidateArguments accepts only values
        /// the enums define, and InitPrintOptions casts them back.
        /// </summary>
        public static readonly DependencyProperty RotationProperty = DependencyProperty.Register("Rotation", typeof(int), typeof(SetPdfWatermarkOptions));
        public static readonly DependencyProperty OpacityProperty = DependencyProperty.Register("Opacity", typeof(int), typeof(SetPdfWatermarkOptions));
        public static readonly DependencyProperty PageRangeProperty = DependencyProperty.Register("PageRange", typeof(string), typeof(SetPdfWatermarkOptions));
        public static readonly DependencyProperty FontNameProperty = DependencyProperty.Register("FontName", typeof(string), typeof(SetPdfWatermarkOptions));
        public static readonly DependencyProperty FontSizeProperty = DependencyProperty.Register("FontSize", typeof(int), typeof(SetPdfWatermarkOptions));
        public static readonly DependencyProperty FontColorProperty = DependencyProperty.Register("FontColor", typeof(string), typeof(SetPdfWatermarkOptions));
        public static readonly DependencyProperty FontStyleProperty = DependencyProperty.Register("FontStyle", typeof(int), typeof(SetPdfWatermarkOptions));

        [ValidationOption(ValidationOption.Required)]
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
        [Description("Current SharePoint Site")]
        [Browsable(true)]
        public WorkflowContext __Context
        {
            get { return ((WorkflowContext)(base.GetValue(__ContextProperty))); }
            set { base.SetValue(__ContextProperty, value); }
        }

        [ValidationOption(ValidationOption.Required)]
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
        [Description("Watermark text")]
        [Browsable(true)]
        public string Text
        {
            get { return ((string)(base.GetValue(TextProperty))); }
            set { base.SetValue(TextProperty, value); }
        }

        [ValidationOption(ValidationOption.Required)]
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
        [Description("Url of watermark image")]
        [Browsable(true)]
        public string ImageUrl
        {
            get { return ((string)(base.GetValue(ImageUrlProperty))); }
            set { base.SetValue(ImageUrlProperty, value); }
        }

        [ValidationOption(ValidationOption.Required)]
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
        [Description("Watermark rotation")]
        [Browsable(true)]
        public int Rotation
        {
            get { return ((int)(base.GetValue(RotationProperty))); }
            set { base.SetValue(RotationProperty, value); }
        }

        [ValidationOption(ValidationOption.Required)]
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
        [Description("Watermark opacity")]
        [Browsable(true)]
        public int Opacity
        {
            get { return ((int)(base.GetValue(OpacityProperty))); }
            set { base.SetValue(OpacityProperty, value); }
        }

        [ValidationOption(ValidationOption.Required)]
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
        [Description("Range of pages on which watermark applies")]
        [Browsable(true)]
        public string PageRange
        {
            get { return ((string)(base.GetValue(PageRangeProperty))); }
            set { base.SetValue(PageRangeProperty, value); }
        }

        [ValidationOption(ValidationOption.Required)]
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
        [Description("Watermark font name")]
        [Browsable(true)]
        public string FontName
        {
            get { return ((string)(base.GetValue(FontNameProperty))); }
            set { base.SetValue(FontNameProperty, value); }
        }

        [ValidationOption(ValidationOption.Required)]
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
        [Description("Watermark font size")]
        [Browsable(true)]
        public int FontSize
        {
            get { return ((int)(base.GetValue(FontSizeProperty))); }
            set { base.SetValue(FontSizeProperty, value); }
        }

        [ValidationOption(ValidationOption.Required)]
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
        [Description("Watermark font color value in hexadecimal ARGB format")]
        [Browsable(true)]
        public string FontColor
        {
            get { return ((string)(base.GetValue(FontColorProperty))); }
            set { base.SetValue(FontColorProperty, value); }
        }

        [ValidationOption(ValidationOption.Required)]
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
        [Description("Watermark font style")]
        [Browsable(true)]
        public int FontStyle
        {
            get { return ((int)(base.GetValue(FontStyleProperty))); }
            set { base.SetValue(FontStyleProperty, value); }
        }

        /// <summary>
        /// ExecutionContext is stored but there is nothing to do at this point; the watermark is
        /// built only during a printing activity's scan.
        /// </summary>
        protected override ActivityExecutionStatus Execute(ActivityExecutionContext executionContext)
        {
            ExecutionContext = executionContext;
            return ActivityExecutionStatus.Closed;
        }

        /// <summary>
        /// The cases are checked in order. If both Text and ImageUrl are empty the call fails. If
        /// Text is set the watermark is text, whether ImageUrl is set or not. If only Text is empty
        /// the watermark is an image, and its URL must parse as an absolute Uri.
        /// </summary>
        protected override void ValidateArguments()
        {
            // The match yields an Action, which the trailing () runs, so a failing case throws
            // from there.
            Tuple.Create(Text, ImageUrl).MatchOf<Tuple<string, string>, Action>()
                .Case(t => string.IsNullOrEmpty(t.Item1) && string.IsNullOrEmpty(t.Item2)).Invoke(_ => () =>
                {
                    throw new ArgumentException("You must set one of this parameters - Text or ImageUrl");
                })
                .Case(t => !string.IsNullOrEmpty(t.Item1)).Invoke(t => () =>
                {
                    Arguments.StringArgumentCheck(t.Item1, "Text");
                })
                .Case(t => string.IsNullOrEmpty(t.Item1)).Invoke(t => () =>
                {
                    Arguments.StringArgumentCheck(t.Item2, "ImageUrl").With(x => new Uri(x));
                })
                .ProcessMatch()();


            // Enum.IsDefined with an int checks the numeric value against the named members of
            // PDFWatermarkRotation.
            Arguments.ArgumentCheck(Rotation, e => !Enum.IsDefined(typeof(PDFWatermarkRotation), e))("Invalid value of Rotation parameter");

            // Accepted opacity is 0 to 100 inclusive; InitPrintOptions later divides it by 100.
            Arguments.ArgumentCheck(Opacity, x => x < 0 || x > 100)("Opacity parameter value must be more or equal than zero and less or equal than one hundred percents.");

            Arguments.StringArgumentCheck(PageRange, "PageRange").Do(x =>
            {
                try
                {
                    // Only a FormatException from the PageRange constructor is turned into
                    // ArgumentException; any other exception passes through unchanged.
                    new PageRange(x);
                }
                catch (FormatException)
                {
                    throw new ArgumentException("PageRange has invalid format");
                }
            });

            Arguments.StringArgumentCheck(FontName, "FontName");

            Arguments.ArgumentCheck(FontSize, x => x <= 0)("FontSize must be greater than zero");

            Arguments.StringArgumentCheck(FontColor, "FontColor").Do(x =>
            {
                try
                {
                    // FontColor is read as hexadecimal ARGB. For example, "FF0000FF" parses to
                    // -16776961, which is opaque blue. A value with more than 8 digits raises
                    // OverflowException, which is turned into the same ArgumentException.
                    Int32.Parse(x, System.Globalization.NumberStyles.AllowHexSpecifier, System.Globalization.CultureInfo.InvariantCulture);
                }
                catch (Exception e) when (e is FormatException || e is OverflowException)
                {
                    throw new ArgumentException("FontColor has invalid format.");
                }
            });

            // Inside this class FontStyle names the property, so the enum is written with its
            // namespace. Enum.IsDefined accepts only single named values: 1 (Bold) passes, while
            // 3, which would be Bold and Italic together, is not a named member and is rejected.
            Arguments.ArgumentCheck(FontStyle, e => !Enum.IsDefined(typeof(System.Drawing.FontStyle), e))("Invalid value of FontStyle parameter");
        }

        protected override void InitPrintOptions(ref PrintingServiceApplication.PrintingOptions options)
        {
            // The scan runs ValidateArguments on this activity just before this call, so the
            // parses below have already been checked. Null options mean no earlier activity
            // created them, so defaults are fetched through DocumentUrl.
            if (options == null)
                options = GetDefaultPrintingOptions();

            // Gets the watermark image bytes: first as a file in a SharePoint site, then, if that
            // fails, as a plain HTTP or HTTPS download.
            Func<string, byte[]> getImage = Lambda.F((string url) =>
            {
                ULS.Information(ULS.LogCategory.Monitoring, "Obtaining watermark image");
                Func<Stream, byte[]> readBytes = Lambda.F((Stream s) =>
                 {
                     using (MemoryStream outs = new MemoryStream())
                     {
                         // Copies the stream in 64 KB chunks until Read returns 0, so a stream of
                         // unknown length is read whole.
                         byte[] buffer = new byte[65536];
                         int rb;
                         while ((rb = s.Read(buffer, 0, buffer.Length)) > 0)
                             outs.Write(buffer, 0, rb);
                         return outs.ToArray();
                     }
                 });

                ULS.Information(ULS.LogCategory.Monitoring, "Trying to get as SPFile");
                // Any failure here, such as a URL outside any site or a missing file, is logged
                // and the HTTP attempt follows.
                try
                {
                    using (SPSite site = new SPSite(url))
                    {
                        // SPSite(url) finds the site collection that contains the URL and
                        // OpenWeb() with no arguments opens the web the URL points into, so
                        // GetFile can resolve the file from its full URL.
                        using (SPWeb web = site.OpenWeb())
                        {
                            SPFile file = web.GetFile(url);
                            using (Stream stream = file.OpenBinaryStream())
                                return readBytes(stream);
                        }
                    }
                }
                catch (Exception e)
                {
                    ULS.Error(ULS.LogCategory.Monitoring, e);
                }
                ULS.Information(ULS.LogCategory.Monitoring, "Trying to get as Http stream");
                Uri imageUri = new Uri(url);
                // The fallback is limited to http and https; a file or ftp URL is rejected with
                // ArgumentException.
                if (imageUri.Scheme != Uri.UriSchemeHttp && imageUri.Scheme != Uri.UriSchemeHttps)
                    throw new ArgumentException("ImageUrl must be an http or https URL");
                // DownloadData returns the whole response body, which is used as the image bytes.
                using (WebClient wc = new WebClient())
                    return wc.DownloadData(imageUri);
            });

            // Same order as in ValidateArguments: text wins whenever Text is set. The image branch
            // is a lambda, so getImage runs only when that case is chosen.
            options.PDFPrintSettings.PDFWatermark = Tuple.Create(Text, ImageUrl).MatchOf<Tuple<string, string>, PDFWatermark>()
                .Case(t => !string.IsNullOrEmpty(t.Item1)).Invoke(_ => PDFWatermark.CreateTextWatermark(Text))
                .Case(t => string.IsNullOrEmpty(t.Item1)).Invoke(_ => PDFWatermark.CreateImageWatermark(getImage(ImageUrl)))
                .ProcessMatch().Do(w =>
            {
                // The settings below apply to either kind of watermark, so font settings are also
                // written for an image watermark.
                w.Rotation = (PDFWatermarkRotation)Rotation;
                // Opacity becomes a fraction: 40 gives 0.4. The cast to float comes before the
                // division, since integer division would make 40 / 100 equal 0.
                w.Opacity = (float)Opacity / 100;
                w.PageRange = new PageRange(PageRange);
                w.TextFont.FontName = FontName;
                w.TextFont.Size = FontSize;
                // The hex string is read as a signed ARGB int: "80FF0000" gives -2130771968, which
                // Color.FromArgb turns into red with alpha 128.
                w.TextFont.Color = Color.FromArgb(Int32.Parse(FontColor, System.Globalization.NumberStyles.AllowHexSpecifier, System.Globalization.CultureInfo.InvariantCulture));
                w.TextFont.FontStyle = (System.Drawing.FontStyle)FontStyle;
            });
        }

    }

}
