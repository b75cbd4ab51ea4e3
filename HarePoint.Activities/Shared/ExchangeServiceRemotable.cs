/*
 * Wraps Exchange Web Services calendar access in a MarshalByRefObject, so calls from another
 * application domain run where this object lives and reach it through a proxy. Callers set the
 * connection properties (Url, Username, Password, TimeZoneName, impersonation), then call
 * CreateAppointment or GetAppointmentById. Each of these first loads the EWS assembly from the
 * SharePoint setup folder, then builds a fresh ExchangeService that resolves the time zone,
 * credentials and endpoint. Diagnostic lines go into one list that the caller reads through
 * LogRecords, and the same list is handed to every AppointmentRemotable created here.
 */
namespace HarePoint.Activities.Shared
{
    using Microsoft.SharePoint;
    using Microsoft.SharePoint.Utilities;
    using Microsoft.Exchange.WebServices.Data;
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Net;
    using System.Net.Security;
    using System.Reflection;
    using System.Runtime.Remoting;
    using System.Runtime.Remoting.Lifetime;
    using HarePoint.SharePoint;

    public class ExchangeServiceRemotable : MarshalByRefObject
    {
        public static readonly string WebServicesDll = "Microsoft.Exchange.WebServices.dll";

        private readonly List<string> _logRecords = new List<string>();

        /// <summary>
        /// Set only after a successful load, so a failed load is retried on the next call.
        /// </summary>
        private bool _preloadedAssemblies;

        public ExchangeServiceRemotable()
        {
        }

        public string ImpersonatedUserEmail { get; set; }

        public bool IsImpersonate { get; set; }

        public IEnumerable<string> LogRecords
        {
            get
            {
                return _logRecords;
            }
        }

        public string Password { get; set; }

        public TimeZoneInfo TimeZone { get; set; }

        public string TimeZoneName { get; set; }

        public string Url { get; set; }

        public string Username { get; set; }

        /// <summary>
        /// Opens the site under the user's own token and looks the user up again by login name,
        /// returning the user's regional time zone when set, otherwise the web's.
        /// </summary>
        public static SPTimeZone GetUserTimeZone(SPUser user)
        {
            using (var siteCollection = new SPSite(user.ParentWeb.Site.ID, user.UserToken))
            {
                using (var rootWeb = siteCollection.OpenWeb(user.ParentWeb.ID))
                {
                    var tempCurrentUser = rootWeb.SiteUsers[user.LoginName];

                    return tempCurrentUser.RegionalSettings?.TimeZone ?? rootWeb.RegionalSettings.TimeZone;
                }
            }
        }

        /// <summary>
        /// GetExchangeService must run before this.TimeZone is read, because that call overwrites
        /// TimeZone with the resolved zone.
        /// </summary>
        public AppointmentRemotable CreateAppointment()
        {
            this.PreloadAssemblies();

            var service = (ExchangeService)this.GetExchangeService();
            var appointment = new Appointment(service);
            appointment.Body = new MessageBody(BodyType.HTML, string.Empty);

            return new AppointmentRemotable(appointment, this.TimeZone, this._logRecords);
        }

        /// <summary>
        /// Searches the Calendar folder for an item whose clean global object id equals the given
        /// id, ten items per page; throws RemotingException when no page yields an appointment.
        /// </summary>
        public AppointmentRemotable GetAppointmentById(string id)
        {
            this.PreloadAssemblies();

            var service = (ExchangeService)this.GetExchangeService();
            var folder = Folder.Bind(service, WellKnownFolderName.Calendar);
            var filter = new SearchFilter.IsEqualTo(AppointmentRemotable.PidLidCleanGlobalObjectId, id);
            var view = new ItemView(10);
            view.PropertySet = new PropertySet(BasePropertySet.FirstClassProperties, AppointmentRemotable.PidLidCleanGlobalObjectId);
            FindItemsResults<Item> result = null;
            do
            {
                // From the second page on, the offset is moved to where the previous result said
                // the next page starts.
                if (result != null)
                {
                    view.Offset = (int)result.NextPageOffset;
                }

                result = folder.FindItems(filter, view);

                // Only the first item of each page is examined; if it is an Appointment it is
                // fully loaded and wrapped with the service's time zone.
                var item = result.FirstOrDefault();
                if (item != null && item is Appointment)
                {
                    item.Load();
                    return new AppointmentRemotable((Appointment)item, service.TimeZone, this._logRecords);
                }
            }
            while (result.MoreAvailable);

            throw new RemotingException("Could not find a calendar item with the specified Id.");
        }

        /// <summary>
        /// Gives the remote object a 40-minute lease, renewed to 40 minutes on each call, so the
        /// proxy stays valid between calls.
        /// </summary>
        public override object InitializeLifetimeService()
        {
            var lease = (ILease)base.InitializeLifetimeService();
            // Lease settings can be changed only while the lease is in its Initial state.
            if (lease.CurrentState != LeaseState.Initial)
            {
                throw new InvalidOperationException();
            }

            lease.InitialLeaseTime = TimeSpan.FromMinutes(40);
            lease.RenewOnCallTime = TimeSpan.FromMinutes(40);

            return lease;
        }

