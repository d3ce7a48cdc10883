/*
 * Two helpers lock down folder access for the built-in Users group. One rewrites an existing
 * folder's ACL: it cuts the folder off from inherited rules, then drops every rule for Users. The
 * other creates a new folder whose ACL denies Users read, write and execute, and grants full
 * control to the creator owner, local system and administrators. Both swallow every exception, so
 * a caller cannot tell whether the change took effect.
 */
using System.IO;
using System.Security.AccessControl;
using System.Security.Principal;

namespace DalveLio.Hub.Security
{
    public static class SecurityUtil
    {
        public static void RemoveUserAccessPermission(string folderPath)
        {
            try
            {
                var dInfo = new DirectoryInfo(folderPath);


                var dSecurity = dInfo.GetAccessControl();
                // Protecting the ACL stops rules inherited from the parent from applying, and the
                // second true keeps them by copying them in as explicit rules, so no access is
                // lost until the Users rules are removed below.
                dSecurity.SetAccessRuleProtection(true, true);
                dInfo.SetAccessControl(dSecurity);
                // Read back, so the copied rules are explicit in memory and can be removed below.
                dSecurity = dInfo.GetAccessControl();


                var sid = new SecurityIdentifier(WellKnownSidType.BuiltinUsersSid, null);
                //remove user access
                var accessRules = dSecurity.GetAccessRules(true, true, typeof(System.Security.Principal.SecurityIdentifier));
                // Rules are matched on the SID value, not an account name, and each matching rule
                // is removed, whether it allows or denies.
                foreach (FileSystemAccessRule fileAccessRuleToRemove in accessRules)
                {
                    if (fileAccessRuleToRemove != null)
                    {
                        if (fileAccessRuleToRemove.IdentityReference.Value.Equals(sid.Value))
                        {
                            dSecurity.RemoveAccessRule(fileAccessRuleToRemove);
                        }
                    }
                }
                // Without this second write the removals stay in memory only, and the folder keeps
                // Users' access.
                dInfo.SetAccessControl(dSecurity);
            }
            catch (Exception)
            {
                //ignore
            }
        }

        public static void CreateDirectory(string folderPath)
        {
            try
            {
                DirectorySecurity security = new DirectorySecurity();
                SecurityIdentifier usersSid = new SecurityIdentifier(WellKnownSidType.BuiltinUsersSid, null);
                SecurityIdentifier creatorOwnerSid = new SecurityIdentifier(WellKnownSidType.CreatorOwnerSid, null);
                SecurityIdentifier systemSid = new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null);
                SecurityIdentifier adminSid = new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null);


                // These constructors set no inheritance flags, so the rules cover the folder
                // itself rather than items created inside it.
                security.AddAccessRule(new FileSystemAccessRule(usersSid, FileSystemRights.WriteData, AccessControlType.Deny));
                security.AddAccessRule(new FileSystemAccessRule(usersSid, FileSystemRights.AppendData, AccessControlType.Deny));
                security.AddAccessRule(new FileSystemAccessRule(usersSid, FileSystemRights.ExecuteFile, AccessControlType.Deny));
                security.AddAccessRule(new FileSystemAccessRule(usersSid, FileSystemRights.ReadData, AccessControlType.Deny));
                security.AddAccessRule(new FileSystemAccessRule(usersSid, FileSystemRights.Write, AccessControlType.Deny));
                security.AddAccessRule(new FileSystemAccessRule(usersSid, FileSystemRights.Read, AccessControlType.Deny));

                security.AddAccessRule(new FileSystemAccessRule(creatorOwnerSid, FileSystemRights.FullControl, AccessControlType.Allow));
                security.AddAccessRule(new FileSystemAccessRule(systemSid, FileSystemRights.FullControl, AccessControlType.Allow));
                security.AddAccessRule(new FileSystemAccessRule(adminSid, FileSystemRights.FullControl, AccessControlType.Allow));

                // The ACL is applied as the folder is created, not set afterwards, and any failure
                // here is swallowed by the catch below.
                security.CreateDirectory(folderPath);
            }
            catch
            {
                //ignore
            }
        }
    }
}
