/*
 * Reads and writes profile properties through the site's User Information List instead of a
 * profile service. A property name is first translated through ProfileToUserListMapping, and
 * unmapped names pass through unchanged. The name is then checked against the list item's fields
 * and replaced by that field's Title, which is what GetFormattedValue and the item indexer
 * receive. Failures are logged with the property and user name and then rethrown.
 */
using System;
using System.Collections.Generic;
using Microsoft.SharePoint;

namespace HarePoint.Activities.Shared
{
	public class UserInfoListProfile: UserProfile
	{
		/// <summary>
		/// Maps profile property names to list field names. Lookups are case-sensitive, so
		/// "workemail" is not mapped, and the dictionary is public and mutable, so entries added by
		/// callers also take effect.
		/// </summary>
		public readonly Dictionary<string, string> ProfileToUserListMapping = new Dictionary<string, string>();

		public UserInfoListProfile(ILogComment logger)
			: base(logger)
		{
			ProfileToUserListMapping.Add("AboutMe", "Notes");
			ProfileToUserListMapping.Add("AccountName", "Name");
			// AccountName and UserName both resolve to the same field, Name.
			ProfileToUserListMapping.Add("UserName", "Name");
			ProfileToUserListMapping.Add("PreferredName", "Title");
			ProfileToUserListMapping.Add("CellPhone", "MobilePhone");
			ProfileToUserListMapping.Add("SPS-JobTitle", "JobTitle");
			ProfileToUserListMapping.Add("SPS-SipAddress", "SipAddress");
			ProfileToUserListMapping.Add("SPS-TimeZone", "TimeZone");
			ProfileToUserListMapping.Add("WorkEmail", "EMail");
		}

		public override string GetProperty(SPPrincipal user, string propertyName)
		{
			var userItem = GetUserItem(user);
			string fieldName = GetMappedName(propertyName);
			// Example: "WorkEmail" maps to "EMail", and that field's Title is then used to read
			// the formatted value.
			fieldName = FieldNameToDisplayName(userItem, fieldName);

			try
			{
				return userItem.GetFormattedValue(fieldName);
			}
			catch (Exception ex)
			{
				LogComment(string.Format("Can't get value from field {0} for {1}. {2}",
					propertyName, user.Name, ex.ToString()));
				throw;
			}
		}

		public override void SetProperty(SPPrincipal user, string propertyName, string value)
		{
			var userItem = GetUserItem(user);
			propertyName = GetMappedName(propertyName);
			propertyName = FieldNameToDisplayName(userItem, propertyName);

			try
			{
				// GetFieldValue converts the string to the field's value type before assignment,
				// and Update saves the item; a failure in either step is logged and rethrown.
				userItem[propertyName] = userItem.Fields[propertyName].GetFieldValue(value);
				userItem.Update();
			}
			catch (Exception ex)
			{
				LogComment(string.Format("Can't set value to field {0} for {1}. {2}",
					propertyName, user.Name, ex.ToString()));
				throw;
			}

		}

		protected SPListItem GetUserItem(SPPrincipal user)
		{
			// The principal's ID is used as the item ID in the site user info list.
			var userItem = user.ParentWeb.SiteUserInfoList.GetItemById(user.ID);
			if (userItem == null)
				throw new Exception(string.Format("Can't get information about {0}.", user.Name));

			return userItem;
		}

		protected string FieldNameToDisplayName(SPListItem userItem, string fieldName)
		{
			// When the field is missing, the internal names and titles of all visible fields are
			// logged to show valid choices, and then an exception is thrown.
			if (!userItem.Fields.ContainsField(fieldName))
			{
				LogComment(string.Format("Field '{0}' does not exist in the User " +
					 "Information List.", fieldName));
				foreach (SPField field in userItem.Fields)
				{
					if (!field.Hidden)
						LogComment ("InternalName={0}, Title={1}", field.InternalName, field.Title) ;
				}
				throw new Exception(string.Format("Field '{0}' does not exist in " +
					"the User Information List.", fieldName));
			}

			return userItem.Fields.GetField(fieldName).Title;
		}

		protected string GetMappedName(string propertyName)
		{
			// Null becomes an empty string because a Dictionary lookup throws on a null key; an
			// empty name is not mapped and is passed on unchanged.
			if (propertyName == null)
				propertyName = string.Empty;

			string name;
			if (ProfileToUserListMapping.TryGetValue(propertyName, out name))
				propertyName = name;

			return propertyName;
		}
	}
}
