/*
 * Builds the credential object for a SharePoint connection from a user name and password, picking
 * the kind by the form of the user name; the SPCredentials overload only forwards its two fields.
 */
using Microsoft.SharePoint.Client;
using System.Net;
using System.Security;


namespace OneDriveClassifier
{
    public static class CredentialHelper
    {
        public static ICredentials GetCredentials(string UserName, string Password)
        {

            SecureString securePassword = new SecureString();
            foreach (char c in Password) securePassword.AppendChar(c); //pass the password here            


            if (UserName.Contains("\\")) //This means we need on prem credentials
            {
                return new NetworkCredential(UserName, securePassword);
            }
            else
            {
                return new SharePointOnlineCredentials(UserName, securePassword);
            }

        }
        public static ICredentials GetCredentials(SPCredentials CurrentUserCredentials)
        {
            return GetCredentials(CurrentUserCredentials.UserName, CurrentUserCredentials.Password);
        }
    }
}
