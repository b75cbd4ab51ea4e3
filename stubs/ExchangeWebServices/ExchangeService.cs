// Stand-in for the managed EWS API (Microsoft.Exchange.WebServices, not served) and for the
// Exchange server behind it: each mailbox's calendar is held in memory, in this application
// domain, and the messages the server would send are recorded in ExchangeService.ServerLog.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;

namespace Microsoft.Exchange.WebServices.Data
{
    public enum ExchangeVersion { Exchange2007_SP1, Exchange2010, Exchange2010_SP1, Exchange2010_SP2, Exchange2013 }

    public enum ConnectingIdType { PrincipalName, SID, SmtpAddress }

    public enum WellKnownFolderName { Calendar, Inbox }

    public enum BodyType { HTML, Text }

    public enum Importance { Low, Normal, High }

    public enum BasePropertySet { IdOnly, FirstClassProperties }

    public enum DefaultExtendedPropertySet { Meeting, Appointment, Common, PublicStrings }

    public enum MapiPropertyType { Binary, String, Integer }

    public enum SendInvitationsMode { SendToNone, SendOnlyToAll, SendToAllAndSaveCopy }

    public enum SendInvitationsOrCancellationsMode { SendToNone, SendOnlyToAll, SendOnlyToChanged, SendToAllAndSaveCopy, SendToChangedAndSaveCopy }

    public enum SendCancellationsMode { SendToNone, SendOnlyToAll, SendToAllAndSaveCopy }

    public enum ConflictResolutionMode { NeverOverwrite, AutoResolve, AlwaysOverwrite }

    public enum DeleteMode { HardDelete, SoftDelete, MoveToDeletedItems }

    public delegate bool AutodiscoverRedirectionUrlValidationCallback(string redirectionUrl);

    public abstract class ExchangeCredentials
    {
        public static implicit operator ExchangeCredentials(NetworkCredential credentials)
        {
            return new WebCredentials(credentials);
        }
    }

    public sealed class WebCredentials : ExchangeCredentials
    {
        public WebCredentials(string username, string password) : this(new NetworkCredential(username, password)) { }

        public WebCredentials(ICredentials credentials) { Credentials = credentials; }

        public ICredentials Credentials { get; }
    }

    public sealed class ImpersonatedUserId
    {
        public ImpersonatedUserId(ConnectingIdType idType, string id)
        {
            IdType = idType;
            Id = id;
        }

        public ConnectingIdType IdType { get; }

        public string Id { get; }
    }

    public class ExchangeService
    {
        internal static readonly Dictionary<string, List<Appointment>> Calendars = new Dictionary<string, List<Appointment>>(StringComparer.OrdinalIgnoreCase);

        /// <summary>What the server sent: invitations, responses and cancellations, a line each.</summary>
        public static readonly List<string> ServerLog = new List<string>();

        public ExchangeService(ExchangeVersion requestedServerVersion, TimeZoneInfo timeZone)
        {
            RequestedServerVersion = requestedServerVersion;
            TimeZone = timeZone;
        }

        public ExchangeVersion RequestedServerVersion { get; }

        public TimeZoneInfo TimeZone { get; }

        /// <summary>
        /// Credentials and UseDefaultCredentials are never read in this stub, so no sign-in
        /// happens, unlike EWS, which authenticates each request with them.
        /// </summary>
        public ExchangeCredentials Credentials { get; set; }

        public bool UseDefaultCredentials { get; set; }

        public Uri Url { get; set; }

        public ImpersonatedUserId ImpersonatedUserId { get; set; }

        /// <summary>
        /// DNS cannot be reached here, so the address is derived from the e-mail's domain, as its
        /// autodiscover record would give it.
        /// </summary>
        public void AutodiscoverUrl(string emailAddress, AutodiscoverRedirectionUrlValidationCallback validateRedirectionUrlCallback)
        {
            string url = "https://mail." + emailAddress.Substring(emailAddress.IndexOf('@') + 1) + "/EWS/Exchange.asmx";
            if (!validateRedirectionUrlCallback(url))
                throw new InvalidOperationException("Autodiscover redirection refused: " + url);
            Url = new Uri(url);
        }

        internal List<Appointment> Calendar
        {
            get
            {
                if (Url == null)
                    throw new InvalidOperationException("The Url property on the ExchangeService object must be set.");
                // The mailbox is the impersonated id or else the URL itself, so every caller on
                // one URL shares one calendar. EWS instead opens the mailbox of the impersonated
                // or signed-in user.
                string mailbox = ImpersonatedUserId != null ? ImpersonatedUserId.Id : Url.ToString();
                List<Appointment> calendar;
                if (!Calendars.TryGetValue(mailbox, out calendar))
                    Calendars[mailbox] = calendar = new List<Appointment>();
                return calendar;
            }
        }
    }

    public abstract class PropertyDefinitionBase
    {
    }

    public sealed class ExtendedPropertyDefinition : PropertyDefinitionBase
    {
        public ExtendedPropertyDefinition(DefaultExtendedPropertySet propertySet, int id, MapiPropertyType mapiType)
        {
            PropertySet = propertySet;
            Id = id;
            MapiType = mapiType;
        }

        public DefaultExtendedPropertySet PropertySet { get; }

        public int Id { get; }

        public MapiPropertyType MapiType { get; }

        public override bool Equals(object obj)
        {
            var other = obj as ExtendedPropertyDefinition;
            return other != null && other.PropertySet == PropertySet && other.Id == Id && other.MapiType == MapiType;
        }

        public override int GetHashCode()
        {
            return Id;
        }
    }

    public sealed class PropertySet
    {
        public PropertySet(params PropertyDefinitionBase[] additionalProperties) : this(BasePropertySet.IdOnly, additionalProperties) { }

        public PropertySet(BasePropertySet basePropertySet, params PropertyDefinitionBase[] additionalProperties)
        {
            BasePropertySet = basePropertySet;
            AdditionalProperties = additionalProperties;
        }

        public BasePropertySet BasePropertySet { get; }

        public PropertyDefinitionBase[] AdditionalProperties { get; }
    }

    public class MessageBody
    {
        public MessageBody(BodyType bodyType, string text)
        {
            BodyType = bodyType;
            Text = text;
        }

        public BodyType BodyType { get; }

        public string Text { get; }
    }

    public class Attendee
    {
        public Attendee(string smtpAddress) { Address = smtpAddress; }

        public string Address { get; }
    }

    public class AttendeeCollection : List<Attendee>
    {
        public Attendee Add(string smtpAddress)
        {
            var attendee = new Attendee(smtpAddress);
            Add(attendee);
            return attendee;
        }
    }
}