        protected void LogComment(string msg)
        {
            _logRecords.Add(msg);
        }

        protected void PreloadAssemblies()
        {
            if (_preloadedAssemblies)
            {
                return;
            }

            // The assembly path is the DLL name joined to the root of the SharePoint setup folder;
            // on failure the path is logged and the exception rethrown.
            var directory = SPUtility.GetGenericSetupPath(string.Empty);
            directory = Path.Combine(directory, WebServicesDll);

            try
            {
                Assembly.LoadFrom(directory);
            }
            catch (Exception)
            {
                LogComment("Assembly path: " + directory);
                throw;
            }

            _preloadedAssemblies = true;
        }

        protected void WriteLog(string format, params object[] args)
        {
            _logRecords.Add(string.Format(format, args));
        }

        private object GetExchangeService()
        {
            // Replaces the process-wide certificate callback so a server certificate is accepted
            // only when it has no SSL policy errors.
            ServicePointManager.ServerCertificateValidationCallback = (sender, certificate, chain, sslPolicyErrors) => sslPolicyErrors == SslPolicyErrors.None;

            // Step 1 - Locate time zone

            this.TimeZone = TimeZoneInfo.Local;

            // TimeZoneName may match a zone's Id, StandardName or DisplayName, ignoring case; only
            // exactly one match is used, so zero or several matches fall back to the server's
            // local zone.
            if (!string.IsNullOrEmpty(this.TimeZoneName))
            {
                var timeZones = TimeZoneInfo.GetSystemTimeZones();
                var timeZonesFiltered = timeZones.Where(tz => this.TimeZoneName.Equals(tz.Id, StringComparison.OrdinalIgnoreCase) || this.TimeZoneName.Equals(tz.StandardName, StringComparison.OrdinalIgnoreCase) || this.TimeZoneName.Equals(tz.DisplayName, StringComparison.OrdinalIgnoreCase));

                if (timeZonesFiltered.Count() == 1)
                {
                    this.TimeZone = timeZonesFiltered.First();
                }
                else
                {
                    this.LogComment("Could not find time zone specified: " + this.TimeZoneName);

                    this.LogComment("SharePoint server local computer time zone will be used instead.");
                }
            }
            else
            {
                this.LogComment("Time zone is not specified, SharePoint server local computer time zone will be used.");
            }

            // Step 2 - Locate Exchange version

            var service = new ExchangeService(ExchangeVersion.Exchange2007_SP1, this.TimeZone);

            // Step 3 - Determine credentials

            if (!string.IsNullOrEmpty(this.Username))
            {
                ExchangeCredentials nc = SecurityUtils.GetNetworkCredential(Username, Password);
                if (Username.Contains("@"))
                {
                    nc = new WebCredentials(Username, Password);
                }
                service.Credentials = nc;

                this.LogComment("Username: " + Username);
            }
            else
            {
                service.UseDefaultCredentials = true;

                this.LogComment("Using default credentials.");
            }

            // Step 4 - Set mail service address or discover it by using Autodiscover service

            if (this.Url.Contains('@') && this.Url.Contains('.'))
            {
                this.LogComment("Using Autodiscover e-mail: " + this.Url);
                service.AutodiscoverUrl(this.Url, IsValidAutodiscoverRedirectionUrl);
            }
            else
            {
                // A failed check only writes log lines; the Uri is still built from the same
                // string next.
                ValidateExchangeUrl(this.Url);
                service.Url = new Uri(this.Url);
            }

            // Step 5 - Determine whether to impersonate

            if (IsImpersonate)
            {
                var email = this.ImpersonatedUserEmail;
                this.LogComment(string.Format("Impersonating as {0}.", email));

                service.ImpersonatedUserId = new ImpersonatedUserId(ConnectingIdType.SmtpAddress, email);
            }

            this.LogComment("EWS url: " + service.Url);

            return service;
        }

        /// <summary>
        /// Autodiscover redirections are followed only to absolute https URLs.
        /// </summary>
        private static bool IsValidAutodiscoverRedirectionUrl(string redirectionUrl)
        {
            Uri redirectionUri;
            return Uri.TryCreate(redirectionUrl, UriKind.Absolute, out redirectionUri)
                && string.Equals(redirectionUri.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase);
        }

        private void ValidateExchangeUrl(string url)
        {
            // The URL must start with "http" and end with "/ews/exchange.asmx", ignoring case, and
            // must then parse as an absolute URI.
            if (!url.StartsWith(
                "http", StringComparison.OrdinalIgnoreCase) || !url.EndsWith("/ews/exchange.asmx", StringComparison.OrdinalIgnoreCase))
            {
                WriteLogUrlError();
                return;
            }

            if (!Uri.TryCreate(url, UriKind.Absolute, out var urlObject))
            {
                WriteLogUrlError();
            }
        }

        private void WriteLogUrlError()
        {
            LogComment("Exchange web service url is invalid.");
            LogComment("You must specify either an url in correct format (https://servername/EWS/Exchange.asmx) or e-mail address (user@domain.com).");
            LogComment("Use https://outlook.office365.com/EWS/Exchange.asmx for Office 365.");
        }
    }
}
