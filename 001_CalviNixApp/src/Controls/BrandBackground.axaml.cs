/*
 * Code-behind that only loads the control's XAML layout when constructed.
 */
using Avalonia.Controls;

namespace CalviNix.App.Controls;

public partial class BrandBackground : UserControl
{
    public BrandBackground() => InitializeComponent();
}
