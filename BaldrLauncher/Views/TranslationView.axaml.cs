using Avalonia.Controls;

namespace BaldrLauncher.Views;

public partial class TranslationView : UserControl
{
    public TranslationView()
    {
        // Set before InitializeComponent so the XAML bindings resolve against App.ViewModel.
        DataContext = App.ViewModel;
        InitializeComponent();
    }
}
