using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Markup.Xaml;
using Avalonia.Styling;
using BaldrLauncher.ViewModels;
using BaldrLauncher.Views;

namespace BaldrLauncher.Views;

public partial class MainWindow : Window
{
    public MainWindow()
    {
        // Set before InitializeComponent so the XAML bindings resolve against App.ViewModel from
        // the start.
        DataContext = App.ViewModel;

        InitializeComponent();
    }
}
