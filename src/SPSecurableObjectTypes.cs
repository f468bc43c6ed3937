/*
 * Tells the three securable object levels apart: web, list and list item.
 */
namespace OneDriveClassifier
{
    public enum SPSecurableObjectTypes
    {
        Web,
        List,
        ListItem
    }
}
