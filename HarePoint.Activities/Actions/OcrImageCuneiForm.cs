using System;
using System.CodeDom.Compiler;
using System.Collections.Generic;
using System.Drawing;
using System.Workflow.Activities;
using System.Workflow.ComponentModel;
using System.Workflow.ComponentModel.Compiler;
using System.ComponentModel;
using System.ComponentModel.Design;
using Microsoft.SharePoint;
using Microsoft.SharePoint.WorkflowActions;
using System.Data;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.ServiceModel;
using HarePoint.Activities.Shared;
using FenmeBex.Activities.Shared;
using System.Security.Principal;
using System.Threading;
using System.Xml;
using System.Reflection;
using System.Security.Cryptography;
using System.Security.AccessControl;

namespace HarePoint.Activities.Actions
{

    [ToolboxBitmap(typeof(resfinder), "HarePoint.Activities.Images.OcrImageCuneiForm.bmp")]
    public class OcrImageCuneiForm : ActivityBase
    {
        public static DependencyProperty __ContextProperty = DependencyProperty.Register("__Context", typeof(WorkflowContext), typeof(OcrImageCuneiForm));
        [ValidationOption(ValidationOption.Required)]
        [Browsable(true), DesignerSerializationVisibility(DesignerSerializationVisibility.Visible), Description("Current SharePoint Site")]
        public WorkflowContext __Context
        {
            get
            {
                return ((WorkflowContext)(base.GetValue(OcrImageCuneiForm.__ContextProperty)));
            }
            set
            {
                base.SetValue(OcrImageCuneiForm.__ContextProperty, value);
            }
        }

        public static readonly DependencyProperty UrlProperty = DependencyProperty.Register("Url", typeof(string), typeof(OcrImageCuneiForm));
        [ValidationOption(ValidationOption.Required)]
        [Browsable(true), DesignerSerializationVisibility(DesignerSerializationVisibility.Visible), Description("")]
        public string Url
        {
            get
            {
                return ((string)(base.GetValue(OcrImageCuneiForm.UrlProperty)));
            }
            set
            {
                base.SetValue(OcrImageCuneiForm.UrlProperty, value);
            }
        }

        public static readonly DependencyProperty DocumentTypeProperty = DependencyProperty.Register("DocumentType", typeof(int), typeof(OcrImageCuneiForm));
        [ValidationOption(ValidationOption.Required)]
        [Browsable(true), DesignerSerializationVisibility(DesignerSerializationVisibility.Visible), Description("")]
        public int DocumentType
        {
            get
            {
                return ((int)(base.GetValue(OcrImageCuneiForm.DocumentTypeProperty)));
            }
            set
            {
                base.SetValue(OcrImageCuneiForm.DocumentTypeProperty, value);
            }
        }

        public static readonly DependencyProperty OutputVariableProperty = DependencyProperty.Register("OutputVariable", typeof(string), typeof(OcrImageCuneiForm));
        [ValidationOption(ValidationOption.Required)]
        [Browsable(true), DesignerSerializationVisibility(DesignerSerializationVisibility.Visible), Description("")]
        public string OutputVariable
        {
            get
            {
                return ((string)(base.GetValue(OcrImageCuneiForm.OutputVariableProperty)));
            }
            set
            {
                base.SetValue(OcrImageCuneiForm.OutputVariableProperty, value);
            }
        }

        public static readonly DependencyProperty LanguageProperty = DependencyProperty.Register("Language", typeof(int), typeof(OcrImageCuneiForm));
        [ValidationOption(ValidationOption.Required)]
        [Browsable(true), DesignerSerializationVisibility(DesignerSerializationVisibility.Visible), Description("")]
        public int Language
        {
            get
            {
                return ((int)(base.GetValue(OcrImageCuneiForm.LanguageProperty)));
            }
            set
            {
                base.SetValue(OcrImageCuneiForm.LanguageProperty, value);
            }
        }

