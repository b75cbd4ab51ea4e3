/*
 * When the feature is activated, adds to the owning web application's web.config an authorizedType
 * entry that lets the workflow compiler accept every type in the PrintingActivities namespace of
 * this assembly. The entry is registered as a modification, saved with the web application, and
 * then applied to the configuration files.
 */
using System;
using System.Runtime.InteropServices;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;

namespace PrintingActivities.Features.Activities
{
    /// <summary>
    /// This class handles the event raised during feature activation.
    /// </summary>
    /// <remarks>
    /// The GUID attached to this class may be used during packaging and should not be modified.
    /// </remarks>

    [Guid("a04eb3ee-a6eb-4792-bba3-2dc9fc8dbaca")]
    public class ActivitiesEventReceiver : SPFeatureReceiver
    {
             public override void FeatureActivated(SPFeatureReceiverProperties properties)
             {
                 // Add Web.config modifications
                object parent = properties.Feature.Parent;
                // A Web-scoped feature has an SPWeb parent, whose web application is reached
                // through its site collection; otherwise the parent is cast straight to
                // SPWebApplication.
                SPWebApplication webApp = (parent is SPWeb) ? ((SPWeb)parent).Site.WebApplication :  (SPWebApplication)parent;
                SPWebConfigModification authorizedActivitiesModification = new SPWebConfigModification()
                {
                    Name = "authorizedType[@Assembly='PrintingActivities, Version=1.0.0.0, Culture=neutral, PublicKeyToken=1cb3c7aaf96c040d']",
                    Owner = "HarePoint.Activities",
                    Path = "configuration/System.Workflow.ComponentModel.WorkflowCompiler/authorizedTypes/targetFx",
                    Type = SPWebConfigModification.SPWebConfigModificationType.EnsureChildNode,
                    Value = @"<authorizedType Assembly=""PrintingActivities, Version=1.0.0.0, Culture=neutral, PublicKeyToken=1cb3c7aaf96c040d"" Namespace=""PrintingActivities"" TypeName=""*"" Authorized=""True"" />"
                };
                 webApp.WebConfigModifications.Add(authorizedActivitiesModification);
                 // Update saves the added modification with the web application before
                 // ApplyWebConfigModifications writes the stored list out to web.config.
                 webApp.Update();
                 webApp.WebService.ApplyWebConfigModifications();
             }
    }
}
