/*
 * Runs the meeting command. Exchange reads the options into an ExchangeServiceRemotable made
 * inside a second application domain, and Meeting performs one calendar verb on an appointment and
 * prints it. Its finally block then prints the service's log and the messages recorded in that
 * domain. The domain is created once and reused; because static fields belong to one application
 * domain, ExchangeServer must be made in that same domain to read the ServerLog written there.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using HarePoint.Activities.Shared;
using Microsoft.Exchange.WebServices.Data;
using Microsoft.SharePoint;

namespace Example
{
    public static partial class Program
    {
        /// <summary>
        /// Null until the first InExchangeDomain call and never unloaded, so static state in that
        /// domain, such as ExchangeService.ServerLog and its calendars, lasts across the commands
        /// read from standard input in one process.
        /// </summary>
        private static AppDomain _exchangeDomain;

        /// <summary>
        /// The caller's part: ExchangeServiceRemotable lives in a second application domain, kept
        /// for the whole process, and is reached through .NET Remoting.
        /// </summary>
        private static T InExchangeDomain<T>()
        {
            if (_exchangeDomain == null)
                _exchangeDomain = CreateDomain("exchange");
            // For a MarshalByRefObject such as ExchangeServer the result is a proxy, so its
            // methods run inside the exchange domain.
            return (T)_exchangeDomain.CreateInstanceAndUnwrap(typeof(T).Assembly.FullName, typeof(T).FullName);
        }

        private static ExchangeServiceRemotable Exchange(Dictionary<string, string> o)
        {
            var service = InExchangeDomain<ExchangeServiceRemotable>();
            service.Url = Option(o, "url", "https://mail.contoso.com/EWS/Exchange.asmx");
            service.Username = Option(o, "user", null);
            service.Password = Option(o, "password", null);
            // Absent options stay null, and a --sp-user option below replaces this zone: "--zone X
            // --sp-user u" ends with the zone of u.
            service.TimeZoneName = Option(o, "zone", null);
            service.ImpersonatedUserEmail = Option(o, "impersonate", null);
            service.IsImpersonate = service.ImpersonatedUserEmail != null;
            if (o.ContainsKey("sp-user"))
            {
                SPUser user = new SPSite(SPSite.SiteId).OpenWeb().EnsureUser(o["sp-user"]);
                // Read only together with --sp-user, and assigned before GetUserTimeZone is
                // called, so that call sees the user with these regional settings.
                if (o.ContainsKey("sp-user-zone"))
                    user.RegionalSettings = new SPRegionalSettings(new SPTimeZone(o["sp-user-zone"]));
                service.TimeZoneName = ExchangeServiceRemotable.GetUserTimeZone(user).Description;
                Console.WriteLine("SharePoint time zone of {0}: {1}", user.LoginName, service.TimeZoneName);
            }
            return service;
        }

        /// <summary>create, find, update, accept, tentative, decline, cancel or delete a meeting.</summary>
        private static void Meeting(List<string> words, Dictionary<string, string> o)
        {
            ExchangeServiceRemotable service = Exchange(o);
            // Only the exact text "true" turns sending on; "True" or "yes" leave it off.
            bool send = Option(o, "send", "false") == "true";
            try
            {
                // words[0] is the verb, and every verb but create needs the id as words[1]. A
                // missing word throws ArgumentOutOfRangeException, which Run reports. An unknown
                // verb still fetches and prints the appointment unchanged.
                AppointmentRemotable meeting = words[0] == "create" ? service.CreateAppointment() : service.GetAppointmentById(words[1]);
                switch (words[0])
                {
                    case "create":
                        if (o.ContainsKey("html"))
                            meeting.IsBodyHtml = bool.Parse(o["html"]);
                        meeting.Subject = Option(o, "subject", "Meeting");
                        meeting.Location = Option(o, "location", null);
                        meeting.StartTime = DateTime.Parse(Option(o, "start", "2027-01-04T09:00"), CultureInfo.InvariantCulture);
                        meeting.EndTime = DateTime.Parse(Option(o, "end", "2027-01-04T10:00"), CultureInfo.InvariantCulture);
                        meeting.Body = Option(o, "body", string.Empty);
                        // Addresses are split on commas without trimming, and RemoveEmptyEntries
                        // drops blank pieces: "a,,b" gives two attendees, and an absent option
                        // gives none.
                        meeting.RequiredAttendees = Option(o, "required", string.Empty).Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
                        meeting.OptionalAttendees = Option(o, "optional", string.Empty).Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
                        // Enum.Parse is case-sensitive here: "High" works, but "high" throws
                        // ArgumentException.
                        meeting.Importance = (Importance)Enum.Parse(typeof(Importance), Option(o, "importance", "Normal"));
                        meeting.ReminderMinutesBeforeStart = int.Parse(Option(o, "reminder", "15"));
                        meeting.Save(send);
                        Console.WriteLine("GlobalId: " + meeting.GlobalId);
                        break;
                    case "update":
                        if (o.ContainsKey("location"))
                            meeting.Location = o["location"];
                        if (o.ContainsKey("end"))
                            meeting.EndTime = DateTime.Parse(o["end"], CultureInfo.InvariantCulture);
                        meeting.Update(send);
                        break;
                    case "accept": meeting.Accept(send); break;
                    case "tentative": meeting.AcceptTentatively(send); break;
                    case "decline": meeting.Decline(send); break;
                    case "cancel": meeting.Cancel(); break;
                    case "delete": meeting.Delete(); break;
                }
                Console.WriteLine("{0} | {1} | {2:s} - {3:s} | html {4}: {5} | required {6} | optional {7} | {8} | reminder {9}",
                    meeting.Subject, meeting.Location, meeting.StartTime, meeting.EndTime, meeting.IsBodyHtml, meeting.Body,
                    string.Join(",", meeting.RequiredAttendees), string.Join(",", meeting.OptionalAttendees), meeting.Importance, meeting.ReminderMinutesBeforeStart);
            }
            finally
            {
                // Runs even when the verb throws, so records made before the failure are still
                // printed. TakeSent also empties the log, so each message appears once.
                foreach (string record in service.LogRecords)
                    Console.WriteLine("log: " + record);
                foreach (string message in InExchangeDomain<ExchangeServer>().TakeSent())
                    Console.WriteLine("exchange: " + message);
            }
        }
    }

    /// <summary>Reads, in the second domain, what the stand-in Exchange server has sent.</summary>
    public class ExchangeServer : MarshalByRefObject
    {
        public string[] TakeSent()
        {
            // ToArray copies the messages before Clear empties the log. As a string array, the
            // result is copied back to the calling domain.
            string[] sent = ExchangeService.ServerLog.ToArray();
            ExchangeService.ServerLog.Clear();
            return sent;
        }
    }
}
