using Avalonia.Controls;
using Velopack;
using Avalonia.Input;
using Avalonia.Interactivity;

namespace CalviNix.App;

public partial class MainWindow : Window
{
    public MainWindow()
    {
        // The XAML's compiled bindings are typed to ChatViewModel, so this type must match.
        DataContext = new CalviNix.Core.Services.ChatViewModel();
        InitializeComponent();
    }
}
