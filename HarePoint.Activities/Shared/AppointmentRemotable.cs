/*
 * Wraps one calendar item so that code in another application domain can read and change it
 * through .NET Remoting. Getters and setters work on the wrapped item in memory. Start and end
 * times are converted into TimeZone, and body text is converted to the current body type. The
 * action methods (Save, SendToAll, Update, Accept, AcceptTentatively, Decline, Cancel, Delete)
 * send the change to the server. Each action method adds the exception text to the log list it was
 * given before rethrowing, and LogRecords exposes that same list. The lease override keeps the
 * remote object alive between calls.
 */
namespace HarePoint.Activities.Shared
{
    using Microsoft.Exchange.WebServices.Data;
    using System;
    using System.Collections.Generic;
    using System.Runtime.Remoting;
    using System.Runtime.Remoting.Lifetime;
    using System.Linq;

    /// <summary>
    /// Remote wrapper around one Appointment; each setter changes only the local copy until Save,
    /// SendToAll or Update is called.
    /// </summary>
    public class AppointmentRemotable : MarshalByRefObject
    {
        /// <summary>
        /// Binary meeting property used as a stable meeting id; GetAppointmentById searches on it
        /// and GlobalId returns it as Base64.
        /// </summary>
        public static readonly ExtendedPropertyDefinition PidLidCleanGlobalObjectId = new ExtendedPropertyDefinition(DefaultExtendedPropertySet.Meeting, 0x23, MapiPropertyType.Binary);

        /// <summary>
        /// Held as object, but every member reads it through an as cast to Appointment, so the
        /// caller must pass an Appointment; the constructor checks only for null.
        /// </summary>
        private object _appointment;

        /// <summary>
        /// The empty list from this initializer is replaced by the constructor's assignment, so
        /// every log write goes to the caller's list instead.
        /// </summary>
        private readonly List<string> _logRecords = new List<string>();

        /// <summary>
        /// logRecords is kept by reference, not copied, so entries land in the creator's list.
        /// </summary>
        public AppointmentRemotable(object appointment, TimeZoneInfo timeZone, List<string> logRecords)
        {
            // All three arguments are checked before any field is assigned, so a throwing
            // constructor leaves no partly set object.
            if (appointment == null)
            {
                throw new ArgumentNullException("appointment");
            }

            if (timeZone == null)
            {
                throw new ArgumentNullException("timeZone");
            }

            if (logRecords == null)
            {
                throw new ArgumentNullException("logRecords");
            }

            this._appointment = appointment;
            // TimeZone stays public and settable, but only StartTime and EndTime setters read it,
            // and only at the moment of assignment; changing it later does not shift times already
            // stored.
            this.TimeZone = timeZone;
            this._logRecords = logRecords;
        }

        public bool AllowNewTimeProposal
        {
            get
            {
                try
                {
                    return (this._appointment as Appointment).AllowNewTimeProposal;
                }
                catch (Exception ex)
                {
                    if (ex != null)
                    {
                        throw;
                    }
                    throw new RemotingException(ex.ToString());
                }
            }
            set
            {
                try
                {
                    (this._appointment as Appointment).AllowNewTimeProposal = value;
                }
                catch (Exception ex)
                {
                    if (ex != null)
                    {
                        throw;
                    }
                    throw new RemotingException(ex.ToString());
                }

            }
        }

        public string Body
        {
            get
            {
                try
                {
                    // An item with no body reads as an empty string rather than null, so callers
                    // can concatenate or compare without a null check.
                    return (this._appointment as Appointment).Body?.Text ?? string.Empty;
                }
                catch (Exception ex)
                {
                    if (ex != null)
                    {
                        throw;
                    }
                    throw new RemotingException(ex.ToString());
                }
            }
            set
            {
                try
                {
                    // Reads the current body type, so set IsBodyHtml before Body; the text is
                    // converted to match that type.
                    BodyType bodyType = IsBodyHtml ? BodyType.HTML : BodyType.Text;
                    // Example: with the body already HTML, the input goes through BreakBody and is
                    // stored as HTML; with a text or absent body, the same input goes through
                    // GetTextFromHtml and is stored as Text.
                    var bodyValue = value;
                    // IsBodyHtml is read from the item's current body, which this setter has not
                    // replaced yet, so both checks give the same answer.
                    if (IsBodyHtml)
                    {
                        bodyValue = SendEmailActivityBase.BreakBody(bodyValue);
                    }
                    else
                    {
                        // we cannot use HarePoint.SharePoint.Cast.ToText to make text from html
                        // because it will brake existing HTML like <a href="xx" target="_blank">
                        bodyValue = SendEmailActivityBase.GetTextFromHtml(bodyValue);
                    }
                    (this._appointment as Appointment).Body = new MessageBody(bodyType, bodyValue);
                }
                catch (Exception ex)
                {
                    if (ex != null)
                    {
                        throw;
                    }
                    throw new RemotingException(ex.ToString());
                }
            }
        }

