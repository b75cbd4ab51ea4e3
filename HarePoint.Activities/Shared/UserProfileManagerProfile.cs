/*
 * Reads and writes user profile properties through the SharePoint User Profile Service. GetProfile
 * first tries a non-administrative UserProfileManager inside a TemporaryHttpContext for the user,
 * then an administrative manager, then a non-administrative one without that context. It wraps the
 * result in a disposable CustomProfile, which keeps the context alive until the using block ends.
 * Reads accept a property name or a display name, while writes need the exact property name, and
 * Person properties are resolved to a login name first.
 */
using System;
using System.IO;
using System.Linq;
using Microsoft.Office.Server.UserProfiles;
using Microsoft.SharePoint;

namespace HarePoint.Activities.Shared
{
	public class UserProfileManagerProfile : UserProfile
	{
		public UserProfileManagerProfile(ILogComment logger)
			: base(logger)
		{
		}

		public override string GetProperty(SPPrincipal user, string propertyName)
		{
			try
			{
				return GetPropertyImpl(user, propertyName);
			}
			catch (FileNotFoundException)
			{
				// FileNotFoundException is rethrown as NoUpmException, which carries no message or
				// inner exception.
				throw new NoUpmException();
			}
		}

		protected string GetPropertyImpl(SPPrincipal user, string propertyName)
		{
			ProfileValueCollectionBase propertyValue = null;

			using (var profile = GetProfile(user))
			{
				Microsoft.Office.Server.UserProfiles.UserProfile userProfile = profile.UserProfile;

				try
				{
					// An undefined name is swallowed here so that the lookup can retry by display
					// name.
					propertyValue = userProfile.GetProfileValueCollection(propertyName);
				}
				catch (PropertyNotDefinedException)
				{
				}

				if (propertyValue == null)
				{
					try
					{
						// GetPropertyNameByDisplayName falls back to the original name, so an
						// unmatched name repeats the failing lookup and lands in the catch below.
						propertyValue = userProfile.GetProfileValueCollection(
							GetPropertyNameByDisplayName(profile.UserProfile, propertyName));
					}
					catch (PropertyNotDefinedException)
					{
						DumpPropertyNames(profile.UserProfile);
						throw new NoPropertyException(string.Format("Property {0} is not available.", propertyName));
					}
				}
			}

			// This check also covers a null collection returned by either lookup without an
			// exception.
			if (propertyValue == null)
				throw new NoPropertyException(string.Format("Property {0} is not available.", propertyName));

			// A null value yields an empty string rather than null; otherwise the collection's
			// ToString is returned.
			return propertyValue.Value != null ? propertyValue.ToString() : string.Empty;
		}

		private string GetPropertyNameByDisplayName(UserProfileProxy profileProxy, string propertyName)
		{
			Microsoft.Office.Server.UserProfiles.UserProfile profile = profileProxy;
			// The display name and the internal name are both matched case-insensitively, and the
			// first match wins. Example: if a property is displayed as "Job Title", the input "job
			// title" returns that property's internal Name.
			var foundPropertyName = profile.Properties
				.Where(p => propertyName.Equals(p.DisplayName, StringComparison.OrdinalIgnoreCase) ||
					propertyName.Equals(p.Name, StringComparison.OrdinalIgnoreCase))
				.Select(p => p.Name)
				.FirstOrDefault();

			return foundPropertyName ?? propertyName;
		}

		private void DumpPropertyNames(Microsoft.Office.Server.UserProfiles.UserProfile profile)
		{
			foreach (var p in profile.Properties)
				LogComment("Property name: {0}, display name: {1}",
					p.Name, p.DisplayName);
		}

		public override void SetProperty(SPPrincipal user, string propertyName, string value)
		{
			try
			{
				SetPropertyImpl(user, propertyName, value);
			}
			catch (FileNotFoundException)
			{
				throw new NoUpmException();
			}
		}

		protected void SetPropertyImpl(SPPrincipal user, string propertyName, string value)
		{
			using (var profile = GetProfile(user))
			{
				Microsoft.Office.Server.UserProfiles.UserProfile userProfile = profile.UserProfile;
				// Unlike reads, there is no display-name fallback here, so the exact property name
				// must resolve.
				var profileProperty = userProfile.Properties.GetPropertyByName(propertyName);
				if (profileProperty == null)
					throw new NoPropertyException(string.Format("Property {0} is not available.", propertyName));

				// For a Person-type property, the value is resolved with EnsureUser, and the
				// resulting login name is stored instead of the raw input.
				if (profileProperty.CoreProperty != null && profileProperty.CoreProperty.Type == "Person")
				{
					var profileUser = user.ParentWeb.EnsureUser(value);
					value = profileUser.LoginName;
				}

				userProfile[propertyName].Value = value;
				// Commit persists the change; without it the assignment above is not saved.
				userProfile.Commit();
			}
		}

