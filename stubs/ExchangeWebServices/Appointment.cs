// Stand-in for the managed EWS API: calendar items, folders and searches, over the calendars
// that ExchangeService holds in memory.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace Microsoft.Exchange.WebServices.Data
{
    public enum MeetingResponseType { Unknown, Organizer, Tentative, Accept, Decline, NoResponseReceived }

    public class ServiceResponseException : Exception
    {
        public ServiceResponseException(string message) : base(message) { }
    }

    public abstract class Item
    {
        protected Item(ExchangeService service) { Service = service; }

        public ExchangeService Service { get; }

        public abstract void Load();
    }

    public class Appointment : Item
    {
        private static readonly ExtendedPropertyDefinition CleanGlobalObjectId = new ExtendedPropertyDefinition(DefaultExtendedPropertySet.Meeting, 0x23, MapiPropertyType.Binary);
        private Dictionary<ExtendedPropertyDefinition, object> _extendedProperties = new Dictionary<ExtendedPropertyDefinition, object>();

        public Appointment(ExchangeService service) : base(service) { }

        public string Id { get; private set; }

        public string Subject { get; set; }

        public string Location { get; set; }

        public MessageBody Body { get; set; }

        public DateTime Start { get; set; }

        public DateTime End { get; set; }

        public Importance Importance { get; set; } = Importance.Normal;

        public bool AllowNewTimeProposal { get; set; } = true;

        public bool IsResponseRequested { get; set; } = true;

        public int ReminderMinutesBeforeStart { get; set; } = 15;

        public AttendeeCollection RequiredAttendees { get; private set; } = new AttendeeCollection();

        public AttendeeCollection OptionalAttendees { get; private set; } = new AttendeeCollection();

        /// <summary>The last response to the meeting, recorded by Accept, AcceptTentatively and Decline.</summary>
        public MeetingResponseType MyResponseType { get; private set; } = MeetingResponseType.Organizer;

        public bool TryGetProperty<T>(ExtendedPropertyDefinition propertyDefinition, out T value)
        {
            object found;
            bool has = _extendedProperties.TryGetValue(propertyDefinition, out found);
            value = has ? (T)found : default(T);
            return has;
        }

        public override void Load()
        {
            Load(new PropertySet(BasePropertySet.FirstClassProperties));
        }

        public void Load(PropertySet propertySet)
        {
            Appointment stored = Stored();
            if (propertySet.BasePropertySet == BasePropertySet.FirstClassProperties)
                CopyProperties(stored, this);
            CopyExtendedProperties(stored, this, propertySet);
        }

        public void Save(SendInvitationsMode sendInvitationsMode)
        {
            Save(WellKnownFolderName.Calendar, sendInvitationsMode);
        }

        /// <summary>Creates the item with an id and a clean global object id.</summary>
        public void Save(WellKnownFolderName destinationFolderName, SendInvitationsMode sendInvitationsMode)
        {
            if (Id != null)
                throw new InvalidOperationException("This operation can't be performed because this service object already has an ID.");
            Id = Guid.NewGuid().ToString("N");
            var stored = new Appointment(Service);
            CopyProperties(this, stored);
            stored._extendedProperties[CleanGlobalObjectId] = Guid.NewGuid().ToByteArray();
            Service.Calendar.Add(stored);
            if (sendInvitationsMode != SendInvitationsMode.SendToNone)
                Send("Invitation");
        }

        /// <summary>
        /// conflictResolutionMode is ignored in this stub, and the stored item is always
        /// overwritten with this object's fields, unlike EWS, which sends the mode to the server.
        /// </summary>
        public void Update(ConflictResolutionMode conflictResolutionMode, SendInvitationsOrCancellationsMode sendInvitationsOrCancellationsMode)
        {
            CopyProperties(this, Stored());
            if (sendInvitationsOrCancellationsMode != SendInvitationsOrCancellationsMode.SendToNone)
                Send("Update");
        }

        public void Accept(bool sendResponse)
        {
            Respond(MeetingResponseType.Accept, sendResponse);
        }

        public void AcceptTentatively(bool sendResponse)
        {
            Respond(MeetingResponseType.Tentative, sendResponse);
        }

        public void Decline(bool sendResponse)
        {
            Respond(MeetingResponseType.Decline, sendResponse);
        }

        public void CancelMeeting()
        {
            Delete(DeleteMode.MoveToDeletedItems, SendCancellationsMode.SendOnlyToAll);
        }

        /// <summary>
        /// deleteMode is ignored in this stub, and the item leaves the calendar in every mode,
        /// unlike EWS, where SoftDelete and MoveToDeletedItems keep it recoverable.
        /// </summary>
        public void Delete(DeleteMode deleteMode, SendCancellationsMode sendCancellationsMode)
        {
            Service.Calendar.Remove(Stored());
            if (sendCancellationsMode != SendCancellationsMode.SendToNone)
                Send("Cancellation");
        }

        internal bool Matches(ExtendedPropertyDefinition propertyDefinition, object value)
        {
            object found;
            return _extendedProperties.TryGetValue(propertyDefinition, out found)
                && Equals(found is byte[] ? Convert.ToBase64String((byte[])found) : found, value);
        }

        internal Appointment Found(PropertySet propertySet)
        {
            var item = new Appointment(Service) { Id = Id };
            CopyExtendedProperties(this, item, propertySet);
            return item;
        }

        private void Respond(MeetingResponseType response, bool sendResponse)
        {
            MyResponseType = Stored().MyResponseType = response;
            if (sendResponse)
                ExchangeService.ServerLog.Add(string.Format("{0} \"{1}\" sent to the organizer", response, Subject));
        }

        private void Send(string message)
        {
            foreach (var attendee in RequiredAttendees.Concat(OptionalAttendees))
                ExchangeService.ServerLog.Add(string.Format("{0} \"{1}\" sent to {2}", message, Subject, attendee.Address));
        }

        private Appointment Stored()
        {
            if (Id == null)
                throw new InvalidOperationException("This operation can't be performed because this service object doesn't have an Id.");
            return Service.Calendar.FirstOrDefault(a => a.Id == Id)
                ?? throw new ServiceResponseException("The specified object was not found in the store.");
        }

        /// <summary>Copies the first-class properties, attendee lists as new lists.</summary>
        private static void CopyProperties(Appointment from, Appointment to)
        {
            foreach (FieldInfo field in typeof(Appointment).GetFields(BindingFlags.Instance | BindingFlags.NonPublic))
                if (field.Name != "_extendedProperties")
                    field.SetValue(to, field.GetValue(from));
            to.RequiredAttendees = new AttendeeCollection();
            to.RequiredAttendees.AddRange(from.RequiredAttendees);
            to.OptionalAttendees = new AttendeeCollection();
            to.OptionalAttendees.AddRange(from.OptionalAttendees);
        }

        private static void CopyExtendedProperties(Appointment from, Appointment to, PropertySet propertySet)
        {
            foreach (var definition in propertySet.AdditionalProperties.OfType<ExtendedPropertyDefinition>())
                if (from._extendedProperties.ContainsKey(definition))
                    to._extendedProperties[definition] = from._extendedProperties[definition];
        }
    }

    public class Folder
    {
        private readonly ExchangeService _service;

        private Folder(ExchangeService service) { _service = service; }

        /// <summary>
        /// The folder name is ignored in this stub and no server call is made, so every bound
        /// folder searches the mailbox's calendar. EWS instead binds to the named folder and fails
        /// if it is not there.
        /// </summary>
        public static Folder Bind(ExchangeService service, WellKnownFolderName name)
        {
            return new Folder(service);
        }

        /// <summary>One page of the items that match, each with the view's extended properties only.</summary>
        public FindItemsResults<Item> FindItems(SearchFilter searchFilter, ItemView view)
        {
            var matches = _service.Calendar.Where(searchFilter.Matches).ToList();
            var page = matches.Skip(view.Offset).Take(view.PageSize).Select(a => (Item)a.Found(view.PropertySet)).ToList();
            bool more = view.Offset + page.Count < matches.Count;
            return new FindItemsResults<Item>(page, more, more ? view.Offset + page.Count : (int?)null);
        }
    }

    public abstract class SearchFilter
    {
        internal abstract bool Matches(Appointment appointment);

        public sealed class IsEqualTo : SearchFilter
        {
            private readonly ExtendedPropertyDefinition _property;
            private readonly object _value;

            /// <summary>
            /// Only extended property definitions are accepted in this stub, and any other
            /// definition throws InvalidCastException. EWS also filters on schema properties such
            /// as the subject.
            /// </summary>
            public IsEqualTo(PropertyDefinitionBase propertyDefinition, object value)
            {
                _property = (ExtendedPropertyDefinition)propertyDefinition;
                _value = value;
            }

            internal override bool Matches(Appointment appointment)
            {
                return appointment.Matches(_property, _value);
            }
        }
    }

    public sealed class ItemView
    {
        public ItemView(int pageSize) { PageSize = pageSize; }

        public int PageSize { get; }

        public int Offset { get; set; }

        public PropertySet PropertySet { get; set; } = new PropertySet(BasePropertySet.FirstClassProperties);
    }

    public sealed class FindItemsResults<T> : IEnumerable<T>
    {
        private readonly List<T> _items;

        internal FindItemsResults(List<T> items, bool moreAvailable, int? nextPageOffset)
        {
            _items = items;
            MoreAvailable = moreAvailable;
            NextPageOffset = nextPageOffset;
        }

        public bool MoreAvailable { get; }

        public int? NextPageOffset { get; }

        public IEnumerator<T> GetEnumerator()
        {
            return _items.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }
}
