// Stand-in for WindowsFormsIntegration (WPF's WinForms host), which Mono has not: ElementHost as a plain control, so
// that the add-in's WinForms windows around WPF content (LoginWindow, DocumentDetailsWindow) load as types. Without
// this, Mono can't even compile a method that creates one (AppState.LoginInternalAsync). Its Child, a WPF UIElement,
// is left out: WPF does not run under Mono, so creating those windows still fails.
using System.Reflection;

[assembly: AssemblyVersion("4.0.0.0")]

namespace System.Windows.Forms.Integration;

public class ElementHost : Control
{
}
