/*
 * Supplies TellevioMessage with both applications' names, a message callback and the host's Forms
 * or WPF window.
 */
namespace Tellevio.Message
{
    public interface ITellevioMessage
    {
        string ApplicationName { get; }
        string TargateApplicationName { get; }

        Delegate_MessageCallback ApplicationMessageCallback { get; }
        System.Windows.Forms.Form ApplicationForm { get; }
        System.Windows.Window ApplicationWPF { get; }
    }
}
