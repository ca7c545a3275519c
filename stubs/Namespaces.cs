// Stand-in for SharePoint 2010, not SharePoint: the project imports these namespaces but calls
// nothing in them, so each holds one empty class only to exist.
namespace Microsoft.SharePoint.Utilities
{
    public static class SPUtility
    {
    }
}

namespace Microsoft.SharePoint.Administration
{
    public class SPFarm
    {
    }
}

namespace Microsoft.SharePoint.Security
{
    public class SharePointPermissionAttribute
    {
    }
}
