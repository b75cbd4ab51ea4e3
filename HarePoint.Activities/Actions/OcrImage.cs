using System;
using System.CodeDom.Compiler;
using System.Drawing;
using System.Workflow.Activities;
using System.Workflow.ComponentModel;
using System.Workflow.ComponentModel.Compiler;
using System.ComponentModel;
using System.ComponentModel.Design;
using Microsoft.SharePoint;
using Microsoft.SharePoint.WorkflowActions;
using System.Diagnostics;
using System.IO;
using FreeImageAPI;
using System.Text;
using FilterLibrary;
using HarePoint.Activities.Shared;

namespace HarePoint.Activities.Actions
{
    [ToolboxBitmap(typeof(resfinder), "HarePoint.Activities.Images.OcrImage.bmp")]
    public class OcrImage: ActivityBase
    {
        public static DependencyProperty __ContextProperty = DependencyProperty.Register("__Context", typeof(WorkflowContext), typeof(OcrImage));
        [ValidationOption(ValidationOption.Required)]
        [Browsable(true), DesignerSerializationVisibility(DesignerSerializationVisibility.Visible), Description("Current SharePoint Site")]
        public WorkflowContext __Context
        {
            get
            {
                return ((WorkflowContext)(base.GetValue(OcrImage.__ContextProperty)));
            }
            set
            {
                base.SetValue(OcrImage.__ContextProperty, value);
            }
        }

        public static readonly DependencyProperty UrlProperty = DependencyProperty.Register("Url", typeof(string), typeof(OcrImage));
        [ValidationOption(ValidationOption.Required)]
        [Browsable(true), DesignerSerializationVisibility(DesignerSerializationVisibility.Visible), Description("")]
        public string Url
        {
            get
            {
                return ((string)(base.GetValue(OcrImage.UrlProperty)));
            }
            set
            {
                base.SetValue(OcrImage.UrlProperty, value);
            }
        }

        public static readonly DependencyProperty OutputVariableProperty = DependencyProperty.Register("OutputVariable", typeof(string), typeof(OcrImage));
        [ValidationOption(ValidationOption.Required)]
        [Browsable(true), DesignerSerializationVisibility(DesignerSerializationVisibility.Visible), Description("")]
        public string OutputVariable
        {
            get
            {
                return ((string)(base.GetValue(OcrImage.OutputVariableProperty)));
            }
            set
            {
                base.SetValue(OcrImage.OutputVariableProperty, value);
            }
        }

        public OcrImage()
        {
            InitializeComponent();
        }

        protected override ActivityExecutionStatus Execute(ActivityExecutionContext executionContext)
        {
            try
            {
                ExecutionContext = executionContext;
                if (string.IsNullOrEmpty(this.Url))
                {
                    this.Url = this.__Context.CurrentItemUrl;
                }
                using (SPSite site = new SPSite(this.__Context.Site.ID))
                using (SPWeb web = site.OpenWeb(this.__Context.Web.ID))
                {
                    SPFile file = web.GetFile(this.Url);
                    if (!file.Exists)
                    {
                        this.LogError("File not found: " + this.Url);
                        return ActivityExecutionStatus.Faulting;
                    }

                    if (!file.CanOpenFile(true))
                    {
                        this.LogError("Cannot open file: " + this.Url);
                        return ActivityExecutionStatus.Faulting;
                    }

                    var fileExtension = Path.GetExtension(file.Name);
                    if (string.IsNullOrEmpty(fileExtension) || (!fileExtension.Equals(".tiff", StringComparison.CurrentCultureIgnoreCase) && !fileExtension.Equals(".tif", StringComparison.CurrentCultureIgnoreCase)))
                    {
                        this.LogError("Unsupported file format. TIFF IFilter supports files with extensions .tif/.tiff only.");
                        return ActivityExecutionStatus.Faulting;
                    }

                    string tifffilepath = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + fileExtension);
                    try
                    {
                        using (Stream stream = file.OpenBinaryStreamLocked())
                        {
                            if (stream.CanSeek)
                            {
                                FREE_IMAGE_FORMAT fileformat = ImageActivityBase.GetImageFormat(stream);
                                if (fileformat != FREE_IMAGE_FORMAT.FIF_TIFF)
                                {
                                    this.LogError("Unsupported file format. TIFF IFilter supports files with extensions .tif/.tiff only.");
                                    return ActivityExecutionStatus.Faulting;
                                }
                                else
                                {
                                    stream.Seek(0, SeekOrigin.Begin);
                                }
                            }

                            using (BinaryReader reader = new BinaryReader(stream))
                            {
                                File.WriteAllBytes(tifffilepath, reader.ReadBytes((int)stream.Length));
                            }
                        }

                        FilterCode ifilter = new FilterCode();
                        StringBuilder sb = new StringBuilder();
                        ifilter.GetTextFromDocument(tifffilepath, ref sb);

                        this.OutputVariable = sb.ToString();
                        this.LogComment("The image was processed successfully.");
                    }
                    finally
                    {
                        try
                        {
                            File.Delete(tifffilepath);
                        }
                        catch
                        {

                        }
                    }
                }
            }
            catch (Exception ex)
            {
                LogError(ex.Message);
                return ActivityExecutionStatus.Faulting;
            }
            finally
            {
                ExecutionContext = null;
            }
            return ActivityExecutionStatus.Closed;
        }

        [GeneratedCode("", "")]
        [DebuggerNonUserCode()]
        private void InitializeComponent()
        {
            this.Name = "OcrImage";
        }
    }
}
