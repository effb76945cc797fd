// Stand-in for Syncfusion.Windows.Tools.Controls.SplitButton and DropDownMenuItem (the vendor's
// WPF controls are not served here): a plain items control and a plain headered menu item, enough
// for the App's code that walks and relabels them.
using System.Windows.Controls;

namespace Syncfusion.Windows.Tools.Controls;

public class SplitButton : ItemsControl
{
}

public class DropDownMenuItem : HeaderedItemsControl
{
}
