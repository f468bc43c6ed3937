/*
 * Plain holder for one member's identity and relations, with each property reading and writing its
 * own private field and no checks on the values given.
 */
namespace OneDriveClassifier
{
    public class SPMemberInfo
    {
	#region Class members
        /// <summary>
        /// Unset fields keep their defaults: 0 for the id and null for every string.
        /// </summary>
        private int iSPObjectMemberId;
        private string strSPMemberType;
        private string strSPMemberName;
        private string strSPEmail;
        private string strSPLoginId;

        /// <summary>
        /// Members, member-of and owner are single strings, so any list of names is kept in
        /// whatever text form the caller stores.
        /// </summary>
        private string strSPMembers;
        private string strSPMemberof;
        private string strSPOwner;
	#endregion
        #region Class Properties
        public int id { get => iSPObjectMemberId; set => iSPObjectMemberId = value; }
        public string strMemberType { get => strSPMemberType; set => strSPMemberType = value; }
        public string strName { get => strSPMemberName; set => strSPMemberName = value; }
        public string strEmail { get => strSPEmail; set => strSPEmail = value; }
        public string strLoginId { get => strSPLoginId; set => strSPLoginId = value; }
        public string strMembers { get => strSPMembers; set => strSPMembers = value; }
        public string strMemberof { get => strSPMemberof; set => strSPMemberof = value; }
        public string strOwner { get => strSPOwner; set => strSPOwner = value; }
	#endregion
    }
}
