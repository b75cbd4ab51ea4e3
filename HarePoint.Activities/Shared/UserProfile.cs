/*
 * Abstract base for reading and writing user profile properties, leaving GetProperty and
 * SetProperty to subclasses. Both LogComment overloads pass messages to the logger given at
 * construction and drop them silently when that logger is null.
 */
namespace HarePoint.Activities.Shared
{
    using Microsoft.SharePoint;
    using Microsoft.Office.Server.UserProfiles;

    public abstract class UserProfile : IUserProfile, ILogComment
    {
        private ILogComment _logger;

        public UserProfile(ILogComment logger)
        {
            this._logger = logger;
        }

        public abstract string GetProperty(SPPrincipal user, string propertyName);

        public void LogComment(string message)
        {
            if (this._logger != null)
            {
                this._logger.LogComment(message);
            }
        }

        public void LogComment(string format, params object[] args)
        {
            if (this._logger != null)
            {
                this._logger.LogComment(format, args);
            }
        }

        public abstract void SetProperty(SPPrincipal user, string propertyName, string value);
    }
}
