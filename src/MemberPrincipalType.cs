/*
 * Tells a member principal that is a user apart from a group.
 */
namespace OneDriveClassifier
{
    public enum MemberPrincipalType
    {
        User,
        Group
    }
}
