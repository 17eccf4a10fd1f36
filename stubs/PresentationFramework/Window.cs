// Stand-in for WPF's PresentationFramework, so that Tellevio.Message loads under Mono, which has no WPF.
// WPF itself is not run here. Nothing compiles against this assembly: it is only copied next to the
// programs that run under Mono (the tests and the example), by PresentationFramework.targets.
namespace System.Windows
{
    /// <summary>
    /// Empty, unlike WPF's Window, which derives from ContentControl.
    /// </summary>
    public class Window : System.Windows.Threading.DispatcherObject
    {
    }
}
