/*
 * Answers identity questions for a Unix server by scanning the local account and group lists that
 * UnixUsers and UnixGroups return, read again on every call with nothing cached. A SEID's Data
 * holds a plain name, or "name:id" in NameID working mode. Compare and GetSEIDFromUnixGroupInfo
 * build that form from a user or group, and GetCleanNameFromSEID strips it back to the bare name
 * for membership matching. The listing methods filter names by substring, and
 * GetSecurityMemberFromName builds on GetSecurityMembers to find one exact name.
 */
using System.Collections.Generic;

using Codice.CM.Common;
using Codice.Utils.Unix;

namespace Codice.CM.Server.GroupInfo
{
    public class UnixServerGroupInfo : IGroupInfo
    {
        /// <summary>
        /// Returns true at the first local account that matches the SEID under Compare, and false
        /// when none matches, including when the account list is empty.
        /// </summary>
        public bool IsKnownSeid ( SEID seid, SEIDWorkingMode mode )
        {
            List<UnixAccount> accounts = UnixUsers.GetLocalUsers( );
            foreach ( UnixAccount account in accounts )
            {
                if ( Compare( seid, account, mode ) )
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Adds a group SEID for each local group whose member names include the SEID's bare name.
        /// The inner break stops a group from being added twice when a name is listed more than
        /// once. In NameID mode, data "alice:1001" matches member "alice", and each matching group
        /// is returned as "groupname:gid".
        /// </summary>
        public SEID[ ] GetSEIDGroups ( SEID seid, SEIDWorkingMode mode )
        {
            List<SEID> groups = new List<SEID>( );
            string SEIDCleanName = GetCleanNameFromSEID( seid, mode );
            List<UnixGroup> unixGroups = UnixGroups.GetLocalGroups( );
            foreach ( UnixGroup gi in unixGroups )
            {
                string[ ] groupMembers = gi.MemberNames;
                foreach ( string member in groupMembers )
                {
                    if ( member.CompareTo( SEIDCleanName ) == 0 )
                    {
                        groups.Add( GetSEIDFromUnixGroupInfo( gi, mode ) );
                        break;
                    }
                }
            }
            return groups.ToArray( );
        }

        /// <summary>
        /// Builds the SEID form of the account and compares it exactly with seid.Data. User "alice"
        /// with id 1001 gives "alice" in Name mode and "alice:1001" in NameID mode.
        /// </summary>
        private bool Compare ( SEID seid, UnixAccount user, SEIDWorkingMode mode )
        {
            string nameToMatch = user.Name;

            //if mode is nameID, then "name" is actually "name:ID"
            if ( mode == SEIDWorkingMode.NameIDWorkingMode )
            {
                nameToMatch = nameToMatch + ":" + user.Id.ToString( );
            }

            return ( seid.Data.CompareTo( nameToMatch ) == 0 );
        }

        /// <summary>
        /// Any mode other than Name and NameID throws CmException.
        /// </summary>
        static private string GetCleanNameFromSEID ( SEID seid, SEIDWorkingMode mode )
        {
            string nameToMatch = string.Empty;
            switch ( mode )
            {
                case SEIDWorkingMode.NameWorkingMode:
                    nameToMatch = seid.Data;
                    break;
                case SEIDWorkingMode.NameIDWorkingMode:
                    try
                    {
                        // The text before the first colon is the name. Data without a colon, such
                        // as "alice", splits into one element and stays "alice".
                        string[ ] auxSplit = seid.Data.Split( ":".ToCharArray( ) );
                        nameToMatch = auxSplit[ 0 ];
                    }
                    catch ( System.Exception )
                    {
                        // The seid may not contains the numeric group info (id) because its an old SEID
                        return seid.Data;
                    }
                    break;
                default:
                    throw new CmException( "INVALID_WORKING_MODE_WINSEID", mode.ToString( ) );
            }
            return nameToMatch;
        }

        /// <summary>
        /// Group SEIDs are created with the group flag set, in the same name or name:gid form that
        /// Compare uses for users.
        /// </summary>
        private SEID GetSEIDFromUnixGroupInfo ( UnixGroup group, SEIDWorkingMode mode )
        {
            string data = group.Name;
            if ( mode == SEIDWorkingMode.NameIDWorkingMode )
            {
                data = data + ":" + group.Id.ToString( );
            }
            return new SEID( data, true );
        }

    #region IGroupInfo Members

        /// <summary>
        /// Users come first and groups after them, both filtered by the same pattern.
        /// </summary>
        public SecurityMember[ ] GetSecurityMembers ( string pattern, SEIDWorkingMode mode )
        {
            SecurityMember[ ] users = GetUsers( pattern, mode );
            SecurityMember[ ] groups = GetGroups( pattern, mode );
            List<SecurityMember> members = new List<SecurityMember>( users );
            members.AddRange( groups );

            return members.ToArray( );
        }

        public SecurityMember[ ] GetUsers ( string pattern, SEIDWorkingMode mode )
        {
            List<SecurityMember> users = new List<SecurityMember>( );

            List<UnixAccount> accounts = UnixUsers.GetLocalUsers( );
            foreach ( UnixAccount account in accounts )
            {
                // A null or empty pattern keeps every account. Otherwise the name must contain the
                // pattern as a case-sensitive substring, so "adm" matches "admin" but not "Admin".
                if ( ( pattern == null ) || ( string.Compare( pattern, string.Empty ) == 0 ) || ( account.Name.IndexOf( pattern ) >= 0 ) )
                {
                    users.Add( new SecurityMember( account.Name, false ) );
                }
            }

            return users.ToArray( );
        }

        public SecurityMember[ ] GetGroups ( string pattern, SEIDWorkingMode mode )
        {
            List<SecurityMember> groups = new List<SecurityMember>( );

            List<UnixGroup> unixGroups = UnixGroups.GetLocalGroups( );
            foreach ( UnixGroup group in unixGroups )
            {
                if ( ( pattern == null ) || ( string.Compare( pattern, string.Empty ) == 0 ) || ( group.Name.IndexOf( pattern ) >= 0 ) )
                {
                    groups.Add( new SecurityMember( group.Name, true ) );
                }
            }

            return groups.ToArray( );
        }

        /// <summary>
        /// Returns only the members of the first local group whose name equals name exactly, all
        /// marked as users. An unknown group gives an empty array.
        /// </summary>
        public SecurityMember[ ] GetGroupMembers ( string name, SEIDWorkingMode mode )
        {
            List<SecurityMember> users = new List<SecurityMember>( );

            List<UnixGroup> unixGroups = UnixGroups.GetLocalGroups( );
            foreach ( UnixGroup group in unixGroups )
            {
                if ( group.Name != name )
                {
                    continue;
                }

                string[ ] groupMembers = group.MemberNames;
                foreach ( string member in groupMembers )
                {
                    users.Add( new SecurityMember( member, false ) );
                }
                break;
            }

            return users.ToArray( );
        }

        /// <summary>
        /// Matching is exact, and users are checked before groups. When a user and a group share a
        /// name, the user is returned; null comes back when nothing matches.
        /// </summary>
        public SecurityMember GetSecurityMemberFromName ( string name, SEIDWorkingMode mode )
        {
            SecurityMember[ ] members = GetSecurityMembers( string.Empty, mode );
            foreach ( SecurityMember member in members )
            {
                if ( member.Name.CompareTo( name ) == 0 )
                {
                    return member;
                }
            }

            return null;
        }

    #endregion
    }
}
