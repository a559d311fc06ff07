/*
 * Built-in group identities, names and permission sets, split into Unity and Cloud nested static
 * classes. Each group appears twice: as a SEID built from its name and true, and as a string
 * constant in Names. The SEIDs repeat the literals instead of reading the Names constants, so a
 * rename must change both. Only Cloud defines which permission flags its groups are granted.
 */
using Codice.CM.Common;
namespace Codice.CM.Server
{
    internal static class DefaultGroups
    {
        /// <summary>
        /// Unity defines one group, organization-admins, plus a name suffix.
        /// </summary>
        internal static class Unity
        {
            internal static class Seids
            {
                /// <summary>
                /// Its literal must stay equal to Names.OrganizationAdmins.
                /// </summary>
                internal static readonly SEID OrganizationAdmins =
                    new("organization-admins", true);
            }

            internal static class Names
            {
                internal const string OrganizationAdmins = "organization-admins";
                /// <summary>
                /// A suffix, not a full name; appended to OrganizationAdmins it reads
                /// organization-admins-ro.
                /// </summary>
                internal const string ReadOnlySuffix = "-ro";
            }
        }

        /// <summary>
        /// Cloud has two groups, each with a SEID, a name and a granted permission set.
        /// </summary>
        internal static class Cloud
        {
            internal static class Seids
            {
                /// <summary>
                /// These strings must match Names.Administrators and Names.Developers below.
                /// </summary>
                internal static readonly SEID Administrators = new("Administrators", true);
                internal static readonly SEID Developers = new("Developers", true);
            }

            internal static class Granted
            {
                /// <summary>
                /// A const OR of flags, fixed at compile time; it holds every Developers flag plus
                /// chgperm, chgowner, mktrigger, rmtrigger, rmchangeset, rmrepository and purge, 29
                /// names in all against 22.
                /// </summary>
                internal const Permissions Administrators =
                    Permissions.chgperm |
                    Permissions.view |
                    Permissions.rm |
                    Permissions.read |
                    Permissions.chgowner |
                    Permissions.rename |
                    Permissions.mkrepository |
                    Permissions.change |
                    Permissions.add |
                    Permissions.mktoplevelbranch |
                    Permissions.mktrigger |
                    Permissions.rmchangeset |
                    Permissions.mkattr |
                    Permissions.mklabel |
                    Permissions.replicateread |
                    Permissions.rmrepository |
                    Permissions.replicatewrite |
                    Permissions.move |
                    Permissions.rmtrigger |
                    Permissions.rmattr |
                    Permissions.rmlabel |
                    Permissions.ci |
                    Permissions.applylabel |
                    Permissions.mergefrom |
                    Permissions.mkchildbranch |
                    Permissions.applyattr |
                    Permissions.changecomment |
                    Permissions.configlocks |
                    Permissions.purge;

                /// <summary>
                /// Listed separately from Administrators, so a flag added here is not added there;
                /// keep the two lists in step by hand.
                /// </summary>
                internal const Permissions Developers =
                    Permissions.view |
                    Permissions.rm |
                    Permissions.read |
                    Permissions.rename |
                    Permissions.mkrepository |
                    Permissions.change |
                    Permissions.add |
                    Permissions.mktoplevelbranch |
                    Permissions.mkattr |
                    Permissions.mklabel |
                    Permissions.replicateread |
                    Permissions.replicatewrite |
                    Permissions.move |
                    Permissions.rmattr |
                    Permissions.rmlabel |
                    Permissions.ci |
                    Permissions.applylabel |
                    Permissions.mergefrom |
                    Permissions.mkchildbranch |
                    Permissions.applyattr |
                    Permissions.changecomment |
                    Permissions.configlocks;
            }

            /// <summary>
            /// Being const, these values are copied into each use at compile time, unlike the
            /// readonly SEIDs above.
            /// </summary>
            internal static class Names
            {
                internal const string Administrators = "Administrators";
                internal const string Developers = "Developers";
            }
        }
    }
}
