/*
 * Starts the Avalonia app by loading its XAML and building the root view that fits the platform
 * lifetime: a desktop window or a single view. Both take the same lazily created
 * TranslationViewModel as their data context, and the launcher update check starts last.
 */
using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml;
using BaldrLauncher.Views;
using BaldrLauncher.ViewModels;

namespace BaldrLauncher;

public class App : Application
{
    static TranslationViewModel _viewModel;
    public static TranslationViewModel ViewModel
    {
        get
        {
            // Created on first read and reused, so every view that reads this property gets the
            // same instance.
            _viewModel ??= new TranslationViewModel();
            return _viewModel;
        }
    }
    public override void Initialize()
    {
        AvaloniaXamlLoader.Load(this);
    }

    public override void OnFrameworkInitializationCompleted()
    {

        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
        {
            desktop.MainWindow = new MainWindow
            {
                DataContext = ViewModel
            };
        }
        else if (ApplicationLifetime is ISingleViewApplicationLifetime singleViewPlatform)
        {
            singleViewPlatform.MainView = new MainView
            {
                DataContext = ViewModel
            };
        }

        base.OnFrameworkInitializationCompleted();
        // Runs after base initialization, once the root view already holds the view model.
        ViewModel.CheckForLauncherUpdates();     
    }
}