        public DateTime EndTime
        {
            get
            {
                try
                {
                    return (this._appointment as Appointment).End;
                }
                catch (Exception ex)
                {
                    if (ex != null)
                    {
                        throw;
                    }
                    throw new RemotingException(ex.ToString());
                }
            }
            set
            {
                try
                {
                    // Example with TimeZone at UTC+02:00 and no daylight saving: 10:00 of Utc kind
                    // is stored as 12:00, and 10:00 of Unspecified kind is also stored as 12:00,
                    // because it is treated as UTC.
                    var dateTime = value;
                    // Local values become UTC first, then are shown in TimeZone. A value of
                    // Unspecified kind is treated as already UTC.
                    if (dateTime.Kind == DateTimeKind.Local)
                    {
                        dateTime = dateTime.ToUniversalTime();
                    }

                    (this._appointment as Appointment).End = TimeZoneInfo.ConvertTimeFromUtc(dateTime, this.TimeZone);
                }
                catch (Exception ex)
                {
                    if (ex != null)
                    {
                        throw;
                    }
                    throw new RemotingException(ex.ToString());
                }
            }
        }

        public string GlobalId
        {
            get
            {
                byte[] value;
                var appointment = _appointment as Appointment;
                // Loads the property only when the bound item lacks it, sparing a server call when
                // the search already fetched it.
                if (!appointment.TryGetProperty(PidLidCleanGlobalObjectId, out value))
                {
                    // Asks the server for this single property and merges it into the bound item;
                    // an unsaved item has no server copy to load from.
                    appointment.Load(new PropertySet(PidLidCleanGlobalObjectId));
                    if (!appointment.TryGetProperty(PidLidCleanGlobalObjectId, out value))
                    {
                        throw new RemotingException("Could not load property PidLidCleanGlobalObjectId.");
                    }
                }
                // The Base64 text is the form of the id that GetAppointmentById takes back and
                // matches against the same property.
                return Convert.ToBase64String(value);
            }
        }

        public Importance Importance
        {
            get
            {
                try
                {
                    return (this._appointment as Appointment).Importance;
                }
                catch (Exception ex)
                {
                    if (ex != null)
                    {
                        throw;
                    }
                    throw new RemotingException(ex.ToString());
                }
            }
            set
            {
                try
                {
                    (this._appointment as Appointment).Importance = value;
                }
                catch (Exception ex)
                {
                    if (ex != null)
                    {
                        throw;
                    }
                    throw new RemotingException(ex.ToString());
                }
            }
        }

        public bool IsBodyHtml
        {
            get
            {
                try
                {
                    var mItem = this._appointment as Appointment;
                    // An absent body counts as plain text.
                    var type = mItem.Body != null ? mItem.Body.BodyType : BodyType.Text;
                    return type == BodyType.HTML;
                }
                catch (Exception ex)
                {
                    if (ex != null)
                    {
                        throw;
                    }
                    throw new RemotingException(ex.ToString());
                }
            }
            set
            {
                try
                {
                    var mItem = this._appointment as Appointment;
                    var type = value ? BodyType.HTML : BodyType.Text;

                    // Creating an empty body of the chosen type means a later IsBodyHtml read
                    // returns the type just set, and a later Body assignment converts its text to
                    // that type.
                    if (mItem.Body == null)
                    {
                        mItem.Body = new MessageBody(type, string.Empty);
                    }
                    else
                    {
                        // Changes only the type flag; the existing text is kept as is, without
                        // conversion.
                        mItem.Body = new MessageBody(type, mItem.Body.Text);
                    }
                }
                catch (Exception ex)
                {
                    if (ex != null)
                    {
                        throw;
                    }
                    throw new RemotingException(ex.ToString());
                }
            }
        }

