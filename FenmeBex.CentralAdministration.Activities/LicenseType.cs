/*
 * Declares a three-value license enum and a serializable exception derived from
 * ApplicationException with the usual four constructors.
 */
using System;

namespace FenmeBex.CentralAdministration.Activities
{
    public enum LicenseType
    {
        /// <summary>
        /// With no explicit values, members number 0, 1, 2 in declaration order, so Trial &lt;
        /// Limited &lt; Full when compared numerically.
        /// </summary>
        Trial,
        Limited,
        Full
    }

    [Serializable]
    public class DifferentLicenseTypesException : ApplicationException
    {
        public DifferentLicenseTypesException()
        {
        }

        public DifferentLicenseTypesException(string message)
            : base(message)
        {
        }

        public DifferentLicenseTypesException(string message, Exception inner)
            : base(message, inner)
        {
        }

        /// <summary>
        /// Lets serialization rebuild the exception from SerializationInfo, matching the
        /// [Serializable] attribute.
        /// </summary>
        protected DifferentLicenseTypesException(
            System.Runtime.Serialization.SerializationInfo info,
            System.Runtime.Serialization.StreamingContext context)
            : base(info, context)
        {
        }
    }
}
