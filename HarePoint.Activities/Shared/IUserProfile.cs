/*
 * Contract for reading and writing a named profile property of a SharePoint principal as a string.
 */
using Microsoft.SharePoint;

namespace HarePoint.Activities.Shared
{
    public interface IUserProfile
    {
        string GetProperty(SPPrincipal user, string propertyName);
        void SetProperty(SPPrincipal user, string propertyName, string value);
    }
}
