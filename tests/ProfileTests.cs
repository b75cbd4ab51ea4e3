/*
 * Tests UserInfoListProfile and UserProfileManagerProfile, the two stores behind GetProperty and
 * SetProperty, with this class passed in as the ILogComment sink so that what they log lands in
 * _log. Values are written with the profile command of Host.Run and read back through the classes,
 * with users obtained by EnsureUser on the stub site. The last test loads the profile class in a
 * separate AppDomain lacking the UserProfiles assembly to check which exception it fails with.
 */
using System;
using System.Collections.Generic;
using System.IO;
using HarePoint.Activities.Shared;
using Microsoft.SharePoint;
using Xunit;

namespace Tests
{
    public class ProfileTests : ILogComment
    {
        /// <summary>
        /// xUnit makes a new instance per test, so the log starts empty in each test.
        /// </summary>
        private readonly List<string> _log = new List<string>();

        public void LogComment(string message)
        {
            _log.Add(message);
        }

        public void LogComment(string format, params object[] args)
        {
            _log.Add(string.Format(format, args));
        }

        private static SPUser User(string login)
        {
            return new SPSite(SPSite.SiteId).OpenWeb().EnsureUser(login);
        }

        [Fact]
        public void UserInfoListSetsAndReadsThroughTheMapping()
        {
            Assert.Contains(@"WorkEmail of contoso\eve: eve@contoso.com", Host.Run("profile", "list", @"contoso\eve", "WorkEmail", "eve@contoso.com"));
            var profile = new UserInfoListProfile(this);
            // The value set by the internal name WorkEmail is read back by its title Work e-mail.
            Assert.Equal("eve@contoso.com", profile.GetProperty(User(@"contoso\eve"), "Work e-mail"));
            profile.SetProperty(User(@"contoso\eve"), "Department", "Sales");
            Assert.Equal("Sales", profile.GetProperty(User(@"contoso\eve"), "Department"));
            // PreferredName gives the login without its domain even though it was never set.
            Assert.Equal("eve", profile.GetProperty(User(@"contoso\eve"), "PreferredName"));
        }

        [Fact]
        public void UserInfoListLogsVisibleFieldsOfAMissingOne()
        {
            var ex = Assert.Throws<Exception>(() => new UserInfoListProfile(this).GetProperty(User(@"contoso\eve"), "Shoe"));
            Assert.Equal("Field 'Shoe' does not exist in the User Information List.", ex.Message);
            // The missing field is logged along with the list's visible fields, and the hidden one
            // is left out.
            Assert.Contains("InternalName=EMail, Title=Work e-mail", _log);
            Assert.DoesNotContain("InternalName=UserInfoHidden, Title=Hidden", _log);
        }

        [Fact]
        public void ProfileServiceSetsAndReadsByNameOrDisplayName()
        {
            Assert.Contains(@"AboutMe of contoso\fay: Hi", Host.Run("profile", "upm", @"contoso\fay", "AboutMe", "Hi"));
            var profile = new UserProfileManagerProfile(this);
            Assert.Equal("Hi", profile.GetProperty(User(@"contoso\fay"), "About me"));
            // A property never set reads as an empty string, not null.
            Assert.Equal(string.Empty, profile.GetProperty(User(@"contoso\fay"), "Department"));
            // The second user must exist before it can be made the manager.
            User(@"contoso\gus");
            profile.SetProperty(User(@"contoso\fay"), "Manager", @"CONTOSO\GUS");
            // A manager given in upper case reads back as the stored login in lower case.
            Assert.Equal(@"contoso\gus", profile.GetProperty(User(@"contoso\fay"), "Manager"));
        }

        [Fact]
        public void ProfileServiceReportsMissingPropertiesAndUsers()
        {
            Host.Run("profile", "upm", @"contoso\fay", "AboutMe");
            var profile = new UserProfileManagerProfile(this);
            Assert.Throws<UserProfileManagerProfile.NoPropertyException>(() => profile.GetProperty(User(@"contoso\fay"), "Shoe"));
            Assert.Contains("Property name: WorkEmail, display name: Work email", _log);
            var ex = Assert.Throws<UserProfileManagerProfile.NoUserException>(() => profile.GetProperty(User(@"contoso\nobody"), "AboutMe"));
            // The message ends with the login of the user that has no profile.
            Assert.EndsWith(@", contoso\nobody", ex.Message);
        }

        /// <summary>Runs in a domain whose folder lacks Microsoft.Office.Server.UserProfiles.dll.</summary>
        public class WithoutProfileService : MarshalByRefObject
        {
            public string Read()
            {
                try
                {
                    // A null logger is passed; either the read succeeds or the type name of the
                    // exception is returned.
                    new UserProfileManagerProfile(null).GetProperty(User(@"contoso\hal"), "AboutMe");
                    return "read";
                }
                catch (Exception ex)
                {
                    // Only a string crosses the domain boundary, so the test compares type names.
                    return ex.GetType().Name;
                }
            }
        }

        [Fact]
        public void ProfileServiceAbsentIsNoUpmException()
        {
            string folder = Path.Combine(Path.GetTempPath(), "no-upm");
            Directory.CreateDirectory(folder);
            // Every assembly except the profile service one is copied, so that one alone is
            // missing in the new domain.
            foreach (string file in Directory.GetFiles(Host.Folder, "*.dll"))
                if (!file.EndsWith("Microsoft.Office.Server.UserProfiles.dll"))
                    File.Copy(file, Path.Combine(folder, Path.GetFileName(file)), true);
            // ApplicationBase points at the copied folder, so assemblies resolve from there.
            AppDomain domain = AppDomain.CreateDomain("no-upm", null, new AppDomainSetup { ApplicationBase = folder });
            try
            {
                // The class derives from MarshalByRefObject, so this returns a proxy and Read runs
                // inside the new domain.
                var reader = (WithoutProfileService)domain.CreateInstanceAndUnwrap(typeof(WithoutProfileService).Assembly.FullName, typeof(WithoutProfileService).FullName);
                Assert.Equal("NoUpmException", reader.Read());
            }
            finally
            {
                // Unloading in finally frees the domain even when the assertion fails.
                AppDomain.Unload(domain);
            }
        }
    }
}
