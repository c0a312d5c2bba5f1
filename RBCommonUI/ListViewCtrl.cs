using System.Windows.Controls;

namespace QuaneMex.Controls
{
    /// <summary>
    /// The list of the app's windows: a ListView whose containers are the ListViewItems (ListBoxItems) the app asks for.
    /// </summary>
    public class ListViewCtrl : ListView
    {
    }
}
