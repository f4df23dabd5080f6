// Stand-in for WPF (PresentationFramework, PresentationCore, WindowsFormsIntegration), which Mono has not: only the
// members that the hub's filing window (DramevexAddWindow hosting DramevexAddDetailsControl) and its SaveCommand call on
// their way, and nothing is drawn: the window shows as an empty WinForms dialog whose control's DataContext is its view
// model. Install() hands this assembly to the current AppDomain for those three names (the host stand-in does so before
// the add-in loads); the message boxes are not shown but kept in MessageBox.Shown and answered OK.
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Reflection;

namespace System.Windows
{
    public static class StandIn
    {
        public static void Install() => AppDomain.CurrentDomain.AssemblyResolve += (_, e) =>
            new[] { "PresentationFramework", "PresentationCore", "WindowsFormsIntegration" }.Contains(new AssemblyName(e.Name).Name) ? typeof(StandIn).Assembly : null;
    }

    public class UIElement
    {
    }

    public class FrameworkElement : UIElement
    {
        public ResourceDictionary Resources { get; set; } = new();

        public object DataContext { get; set; }

        public bool IsLoaded => false;
    }

    public class ResourceDictionary
    {
        public Collection<ResourceDictionary> MergedDictionaries { get; } = new();
    }

    public class Application
    {
        // A theme dictionary.
        public static object LoadComponent(Uri resourceLocator) => new ResourceDictionary();

        // Creates the component's named elements (its fields of element types), as loading its XAML does.
        public static void LoadComponent(object component, Uri resourceLocator)
        {
            foreach (var field in component.GetType().GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
            {
                if (typeof(UIElement).IsAssignableFrom(field.FieldType) && field.GetValue(component) == null)
                {
                    field.SetValue(component, Activator.CreateInstance(field.FieldType));
                }
            }
        }
    }

    public enum MessageBoxButton
    {
        OK = 0,
    }

    public enum MessageBoxImage
    {
        None = 0,
        Hand = 16,
    }

    public enum MessageBoxResult
    {
        None = 0,
        OK = 1,
    }

    public static class MessageBox
    {
        public static List<string> Shown { get; } = new();

        public static MessageBoxResult Show(string messageBoxText) => Show(messageBoxText, "", MessageBoxButton.OK, MessageBoxImage.None);

        public static MessageBoxResult Show(string messageBoxText, string caption, MessageBoxButton button, MessageBoxImage icon)
        {
            Shown.Add(messageBoxText);
            return MessageBoxResult.OK;
        }
    }
}

namespace System.Windows.Controls
{
    public class Control : FrameworkElement
    {
    }

    public class UserControl : Control
    {
    }

    public class Button : Control
    {
    }

    public class ItemsControl : Control
    {
        public ItemContainerGenerator ItemContainerGenerator { get; } = new();
    }

    public class ListView : ItemsControl
    {
    }

    public class ItemContainerGenerator
    {
        public event EventHandler StatusChanged
        {
            add { }
            remove { }
        }
    }
}

namespace System.Windows.Forms.Integration
{
    public class ElementHost : System.Windows.Forms.Control
    {
        public UIElement Child { get; set; }
    }
}
