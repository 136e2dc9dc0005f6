// Stand-in for the WPF-UI control library, which the package registry here doesn't serve.
// The view models only name this type; it has no members.
namespace Wpf.Ui.Controls;

public class TextBox
{
}
