// Stand-in for the FluentWPF control library, used only where its package is not served (machines
// other than Windows, where WPF builds but does not run): a plain window without the acrylic look.
namespace SourceChord.FluentWPF
{
    public class AcrylicWindow : System.Windows.Window
    {
    }
}
