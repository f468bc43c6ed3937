// Stand-in: namespaces that src/ imports and never calls. The library compiles this file in,
// so that its using directives resolve; nothing here is a type.
namespace Aspose.Note.Saving { }
namespace Microsoft.SharePoint.Client.Search.Query { }
namespace Microsoft.Online.SharePoint.TenantAdministration { }