        public bool IsResponseRequested
        {
            get
            {
                return (this._appointment as Appointment).IsResponseRequested;
            }
            set
            {
                (this._appointment as Appointment).IsResponseRequested = value;
            }
        }

        public string Location
        {
            get
            {
                return (this._appointment as Appointment).Location;
            }
            set
            {
                (this._appointment as Appointment).Location = value;
            }
        }

        /// <summary>
        /// Returns the shared list itself, the one the action methods and every other holder of the
        /// list append to.
        /// </summary>
        public IEnumerable<string> LogRecords
        {
            get
            {
                return _logRecords;
            }
        }

        public IEnumerable<string> OptionalAttendees
        {
            get
            {
                // ToArray builds the address list when the getter is read, so the result does not
                // follow later changes to the attendee collection.
                return (this._appointment as Appointment).OptionalAttendees.Select(a => a.Address).ToArray();
            }
            // Replaces the whole list; a null value throws after the list has already been
            // cleared.
            set
            {
                (this._appointment as Appointment).OptionalAttendees.Clear();
                // Each string is added as an address in the order given.
                foreach (var v in value)
                {
                    (this._appointment as Appointment).OptionalAttendees.Add(v);
                }
            }
        }

        public int ReminderMinutesBeforeStart
        {
            get
            {
                try
                {
                    return (this._appointment as Appointment).ReminderMinutesBeforeStart;
                }
                catch (Exception ex)
                {
                    if (ex != null)
                    {
                        throw;
                    }
                    throw new RemotingException(ex.ToString());
                }
            }
            set
            {
                try
                {
                    (this._appointment as Appointment).ReminderMinutesBeforeStart = value;
                }
                catch (Exception ex)
                {
                    if (ex != null)
                    {
                        throw;
                    }
                    throw new RemotingException(ex.ToString());
                }
            }
        }

        public IEnumerable<string> RequiredAttendees
        {
            get
            {
                // As with OptionalAttendees, the result is built at read time and holds only
                // addresses, not names or response states.
                return (this._appointment as Appointment).RequiredAttendees.Select(a => a.Address).ToArray();
            }
            // Same replace-all rule as OptionalAttendees: cleared first, then each address added.
            set
            {
                (this._appointment as Appointment).RequiredAttendees.Clear();
                // Because the list is cleared first, assigning an empty sequence leaves the item
                // with no required attendees.
                foreach (var v in value)
                {
                    (this._appointment as Appointment).RequiredAttendees.Add(v);
                }
            }
        }

        public DateTime StartTime
        {
            get
            {
                return (this._appointment as Appointment).Start;
            }
            set
            {
                // Same conversion as EndTime: Local to UTC, then into TimeZone.
                var dateTime = value;
                // Example: on a server whose local zone is UTC+01:00, 09:00 of Local kind becomes
                // 08:00 UTC, and with TimeZone at UTC+03:00 it is stored as 11:00.
                if (dateTime.Kind == DateTimeKind.Local)
                {
                    dateTime = dateTime.ToUniversalTime();
                }
                (this._appointment as Appointment).Start = TimeZoneInfo.ConvertTimeFromUtc(dateTime, this.TimeZone);
            }
        }

        public string Subject
        {
            get
            {
                return (this._appointment as Appointment).Subject;
            }
            set
            {
                (this._appointment as Appointment).Subject = value;
            }
        }

        /// <summary>
        /// The constructor sets this value. StartTime and EndTime setters are the only members here
        /// that use it.
        /// </summary>
        public TimeZoneInfo TimeZone { get; set; }

        public void Accept(bool isSendToAll)
        {
            try
            {
                (this._appointment as Appointment).Accept(isSendToAll);
            }
            catch (Exception ex)
            {
                // Logging before the rethrow keeps the exception text in the shared list, so it is
                // still in LogRecords if the caller drops the exception.
                this.LogComment(ex.ToString());
                throw;
            }
        }

