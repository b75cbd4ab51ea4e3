// Stand-in for the User Profile Service (Microsoft.Office.Server.UserProfiles): profiles live in
// memory, with a plain set of properties, each with its display name.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Microsoft.SharePoint;

namespace Microsoft.Office.Server.UserProfiles
{
    public class UserNotFoundException : Exception
    {
        public UserNotFoundException(string message) : base(message) { }
    }

    public class PropertyNotDefinedException : Exception
    {
        public PropertyNotDefinedException(string message) : base(message) { }
    }

    public class CoreProperty
    {
        public string Type { get; internal set; }
    }

    public class ProfileSubtypeProperty
    {
        internal ProfileSubtypeProperty(string name, string displayName, string type = "string")
        {
            Name = name;
            DisplayName = displayName;
            CoreProperty = new CoreProperty { Type = type };
        }

        public string Name { get; }

        public string DisplayName { get; }

        public CoreProperty CoreProperty { get; }
    }

    public class ProfileSubtypePropertyManager : IEnumerable<ProfileSubtypeProperty>
    {
        internal static readonly ProfileSubtypePropertyManager Instance = new ProfileSubtypePropertyManager();

        private readonly ProfileSubtypeProperty[] _properties =
        {
            new ProfileSubtypeProperty("AccountName", "Account name"), new ProfileSubtypeProperty("PreferredName", "Name"),
            new ProfileSubtypeProperty("WorkEmail", "Work email"), new ProfileSubtypeProperty("CellPhone", "Mobile phone"),
            new ProfileSubtypeProperty("AboutMe", "About me"), new ProfileSubtypeProperty("Department", "Department"),
            new ProfileSubtypeProperty("SPS-JobTitle", "Job Title"), new ProfileSubtypeProperty("Manager", "Manager", "Person")
        };

        /// <summary>Null when there is no such property.</summary>
        public ProfileSubtypeProperty GetPropertyByName(string name)
        {
            return _properties.FirstOrDefault(p => p.Name == name);
        }

        public IEnumerator<ProfileSubtypeProperty> GetEnumerator()
        {
            return ((IEnumerable<ProfileSubtypeProperty>)_properties).GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }

    public class ProfileValueCollectionBase
    {
        public object Value { get; set; }

        public override string ToString()
        {
            return Convert.ToString(Value);
        }
    }

    /// <summary>
    /// This holds a single Value only, whereas the service's value collection can hold several
    /// values for a multi-valued property, added with Add and read by enumeration.
    /// </summary>
    public class UserProfileValueCollection : ProfileValueCollectionBase
    {
    }

    public class UserProfile
    {
        private readonly Dictionary<string, object> _stored;
        private readonly Dictionary<string, UserProfileValueCollection> _values;

        internal UserProfile(Dictionary<string, object> stored)
        {
            _stored = stored;
            _values = Properties.ToDictionary(p => p.Name, p =>
            {
                object value;
                stored.TryGetValue(p.Name, out value);
                return new UserProfileValueCollection { Value = value };
            });
        }

        public ProfileSubtypePropertyManager Properties { get { return ProfileSubtypePropertyManager.Instance; } }

        public UserProfileValueCollection this[string strPropName]
        {
            get { return (UserProfileValueCollection)GetProfileValueCollection(strPropName); }
        }

        public ProfileValueCollectionBase GetProfileValueCollection(string propertyName)
        {
            UserProfileValueCollection value;
            if (propertyName == null || !_values.TryGetValue(propertyName, out value))
                throw new PropertyNotDefinedException("Property Not Defined: " + propertyName);
            return value;
        }

        /// <summary>Nothing is kept until Commit.</summary>
        public void Commit()
        {
            foreach (var pair in _values)
                _stored[pair.Key] = pair.Value.Value;
        }
    }

    public class UserProfileManager
    {
        private static readonly Dictionary<string, Dictionary<string, object>> Profiles = new Dictionary<string, Dictionary<string, object>>(StringComparer.OrdinalIgnoreCase);

        public UserProfileManager(SPServiceContext serviceContext, bool IgnoreUserPrivacy)
        {
            // IgnoreUserPrivacy is ignored here, so every property value is returned whatever its
            // privacy setting, whereas the service applies the privacy policy when this is false.
            if (serviceContext == null)
                throw new ArgumentNullException("serviceContext");
        }

        public UserProfile GetUserProfile(string strAccountName)
        {
            Dictionary<string, object> profile;
            if (!Profiles.TryGetValue(strAccountName, out profile))
                throw new UserNotFoundException("A user profile cannot be found");
            return new UserProfile(profile);
        }

        public UserProfile CreateUserProfile(string strAccountName)
        {
            if (Profiles.ContainsKey(strAccountName))
                throw new InvalidOperationException("A user profile already exists for " + strAccountName);
            Profiles[strAccountName] = new Dictionary<string, object>
            {
                { "AccountName", strAccountName },
                { "PreferredName", strAccountName.Substring(strAccountName.LastIndexOf('\\') + 1) }
            };
            return GetUserProfile(strAccountName);
        }
    }
}