		public class NoUpmException : Exception
		{
			public NoUpmException() : base()
			{
			}
		}

		public class NoPropertyException : Exception
		{
			public NoPropertyException() : base()
			{
			}

			public NoPropertyException(string message) : base(message)
			{
			}
		}

		public class NoUserException : Exception
		{
			public NoUserException() : base()
			{
			}

			public NoUserException(string message) : base(message)
			{
			}

			public NoUserException(string message, Exception inner) : base(message, inner)
			{
			}
		}

		protected class CustomProfile : IDisposable
		{
			private bool disposed;
			protected readonly UserProfileProxy _profile;

			public CustomProfile(UserProfileProxy profile)
			{
				_profile = profile;
			}

			/// <summary>
			/// The finalizer calls Dispose(false), so subclasses skip releasing their managed
			/// objects on that path.
			/// </summary>
			~CustomProfile()
			{
				Dispose(false);
			}

			public UserProfileProxy UserProfile
			{
				get { return _profile; }
			}

			public void Dispose()
			{
				Dispose(true);
				GC.SuppressFinalize(this);
			}

			protected virtual void Dispose(bool disposing)
			{
				if (disposed) return;
				// The base class only records disposal because it holds nothing to release.
				disposed = true;
			}
		}

		protected class CustomContextProfile : CustomProfile
		{
			/// <summary>
			/// This flag is separate from the base's private flag; base.Dispose still runs once
			/// through its own guard.
			/// </summary>
			private bool disposed;
			private readonly TemporaryHttpContext _context;

			public CustomContextProfile(UserProfileProxy profile, TemporaryHttpContext context)
				: base(profile)
			{
				_context = context;
			}

			protected override void Dispose(bool disposing)
			{
				if (disposed) return;

				if (disposing)
				{
					// This ends the temporary HTTP context created in GetProfile, so the profile
					// must be used before the wrapper is disposed.
					_context.Dispose();
				}

				disposed = true;
				base.Dispose(disposing);
			}
		}

		/// <summary>
		/// Holds the profile as an object and converts implicitly to UserProfile; the constructor
		/// rejects null or any other type with ArgumentException.
		/// </summary>
		protected class UserProfileProxy // for backward compatibility with isAdministrative = false
		{
			private object _profile;

			public UserProfileProxy(object profile)
			{
				if (profile == null || !(profile is Microsoft.Office.Server.UserProfiles.UserProfile))
					throw new ArgumentException();
				_profile = profile;
			}

			public static implicit operator Microsoft.Office.Server.UserProfiles.UserProfile(UserProfileProxy obj)
			{
				return (Microsoft.Office.Server.UserProfiles.UserProfile)obj._profile;
			}
		}

		protected CustomProfile GetProfile(SPPrincipal user)
		{
			// The context is created before the try so that it can be disposed if the first
			// attempt fails; on success, ownership passes to CustomContextProfile.
			var context = new TemporaryHttpContext(user.ParentWeb, StringExtension.NormalizeLoginName(user.LoginName));

			try
			{
				var serviceContext = SPServiceContext.GetContext(user.ParentWeb.Site);
				var profileManager = new UserProfileManager(serviceContext, false);
				var profile = profileManager.GetUserProfile(user.LoginName);

				return new CustomContextProfile(new UserProfileProxy(profile), context);

			}
			catch (Exception exception)
			{
				// Any failure here, including a missing user, is only logged, and the fallbacks
				// below follow.
				LogComment("Cannot get user profile using temporary context. {0}",  exception.Message);
				context.Dispose();
			}

			try
			{
				// The second attempt uses administrative mode without the temporary context. Only
				// UnauthorizedAccessException moves on to the third attempt; other exceptions
				// propagate.
				return new CustomProfile(GetProfile(user, true));
			}
			catch (UnauthorizedAccessException exception)
			{
				LogComment("You a not authorized to use User Profile Service in administrative mode. " +
					"Account: {0}, {1}", user.ParentWeb.CurrentUser.Name, exception.Message);
			}

			// The last attempt is non-administrative, and its exceptions reach the caller.
			return new CustomProfile(GetProfile(user, false));
		}

		protected UserProfileProxy GetProfile(SPPrincipal user, bool isAdministrative)
		{
			try
			{
				var serviceContext = SPServiceContext.GetContext(user.ParentWeb.Site);
				var profileManager = new UserProfileManager(serviceContext, isAdministrative);
				var profile = profileManager.GetUserProfile(user.LoginName);

				return new UserProfileProxy(profile);
			}
			catch (UserNotFoundException e)
			{
				// Appends the login name to the message and keeps the original exception as the
				// inner exception.
				throw new NoUserException(e.Message + ", " + user.LoginName, e);
			}
		}
	}

}
