/*
 * Handles the profile command. It makes sure the login is a user of the site and picks the User
 * Information List, or for "upm" the User Profile Service, as the IUserProfile. It sets the
 * property when a value is given and always reads it back through the same object, which reports
 * through ConsoleLog.
 */
using System;
using HarePoint.Activities.Shared;
using Microsoft.Office.Server.UserProfiles;
using Microsoft.SharePoint;

namespace Example
{
    public static partial class Program
    {
        private class ConsoleLog : ILogComment
        {
            public void LogComment(string message)
            {
                Console.WriteLine("log: " + message);
            }

            public void LogComment(string format, params object[] args)
            {
                LogComment(string.Format(format, args));
            }
        }

        /// <summary>
        /// Reads, or sets and reads back, a user's property through the User Information List
        /// ("list") or the User Profile Service ("upm"), whose profile the host creates first.
        /// </summary>
        private static void Profile(string source, string login, string property, string value)
        {
            SPUser user = new SPSite(SPSite.SiteId).OpenWeb().EnsureUser(login);
            IUserProfile profile = new UserInfoListProfile(new ConsoleLog());
            // Any source other than "upm", a typo included, falls back to the list.
            if (source == "upm")
            {
                var manager = new UserProfileManager(SPServiceContext.GetContext(user.ParentWeb.Site), true);
                try
                {
                    // Called only as an existence check: only UserNotFoundException leads to
                    // creation, and other failures reach Run.
                    manager.GetUserProfile(login);
                }
                catch (UserNotFoundException)
                {
                    manager.CreateUserProfile(login);
                }
                profile = new UserProfileManagerProfile(new ConsoleLog());
            }
            if (value != null)
                profile.SetProperty(user, property, value);
            Console.WriteLine("{0} of {1}: {2}", property, login, profile.GetProperty(user, property));
        }
    }
}
