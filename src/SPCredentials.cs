/*
 * Holds a site address plus the user name and password that CredentialHelper turns into an
 * ICredentials object.
 */
namespace OneDriveClassifier
{
    public class SPCredentials

    {
        private string site;
        private string userName;
        private string password;
        public string Site { get => site; set => site = value; }

        public string UserName { get => userName; set => userName = value; }
        public string Password { get => password; set => password = value; }
    }
}