        public static readonly DependencyProperty KeepFormattingProperty = DependencyProperty.Register("KeepFormatting", typeof(int), typeof(OcrImageCuneiForm));
        [ValidationOption(ValidationOption.Required)]
        [Browsable(true), DesignerSerializationVisibility(DesignerSerializationVisibility.Visible), Description("")]
        public int KeepFormatting
        {
            get
            {
                return ((int)(base.GetValue(OcrImageCuneiForm.KeepFormattingProperty)));
            }
            set
            {
                base.SetValue(OcrImageCuneiForm.KeepFormattingProperty, value);
            }
        }

        public static readonly DependencyProperty DetectPicturesProperty = DependencyProperty.Register("DetectPictures", typeof(int), typeof(OcrImageCuneiForm));
        [ValidationOption(ValidationOption.Required)]
        [Browsable(true), DesignerSerializationVisibility(DesignerSerializationVisibility.Visible), Description("")]
        public int DetectPictures
        {
            get
            {
                return ((int)(base.GetValue(OcrImageCuneiForm.DetectPicturesProperty)));
            }
            set
            {
                base.SetValue(OcrImageCuneiForm.DetectPicturesProperty, value);
            }
        }

        public static readonly DependencyProperty DetectTablesProperty = DependencyProperty.Register("DetectTables", typeof(int), typeof(OcrImageCuneiForm));
        [ValidationOption(ValidationOption.Required)]
        [Browsable(true), DesignerSerializationVisibility(DesignerSerializationVisibility.Visible), Description("")]
        public int DetectTables
        {
            get
            {
                return ((int)(base.GetValue(OcrImageCuneiForm.DetectTablesProperty)));
            }
            set
            {
                base.SetValue(OcrImageCuneiForm.DetectTablesProperty, value);
            }
        }

        protected bool IsKeepFormatting
        {
            get
            {
                return this.KeepFormatting != 0;
            }
        }

        protected bool IsDetectPictures
        {
            get
            {
                return this.DetectPictures != 0;
            }
        }

        protected bool IsDetectTables
        {
            get
            {
                return this.DetectTables != 0;
            }
        }

        public OcrImageCuneiForm()
        {
            InitializeComponent();
        }

        protected override ActivityExecutionStatus Execute(ActivityExecutionContext executionContext)
        {
            try
            {
                ExecutionContext = executionContext;
                return ExecuteInternal(executionContext);
            }
            finally
            {
                ExecutionContext = null;
            }
        }

        protected ActivityExecutionStatus ExecuteInternal(ActivityExecutionContext executionContext)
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

                    if (file.Length > OcrPumaConstans.MaxFileSize)
                    {
                        this.LogError(string.Format("File size exeeds the limit. Files more than {0} MB are not supported. ", 150) + this.Url);
                        return ActivityExecutionStatus.Faulting;
                    }

