/*
 * Code-behind for the MainView user control; it only loads its markup.
 */
using Avalonia.Controls;

namespace BaldrLauncher.Views;

public partial class MainView : UserControl
{
    public MainView()
    {
        InitializeComponent();
    }
}
