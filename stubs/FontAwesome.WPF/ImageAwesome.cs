// Stand-in for the FontAwesome.WPF package's ImageAwesome control (an icon of the FontAwesome font) as the add-in's XAML uses it:
// the Icon and Spin properties only, and no font rendering.
using System.Windows;
using System.Windows.Markup;

[assembly: XmlnsDefinition("http://schemas.fontawesome.io/icons/", "FontAwesome.WPF")]

namespace FontAwesome.WPF;

public enum FontAwesomeIcon
{
    Refresh,
}

public class ImageAwesome : FrameworkElement
{
    public static readonly DependencyProperty IconProperty =
        DependencyProperty.Register(nameof(Icon), typeof(FontAwesomeIcon), typeof(ImageAwesome), new FrameworkPropertyMetadata(FontAwesomeIcon.Refresh));

    public static readonly DependencyProperty SpinProperty =
        DependencyProperty.Register(nameof(Spin), typeof(bool), typeof(ImageAwesome), new FrameworkPropertyMetadata(false));

    public FontAwesomeIcon Icon
    {
        get => (FontAwesomeIcon)GetValue(IconProperty);
        set => SetValue(IconProperty, value);
    }

    public bool Spin
    {
        get => (bool)GetValue(SpinProperty);
        set => SetValue(SpinProperty, value);
    }
}
