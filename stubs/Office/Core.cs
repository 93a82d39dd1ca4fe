// Stand-in for Office's interop assembly (Microsoft.Office.Core): the ribbon types that the add-in uses.
namespace Microsoft.Office.Core
{
    public interface IRibbonExtensibility
    {
        string GetCustomUI(string RibbonID);
    }

    public interface IRibbonUI
    {
        void Invalidate();

        void InvalidateControl(string ControlID);
    }

    public interface IRibbonControl
    {
        string Id { get; }

        object Context { get; }
    }

    public enum RibbonControlSize
    {
        RibbonControlSizeLarge = 1
    }
}
