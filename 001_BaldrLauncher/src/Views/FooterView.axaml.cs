using Avalonia;
using Avalonia.Controls;
using Avalonia.Markup.Xaml;
using BaldrLauncher.ViewModels;

namespace BaldrLauncher.Views;

public class FooterView : UserControl
{
    public FooterView()
    {
        // The markup's reflection bindings look up their commands on this view model.
        DataContext = new FooterViewModel();
        this.InitializeComponent();
    }

    public void InitializeComponent(bool loadXaml = true)
    {
        if (loadXaml)
        {
            AvaloniaXamlLoader.Load(this);
        }
    }
}