                    byte[] bytes = file.OpenBinaryLocked();
                    using (MemoryStream memoryStream = new MemoryStream(bytes))
                    {
                        if (memoryStream.CanSeek)
                        {
                            if (!ImageActivityBase.IsFileFormatSupported(memoryStream))
                            {
                                this.LogError("Images of these format are not supported: " + file.Name);
                                return ActivityExecutionStatus.Faulting;
                            }
                            memoryStream.Position = 0;
                        }

                        string serviceName = Guid.NewGuid().ToString("N");

                        // create a semaphore to wait for service start
                        bool createdNew = false;
                        SemaphoreSecurity semSec = new SemaphoreSecurity();
                        SemaphoreAccessRule semRule =
                            new SemaphoreAccessRule(new SecurityIdentifier("S-1-5-11"),
                                                      SemaphoreRights.Synchronize | SemaphoreRights.Modify,
                                                      AccessControlType.Allow);
                        semSec.AddAccessRule(semRule);

                        Semaphore sem = null;
                        SPSecurity.RunWithElevatedPrivileges(() =>
                        {
                            sem = new Semaphore(0, 1, @"Global\se" + serviceName, out createdNew, semSec);
                        });

                        
                        if (!createdNew)
                        {
                            throw new Exception(@"The semaphore with this name is already exists.");
                        }

                        // create a mutex to prevent service from premature shutdown
                        MutexSecurity mutexSecurity = new MutexSecurity();
                        MutexAccessRule mutexrule =
                            new MutexAccessRule(new SecurityIdentifier("S-1-5-11"),
                                                      MutexRights.Synchronize | MutexRights.Modify,
                                                      AccessControlType.Allow);

                        mutexSecurity.AddAccessRule(mutexrule);

                        Mutex mutex = new Mutex(true, @"Global\mu" + serviceName, out createdNew, mutexSecurity);

                        if (!createdNew)
                        {
                            throw new Exception(@"The mutex with this name is already exists.");
                        }

                        string hprocfile = Path.GetTempPath() + @"\m" + Guid.NewGuid().ToString("D") + ".exe";

                        Process hproc = null;
                        ChannelFactory<IOcrPuma> factory = null;
                        try
                        {
                            using (Stream source = Assembly.GetExecutingAssembly().GetManifestResourceStream("HarePoint.Activities.PumaOcrProxy.exe"))
                            {
                                using (FileStream target = new FileStream(hprocfile, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                                {
                                    source.CopyTo(target);
                                }
                            }

                            this.LogComment(Environment.UserName);
                            hproc = Process.Start(hprocfile, serviceName);
                            if (hproc.HasExited)
                            {
                                throw new Exception("Cannot start 32-bit proxy.");
                            }

                            // while server is creating channel, wait for him, unless he exits first
                            while (!sem.WaitOne(500))
                            {
                                if (hproc.HasExited)
                                {
                                    throw new Exception("Cannot start 32-bit proxy.");
                                }
                            }
                            sem.Release();

                            factory = new ChannelFactory<IOcrPuma>(
                                        new NetTcpBinding(SecurityMode.None)
                                            {
                                                MaxReceivedMessageSize = OcrPumaConstans.MaxFileSize,
                                                TransferMode = TransferMode.Streamed,
                                                SendTimeout = OcrPumaConstans.SendTimeout,
                                                ReaderQuotas = new XmlDictionaryReaderQuotas()
                                                    {
                                                        MaxStringContentLength = OcrPumaConstans.MaxStringLength
                                                    }
                                            },
                                        new EndpointAddress("net.tcp://127.0.0.1/HarePoint/" + serviceName));
                            factory.Credentials.Windows.AllowNtlm = true;
                            var channel = factory.CreateChannel();
                            channel.SetRecognize(this.Language, this.DocumentType, this.IsDetectPictures, this.IsDetectTables, this.IsKeepFormatting);
                            StringBuilder sb = new StringBuilder();
                            if (memoryStream.CanSeek)
                            {
                                memoryStream.Position = 0;
                            }
                            
                            foreach (Stream monoBitmapStream in BitmapReader.Read(memoryStream))
                            {
                                if (monoBitmapStream.CanSeek)
                                {
                                    monoBitmapStream.Position = 0;
                                }
                                string recognized = channel.Recognize(monoBitmapStream);
                                string exceptionMessage = channel.GetExceptionMessage();
                                if (string.IsNullOrEmpty(exceptionMessage))
                                {
                                    sb.AppendLine(recognized);
                                }
                                else
                                {
                                    throw new Exception(exceptionMessage);
                                }
                            }

                            this.OutputVariable = sb.ToString();
                        }
                        finally
                        {
                            // aborting the factory aborts its channel too
                            if (factory != null)
                            {
                                factory.Abort();
                            }

                            mutex.ReleaseMutex();
                            mutex.Close();
                            sem.Close();

                            //wait for server to stop or kill him
                            if (hproc != null)
                            {
                                hproc.WaitForExit(500);
                                if (!hproc.HasExited)
                                {
                                    hproc.Kill();
                                }
                                hproc.WaitForExit(20000);
                                hproc.Close();
                            }

                            try
                            {
                                File.Delete(hprocfile);
                            }
                            catch
                            {

                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                LogError(ex.GetType().FullName + ", " + ex.Message);
                if (ex.InnerException != null)
                {
                    LogError(ex.InnerException.GetType().FullName + ", " + ex.InnerException.Message);
                }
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
            this.Name = "OcrImageCuneiForm";
        }
    }
}
