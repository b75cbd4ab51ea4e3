// Stand-in for the SharePoint server object model: one site collection with one web. Its
// documents are the files under the folder that the setting SHAREPOINT_SITE_FOLDER names (a URL's
// path is the file's path below it); users, their User Information List items and the web
// application live in memory.
using System;
using System.Collections.Generic;
using System.IO;
using Microsoft.SharePoint.Administration;

namespace Microsoft.SharePoint
{
    public class SPSite : IDisposable
    {
        public static readonly Guid SiteId = new Guid("5c0a2c4e-57a4-4c43-8e0c-3a7a1d2f0b11");

        public SPSite(string requestUrl)
        {
            if (requestUrl == null)
                throw new ArgumentNullException("requestUrl");
            Uri uri;
            Url = Uri.TryCreate(requestUrl, UriKind.Absolute, out uri) ? uri.GetLeftPart(UriPartial.Authority) : SPWeb.SiteUrl;
        }

        public SPSite(Guid id) : this(id, null)
        {
        }

        public SPSite(Guid id, SPUserToken userToken)
        {
            if (id != SiteId)
                throw new FileNotFoundException("No site collection with the id " + id);
            Url = SPWeb.SiteUrl;
            UserToken = userToken;
        }

        public Guid ID { get { return SiteId; } }

        public string Url { get; }

        public SPUserToken UserToken { get; }

        public SPWebApplication WebApplication { get { return SPWebApplication.Local; } }

        /// <summary>The folder that holds the site's documents.</summary>
        public static string Folder
        {
            get
            {
                return Environment.GetEnvironmentVariable("SHAREPOINT_SITE_FOLDER")
                    ?? Path.Combine(Path.GetTempPath(), "sharepoint-site");
            }
        }

        public SPWeb OpenWeb()
        {
            return new SPWeb(this);
        }

        public SPWeb OpenWeb(Guid gWebId)
        {
            if (gWebId != SPWeb.WebId)
                throw new FileNotFoundException("No web with the id " + gWebId);
            return new SPWeb(this);
        }

        public void Dispose()
        {
        }
    }

    public class SPUserToken
    {
        public SPUserToken(string loginName) { LoginName = loginName; }

        public string LoginName { get; }
    }

    public delegate void CodeToRunElevated();

    public static class SPSecurity
    {
        public static void RunWithElevatedPrivileges(CodeToRunElevated secureCode)
        {
            secureCode();
        }
    }

    public class SPFile
    {
        private readonly string _path;

        internal SPFile(string path) { _path = path; }

        public bool Exists { get { return File.Exists(_path); } }

        public string Name { get { return Path.GetFileName(_path); } }

        public long Length { get { return new FileInfo(_path).Length; } }

        public bool CanOpenFile(bool checkCanGetFileSource)
        {
            return Exists;
        }

        /// <summary>The file's content in memory, as it comes from the content database.</summary>
        public Stream OpenBinaryStream()
        {
            return new MemoryStream(File.ReadAllBytes(_path));
        }

        public Stream OpenBinaryStreamLocked()
        {
            return OpenBinaryStream();
        }

        public byte[] OpenBinaryLocked()
        {
            return File.ReadAllBytes(_path);
        }
    }

    public class SPServiceContext
    {
        private SPServiceContext(SPSite site) { Site = site; }

        /// <summary>Null outside a web request, as in SharePoint.</summary>
        public static SPServiceContext Current { get { return null; } }

        public SPSite Site { get; }

        public static SPServiceContext GetContext(SPSite site)
        {
            return new SPServiceContext(site);
        }
    }

    public class SPTimeZone
    {
        public SPTimeZone(string description) { Description = description; }

        /// <summary>The name of the time zone, as TimeZoneInfo knows it.</summary>
        public string Description { get; }
    }

    public class SPRegionalSettings
    {
        public SPRegionalSettings(SPTimeZone timeZone) { TimeZone = timeZone; }

        public SPTimeZone TimeZone { get; }
    }
}

namespace Microsoft.SharePoint.Utilities
{
    public static class SPUtility
    {
        /// <summary>
        /// The setup folder, here the folder that this stand-in was installed into, which holds
        /// Microsoft.Exchange.WebServices.dll beside it.
        /// </summary>
        public static string GetGenericSetupPath(string strSubdir)
        {
            return System.IO.Path.Combine(System.IO.Path.GetDirectoryName(new Uri(typeof(SPUtility).Assembly.CodeBase).LocalPath), strSubdir);
        }
    }
}
