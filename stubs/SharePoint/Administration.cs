// Stand-in for SharePoint's features and web applications. The web application's web.config is
// the file that the setting SHAREPOINT_WEB_CONFIG names (web.config in the current folder when unset).
using System;
using System.Collections.ObjectModel;
using System.Collections.Generic;
using System.Xml;
using Microsoft.SharePoint.Administration;

namespace Microsoft.SharePoint
{
    public class SPFeature
    {
        public SPFeature(object parent) { Parent = parent; }

        /// <summary>The web or web application that the feature is activated on.</summary>
        public object Parent { get; }
    }

    public class SPFeatureReceiverProperties
    {
        public SPFeature Feature { get; set; }
    }

    public abstract class SPFeatureReceiver
    {
        public virtual void FeatureActivated(SPFeatureReceiverProperties properties)
        {
        }
    }
}

namespace Microsoft.SharePoint.Administration
{
    public class SPWebConfigModification
    {
        public enum SPWebConfigModificationType { EnsureChildNode, EnsureAttribute, EnsureSection }

        public string Name { get; set; }

        public string Owner { get; set; }

        public string Path { get; set; }

        public SPWebConfigModificationType Type { get; set; }

        public string Value { get; set; }
    }

    public class SPWebApplication
    {
        public static readonly SPWebApplication Local = new SPWebApplication();
        private readonly List<SPWebConfigModification> _stored = new List<SPWebConfigModification>();

        public SPWebApplication()
        {
            WebService = new SPWebService(this);
        }

        public Collection<SPWebConfigModification> WebConfigModifications { get; } = new Collection<SPWebConfigModification>();

        public SPWebService WebService { get; }

        public void Update()
        {
            _stored.Clear();
            _stored.AddRange(WebConfigModifications);
        }

        /// <summary>Applies the stored EnsureChildNode modifications to web.config.</summary>
        internal void ApplyWebConfigModifications()
        {
            string file = Environment.GetEnvironmentVariable("SHAREPOINT_WEB_CONFIG") ?? "web.config";
            var doc = new XmlDocument();
            doc.Load(file);
            foreach (var modification in _stored)
            {
                // Only EnsureChildNode entries are applied here, whereas SharePoint also applies
                // EnsureAttribute and EnsureSection modifications.
                if (modification.Type != SPWebConfigModification.SPWebConfigModificationType.EnsureChildNode)
                    continue;
                XmlNode parent = doc.SelectSingleNode(modification.Path)
                    ?? throw new InvalidOperationException("web.config has no node at " + modification.Path);
                if (parent.SelectSingleNode(modification.Name) != null)
                    continue;
                XmlDocumentFragment fragment = doc.CreateDocumentFragment();
                fragment.InnerXml = modification.Value;
                parent.AppendChild(fragment);
            }
            doc.Save(file);
        }
    }

    public class SPWebService
    {
        private readonly SPWebApplication _webApplication;

        internal SPWebService(SPWebApplication webApplication) { _webApplication = webApplication; }

        /// <summary>
        /// This applies only the one web application that created this service, whereas
        /// SharePoint's web service applies the modifications of every web application it holds.
        /// </summary>
        public void ApplyWebConfigModifications()
        {
            _webApplication.ApplyWebConfigModifications();
        }
    }
}
