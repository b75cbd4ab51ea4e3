/*
 * Drives the Exchange meeting commands through Host.Run, which takes command-line arguments and
 * returns the run's text output, and also uses ExchangeServiceRemotable and AppointmentRemotable
 * directly. Meetings are created first and then found, updated, answered, cancelled or deleted by
 * the id that create prints on its GlobalId line. Times given without an offset are treated as UTC
 * and printed in the chosen zone, with 2027-01-04 09:00 to 10:00 as the default when none are
 * given. The asserted lines cover invitation and response notices, the logged service url, time
 * zone lookup, credentials and how bodies and attendee lists are converted.
 */
using System;
using System.Linq;
using System.Net;
using System.Reflection;
using HarePoint.Activities.Shared;
using Microsoft.Exchange.WebServices.Data;
using Xunit;

namespace Tests
{
    public class ExchangeTests
    {
        /// <summary>
        /// Every helper passes this as --url; a run given exactly this value logs it as the EWS url
        /// and succeeds.
        /// </summary>
        private const string Ews = "https://mail.contoso.com/EWS/Exchange.asmx";

        private static string Create(params string[] options)
        {
            // The fixed verb and url come first, so the caller's options are appended after them.
            return Host.Run(new[] { "meeting", "create", "--url", Ews }.Concat(options).ToArray());
        }

        private static string GlobalId(string output)
        {
            // Takes the first line starting with the ten-character prefix "GlobalId: " and returns
            // the rest trimmed, so "GlobalId: abc\r" gives "abc"; with no such line First throws
            // and the test fails there.
            return output.Split('\n').First(l => l.StartsWith("GlobalId: ")).Substring(10).Trim();
        }

        private static string Meeting(string verb, string id, params string[] options)
        {
            // The id goes right after the verb, ahead of --url and the options.
            return Host.Run(new[] { "meeting", verb, id, "--url", Ews }.Concat(options).ToArray());
        }

        [Fact]
        public void CreatesAMeetingWithOrWithoutInvitations()
        {
            // Here 09:00 on 1 March is printed as 10:00, Paris then being one hour ahead of UTC.
            string output = Create("--subject", "Review", "--location", "Room 1", "--start", "2027-03-01T09:00", "--end", "2027-03-01T10:00",
                "--body", "<p>Agenda</p>", "--required", "ann@contoso.com", "--optional", "bob@contoso.com",
                "--importance", "High", "--reminder", "30", "--zone", "Europe/Paris", "--send", "true");
            Assert.Contains("Review | Room 1 | 2027-03-01T10:00:00 - 2027-03-01T11:00:00 | html True: <p>Agenda</p> | required ann@contoso.com | optional bob@contoso.com | High | reminder 30", output);
            Assert.Contains("exchange: Invitation \"Review\" sent to ann@contoso.com", output);
            Assert.Contains("exchange: Invitation \"Review\" sent to bob@contoso.com", output);
            Assert.Contains("log: EWS url: " + Ews, output);
            // Without --send true no invitation goes out, so no line carries the exchange: prefix.
            Assert.DoesNotContain("exchange:", Create("--subject", "Quiet", "--required", "ann@contoso.com"));
        }

        [Fact]
        public void FindsAndUpdatesAMeetingByItsGlobalId()
        {
            string id = GlobalId(Create("--subject", "Plan", "--location", "Room A", "--zone", "Europe/Paris"));
            // Only the end is changed: 12:00 UTC shows as 13:00, and the untouched default start
            // of 09:00 shows as 10:00 in Paris in January.
            Meeting("update", id, "--location", "Room B", "--end", "2027-01-04T12:00", "--zone", "Europe/Paris");
            Assert.Contains("Plan | Room B | 2027-01-04T10:00:00 - 2027-01-04T13:00:00", Meeting("find", id, "--zone", "Europe/Paris"));
            // An id that was never created is reported as an error line in the output rather than
            // thrown out of Host.Run.
            Assert.Contains("error: RemotingException: Could not find a calendar item with the specified Id.", Meeting("find", "bm93aGVyZQ=="));
        }

        [Fact]
        public void RespondsCancelsAndDeletes()
        {
            string id = GlobalId(Create("--subject", "Sync", "--required", "ann@contoso.com"));
            Assert.Contains("exchange: Accept \"Sync\" sent to the organizer", Meeting("accept", id, "--send", "true"));
            Assert.Contains("exchange: Tentative \"Sync\" sent to the organizer", Meeting("tentative", id, "--send", "true"));
            Assert.Contains("exchange: Decline \"Sync\" sent to the organizer", Meeting("decline", id, "--send", "true"));
            // Without --send true a response goes out silently.
            Assert.DoesNotContain("exchange:", Meeting("accept", id));
            // Cancel notifies the attendees even without --send and removes the item, so the next
            // find fails.
            Assert.Contains("exchange: Cancellation \"Sync\" sent to ann@contoso.com", Meeting("cancel", id));
            Assert.Contains("Could not find a calendar item", Meeting("find", id));

            id = GlobalId(Create("--subject", "Gone", "--required", "ann@contoso.com"));
            // Delete also removes the item; no notice is asserted for it.
            Meeting("delete", id);
            Assert.Contains("Could not find a calendar item", Meeting("find", id));
        }

