// Stand-in for Windows Media Center's SDK (Microsoft.MediaCenter.UI.dll): the base class of
// BoxeeLauncher.Application.
namespace Microsoft.MediaCenter.UI
{
    public class ModelItem
    {
    }
}
