// Empty stand-ins for namespaces that the code imports with a using directive but of which
// nothing is used (their packages are not served here).
namespace Ookii.Dialogs.Wpf { }
namespace Microsoft.WindowsAPICodePack.ApplicationServices { }
namespace Microsoft.Office.Core { }
namespace AddinExpress.MSO { }