        [Fact]
        public void UsesTheSharePointUsersTimeZoneElseTheWebs()
        {
            // With no zone of the user's own set, the reported zone is Etc/UTC.
            Assert.Contains("SharePoint time zone of contoso\\dan: Etc/UTC", Create("--sp-user", "contoso\\dan"));
            string output = Create("--sp-user", "contoso\\dan", "--sp-user-zone", "America/New_York");
            Assert.Contains("SharePoint time zone of contoso\\dan: America/New_York", output);
            // The default 09:00 UTC start shows as 04:00 in New York in January, five hours
            // behind.
            Assert.Contains("Meeting |  | 2027-01-04T04:00:00 - 2027-01-04T05:00:00", output);
        }

        [Theory]
        [InlineData("Europe/Paris", false)]
        [InlineData("Nowhere/Zone", true)]
        [InlineData("CET", true)]
        public void TimeZoneNeedsExactlyOneMatch(string zone, bool fallsBack)
        {
            string output = Create("--zone", zone);
            // Europe/Paris shifts the start; Nowhere/Zone and CET are both logged as not found and
            // leave the default 09:00 start as it is.
            Assert.Equal(fallsBack, output.Contains("log: Could not find time zone specified: " + zone));
            Assert.Equal(fallsBack, output.Contains("Meeting |  | 2027-01-04T09:00:00"));
        }

        [Theory]
        [InlineData(@"CONTOSO\svc", "svc", "CONTOSO")]
        [InlineData("svc@contoso.com", "svc@contoso.com", "")]
        [InlineData(null, null, null)]
        public void ChoosesCredentials(string user, string userName, string domain)
        {
            var service = new ExchangeServiceRemotable { Url = Ews, Username = user, Password = "pw" };
            // Reads the private _appointment field of the wrapper, so renaming that field breaks
            // this test.
            var appointment = (Appointment)typeof(AppointmentRemotable).GetField("_appointment", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(service.CreateAppointment());
            // The null-conditional access keeps credential null when the service holds no
            // WebCredentials, as with a null user.
            var credential = (NetworkCredential)((WebCredentials)appointment.Service.Credentials)?.Credentials;
            // A null user means default credentials; a backslash login splits into domain and
            // name, and an e-mail login stays whole with an empty domain.
            Assert.Equal(user == null, appointment.Service.UseDefaultCredentials);
            Assert.Equal(userName, credential?.UserName);
            Assert.Equal(domain, credential?.Domain);
        }

        [Theory]
        [InlineData("ann@contoso.com", "Using Autodiscover e-mail: ann@contoso.com", "EWS url: https://mail.contoso.com/EWS/Exchange.asmx")]
        [InlineData("https://mail.contoso.com/owa", "Exchange web service url is invalid.", "EWS url: https://mail.contoso.com/owa")]
        [InlineData("mail.contoso.com", "Exchange web service url is invalid.", "error: UriFormatException")]
        [InlineData(Ews, "EWS url: " + Ews, null)]
        public void TakesAnEmailOrAValidatedUrl(string url, string logged, string then)
        {
            // An e-mail address goes to Autodiscover; a url is checked, and an invalid but
            // absolute one is still used, while one without a scheme ends in UriFormatException.
            string output = Host.Run("meeting", "create", "--url", url);
            Assert.Contains(logged, output);
            Assert.Contains(then ?? "GlobalId", output);
            // The hint about the correct url format appears only for an invalid url, never for the
            // exact service url or an address with @.
            Assert.Equal(url != Ews && !url.Contains("@"), output.Contains("You must specify either an url in correct format"));
        }

        [Fact]
        public void ConvertsTimesBodiesAndAttendees()
        {
            var service = new ExchangeServiceRemotable { Url = Ews, TimeZoneName = "Europe/Paris" };
            AppointmentRemotable meeting = service.CreateAppointment();
            meeting.StartTime = new DateTime(2027, 7, 1, 9, 0, 0, DateTimeKind.Unspecified);
            // An Unspecified time is taken as UTC and read back in the zone: 09:00 on 1 July
            // becomes 11:00 in Paris.
            Assert.Equal(new DateTime(2027, 7, 1, 11, 0, 0), meeting.StartTime);
            var local = new DateTime(2027, 7, 1, 9, 0, 0, DateTimeKind.Local);
            // A Local time is converted from the machine's own zone, not treated as UTC like the
            // Unspecified one above.
            meeting.EndTime = local;
            Assert.Equal(TimeZoneInfo.ConvertTimeFromUtc(local.ToUniversalTime(), service.TimeZone), meeting.EndTime);

            meeting.Body = "one\ntwo";
            // While the body is HTML, plain newlines are stored as line breaks followed by CRLF.
            Assert.Equal("one<br />\r\ntwo", meeting.Body);
            meeting.IsBodyHtml = false;
            meeting.Body = "<p>one &amp; two</p>";
            // Once IsBodyHtml is false, tags are stripped and entities decoded on the way out.
            Assert.Equal("one & two", meeting.Body);

            meeting.RequiredAttendees = new[] { "a@contoso.com", "b@contoso.com" };
            meeting.RequiredAttendees = new[] { "c@contoso.com" };
            // Assigning attendees replaces the earlier list rather than adding to it.
            Assert.Equal(new[] { "c@contoso.com" }, meeting.RequiredAttendees);
        }
    }
}
