// Stand-in for the SharePoint server object model: the web, its users and its User Information
// List. The web's time zone is the setting SHAREPOINT_TIME_ZONE (Etc/UTC when unset).
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Microsoft.SharePoint
{
    public class SPWeb : IDisposable
    {
        public const string SiteUrl = "http://localhost";
        public static readonly Guid WebId = new Guid("0b6f39a3-2f0e-4d8a-9c61-43a0f5b7d2c9");
        private static readonly Dictionary<string, SPUser> Users = new Dictionary<string, SPUser>(StringComparer.OrdinalIgnoreCase);

        internal SPWeb(SPSite site)
        {
            Site = site;
            CurrentUser = EnsureUser(site.UserToken != null ? site.UserToken.LoginName : @"SHAREPOINT\system");
        }

        public Guid ID { get { return WebId; } }

        public string Url { get { return SiteUrl; } }

        public SPSite Site { get; }

        public SPUser CurrentUser { get; }

        public SPList SiteUserInfoList { get; } = new SPList();

        public SPRegionalSettings RegionalSettings
        {
            get { return new SPRegionalSettings(new SPTimeZone(Environment.GetEnvironmentVariable("SHAREPOINT_TIME_ZONE") ?? "Etc/UTC")); }
        }

        public SPUserCollection SiteUsers { get { return new SPUserCollection(Users); } }

        public SPUser EnsureUser(string logonName)
        {
            SPUser user;
            if (string.IsNullOrEmpty(logonName))
                throw new SPException("The user does not exist or is not unique.");
            // Any non-empty login is accepted and added, with ids 1, 2, 3 in order of first use,
            // whereas SharePoint resolves the name against its user directory and throws this
            // SPException for an unknown one.
            if (!Users.TryGetValue(logonName, out user))
            {
                user = new SPUser(Users.Count + 1, logonName, this);
                Users.Add(logonName, user);
                SPList.Items[user.ID] = new Dictionary<string, object> { { "Name", logonName }, { "Title", user.Name } };
            }
            return user;
        }

        /// <summary>An absolute or a server-relative URL; its path is the file's path in the site's folder.</summary>
        public SPFile GetFile(string strUrl)
        {
            Uri uri;
            string path = Uri.TryCreate(strUrl, UriKind.Absolute, out uri) && uri.Scheme != Uri.UriSchemeFile
                ? Uri.UnescapeDataString(uri.AbsolutePath) : strUrl;
            return new SPFile(Path.Combine(SPSite.Folder, path.TrimStart('/')));
        }

        public void Dispose()
        {
        }
    }

    public class SPException : Exception
    {
        public SPException(string message) : base(message) { }
    }

    public class SPUserCollection
    {
        private readonly Dictionary<string, SPUser> _users;

        internal SPUserCollection(Dictionary<string, SPUser> users) { _users = users; }

        public SPUser this[string loginName]
        {
            get
            {
                SPUser user;
                if (!_users.TryGetValue(loginName, out user))
                    throw new SPException("User cannot be found.");
                return user;
            }
        }
    }

    public class SPPrincipal
    {
        internal SPPrincipal(int id, string loginName, SPWeb parentWeb)
        {
            ID = id;
            LoginName = loginName;
            // Name is cut from the login after its last backslash or bar, so SHAREPOINT\system
            // gives system, whereas SharePoint gives the user's stored display name.
            Name = loginName.Substring(loginName.LastIndexOfAny(new[] { '\\', '|' }) + 1);
            ParentWeb = parentWeb;
        }

        public int ID { get; }

        public string LoginName { get; }

        public string Name { get; }

        public SPWeb ParentWeb { get; }
    }

    public class SPUser : SPPrincipal
    {
        internal SPUser(int id, string loginName, SPWeb parentWeb) : base(id, loginName, parentWeb) { }

        public SPUserToken UserToken { get { return new SPUserToken(LoginName); } }

        /// <summary>Null for a user who keeps the site's regional settings.</summary>
        public SPRegionalSettings RegionalSettings { get; set; }
    }

    /// <summary>The User Information List: an item a user, keyed by the user's id.</summary>
    public class SPList
    {
        internal static readonly Dictionary<int, Dictionary<string, object>> Items = new Dictionary<int, Dictionary<string, object>>();

        public SPListItem GetItemById(int id)
        {
            Dictionary<string, object> values;
            if (!Items.TryGetValue(id, out values))
                throw new ArgumentException("Item does not exist.");
            return new SPListItem(values);
        }
    }

    public class SPListItem
    {
        private readonly Dictionary<string, object> _stored;
        private readonly Dictionary<string, object> _values;

        internal SPListItem(Dictionary<string, object> values)
        {
            _stored = values;
            _values = new Dictionary<string, object>(values);
        }

        public SPFieldCollection Fields { get; } = new SPFieldCollection();

        /// <summary>By the field's title.</summary>
        public object this[string fieldName]
        {
            get
            {
                object value;
                // The name is looked up only by field title here, whereas SharePoint's item
                // indexer also accepts a field's internal name.
                _values.TryGetValue(Fields[fieldName].InternalName, out value);
                return value;
            }
            set { _values[Fields[fieldName].InternalName] = value; }
        }

        public string GetFormattedValue(string fieldName)
        {
            // This is plain Convert.ToString of the stored value, whereas SharePoint formats the
            // value by its field type, for example dates by regional settings.
            return Convert.ToString(this[fieldName]);
        }

        public void Update()
        {
            foreach (var pair in _values)
                _stored[pair.Key] = pair.Value;
        }
    }

    public class SPField
    {
        internal SPField(string internalName, string title, bool hidden = false)
        {
            InternalName = internalName;
            Title = title;
            Hidden = hidden;
        }

        public string InternalName { get; }

        public string Title { get; }

        public bool Hidden { get; }

        public object GetFieldValue(string value)
        {
            // The string is returned unchanged, whereas in SharePoint field types such as lookup
            // or user fields parse it into their own value classes.
            return value;
        }
    }

    /// <summary>The fields of the User Information List, with SharePoint's internal names and titles.</summary>
    public class SPFieldCollection : IEnumerable
    {
        private static readonly SPField[] UserInfoFields =
        {
            new SPField("Title", "Name"), new SPField("Name", "Account"), new SPField("EMail", "Work e-mail"),
            new SPField("MobilePhone", "Mobile phone"), new SPField("Notes", "About me"), new SPField("JobTitle", "Title"),
            new SPField("Department", "Department"), new SPField("SipAddress", "SIP Address"), new SPField("TimeZone", "Time Zone"),
            new SPField("UserInfoHidden", "Hidden", true)
        };

        public SPField this[string displayName]
        {
            get
            {
                return UserInfoFields.FirstOrDefault(f => f.Title == displayName)
                    ?? throw new ArgumentException("Value does not fall within the expected range.");
            }
        }

        public bool ContainsField(string fieldName)
        {
            return Find(fieldName) != null;
        }

        /// <summary>By internal name first, then by title.</summary>
        public SPField GetField(string strName)
        {
            return Find(strName) ?? throw new ArgumentException("Field not found: " + strName);
        }

        public IEnumerator GetEnumerator()
        {
            return UserInfoFields.GetEnumerator();
        }

        private static SPField Find(string name)
        {
            return UserInfoFields.FirstOrDefault(f => f.InternalName == name) ?? UserInfoFields.FirstOrDefault(f => f.Title == name);
        }
    }
}
