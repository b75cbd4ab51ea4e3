/*
 * Parses two LicenseType names and compares them through a LicenseChecker made in a fresh
 * application domain, which is always unloaded afterward. It prints either the match or the
 * exception that came back.
 */
using System;
using FenmeBex.CentralAdministration.Activities;

namespace Example
{
    public static partial class Program
    {
        /// <summary>
        /// Compares two license types in a second application domain; a difference comes back
        /// across the domain boundary as DifferentLicenseTypesException.
        /// </summary>
        private static void License(string first, string second)
        {
            // A name that is not in LicenseType throws ArgumentException before any domain is
            // created, and Run reports it.
            var a = (LicenseType)Enum.Parse(typeof(LicenseType), first);
            var b = (LicenseType)Enum.Parse(typeof(LicenseType), second);
            AppDomain domain = CreateDomain("license");
            try
            {
                var checker = (LicenseChecker)domain.CreateInstanceAndUnwrap(typeof(LicenseChecker).Assembly.FullName, typeof(LicenseChecker).FullName);
                checker.Compare(a, b);
                Console.WriteLine("The license types match: {0}", a);
            }
            catch (DifferentLicenseTypesException ex)
            {
                // FriendlyName gives the calling domain, while the inner message names "license",
                // where Compare threw, so both sides of the crossing show.
                Console.WriteLine("{0} in {1}: {2} ({3})", ex.GetType().FullName, AppDomain.CurrentDomain.FriendlyName, ex.Message, ex.InnerException.Message);
            }
            finally
            {
                AppDomain.Unload(domain);
            }
        }
    }

    public class LicenseChecker : MarshalByRefObject
    {
        public void Compare(LicenseType installed, LicenseType required)
        {
            if (installed != required)
                throw new DifferentLicenseTypesException(
                    string.Format("The license types differ: {0} and {1}.", installed, required),
                    new InvalidOperationException("Raised in the application domain " + AppDomain.CurrentDomain.FriendlyName));
        }
    }
}
