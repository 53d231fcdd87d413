/*
 * A Styles collection that loads its content from the paired XAML when it is constructed.
 */
using Avalonia.Markup.Xaml;
using Avalonia.Styling;

namespace PELBEZA.Avalonia;

public class SKTheme : Styles
{
    public SKTheme()
    {
        AvaloniaXamlLoader.Load(this);
    }
}
