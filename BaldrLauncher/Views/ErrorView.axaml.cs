/*
 * Error view whose data context is always the shared App.ViewModel.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;

namespace BaldrLauncher.Views;

public partial class ErrorView : UserControl
{
    protected override void OnLoaded(RoutedEventArgs e)
    {
        // Clearing first makes the reassignment below a real change, even for the same instance.
        base.DataContext = null;
        DataContext = App.ViewModel;
        base.OnLoaded(e);
    }
    public ErrorView()
    {
        DataContext = App.ViewModel;
        InitializeComponent();
    }
}
