using Avalonia.Controls;

namespace BaldrLauncher.Views;

public partial class ErrorView : UserControl
{
    protected override void OnLoaded()
    {
        // Clearing first makes the reassignment a real change, refreshing bindings.
        base.DataContext = null;
        DataContext = App.ViewModel;
        base.OnLoaded();
    }
    public ErrorView()
    {
        DataContext = App.ViewModel;
        InitializeComponent();
    }
}