        public void AcceptTentatively(bool isSendToAll)
        {
            try
            {
                (this._appointment as Appointment).AcceptTentatively(isSendToAll);
            }
            catch (Exception ex)
            {
                this.LogComment(ex.ToString());
                throw;
            }
        }

        /// <summary>
        /// CancelMeeting takes no send choice here, unlike Accept, AcceptTentatively and Decline,
        /// which pass isSendToAll through.
        /// </summary>
        public void Cancel()
        {
            try
            {
                (this._appointment as Appointment).CancelMeeting();
            }
            catch (Exception ex)
            {
                this.LogComment(ex.ToString());
                throw;
            }
        }

        public void Decline(bool isSendToAll)
        {
            try
            {
                (this._appointment as Appointment).Decline(isSendToAll);
            }
            catch (Exception ex)
            {
                this.LogComment(ex.ToString());
                throw;
            }
        }

        /// <summary>
        /// Soft delete, and cancellations go to all attendees with a copy kept.
        /// </summary>
        public void Delete()
        {
            try
            {
                (this._appointment as Appointment).Delete(DeleteMode.SoftDelete, SendCancellationsMode.SendToAllAndSaveCopy);
            }
            catch (Exception ex)
            {
                this.LogComment(ex.ToString());
                throw;
            }
        }

        public override object InitializeLifetimeService()
        {
            // Lease times can only be set while the lease is still in its Initial state, so any
            // other state is refused rather than left with default times.
            var lease = (ILease)base.InitializeLifetimeService();
            if (lease.CurrentState != LeaseState.Initial)
            {
                throw new InvalidOperationException();
            }

            // The object lives forty minutes after it is marshaled, and each call raises the
            // remaining time back to at least forty minutes, so gaps of up to forty minutes
            // between calls keep it alive.
            lease.InitialLeaseTime = TimeSpan.FromMinutes(40);
            lease.RenewOnCallTime = TimeSpan.FromMinutes(40);

            return lease;
        }

        /// <summary>
        /// Creates the item in the calendar; when isSendToAll is false no invitations are sent.
        /// </summary>
        public void Save(bool isSendToAll)
        {
            // Names the Calendar folder directly; true maps to SendToAllAndSaveCopy and false to
            // SendToNone.
            try
            {
                (this._appointment as Appointment).Save(WellKnownFolderName.Calendar, isSendToAll ? SendInvitationsMode.SendToAllAndSaveCopy : SendInvitationsMode.SendToNone);
            }
            catch (Exception ex)
            {
                this.LogComment(ex.ToString());
                throw;
            }
        }

        /// <summary>
        /// Saves into the default folder with invitations always sent, whatever the caller asked
        /// before.
        /// </summary>
        public void SendToAll()
        {
            try
            {
                (this._appointment as Appointment).Save(SendInvitationsMode.SendToAllAndSaveCopy);
            }
            catch (Exception ex)
            {
                LogComment(ex.ToString());
                throw;
            }
        }

        /// <summary>
        /// Applies changes to an existing item, with conflicts resolved automatically; invitations
        /// or cancellations go out only when isSendToAll is true.
        /// </summary>
        public void Update(bool isSendToAll)
        {
            // AutoResolve lets the update go through even when the server copy has changed since
            // the item was bound.
            try
            {
                (this._appointment as Appointment).Update(ConflictResolutionMode.AutoResolve, isSendToAll ? SendInvitationsOrCancellationsMode.SendToAllAndSaveCopy : SendInvitationsOrCancellationsMode.SendToNone);
            }
            catch (Exception ex)
            {
                this.LogComment(ex.ToString());
                throw;
            }
        }

        protected void LogComment(string msg)
        {
            // Every action method's catch block calls this, so failures from any appointment end
            // up in the one list shared with its creator.
            this._logRecords.Add(msg);
        }

        protected void WriteLog(string format, params object[] args)
        {
            // string.Format throws FormatException when format refers to more arguments than args
            // holds, and nothing is added in that case.
            this._logRecords.Add(string.Format(format, args));
        }
    }
}
