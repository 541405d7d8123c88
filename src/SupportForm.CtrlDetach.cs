/*
 * Keeps the embedded remote desktop host in step with the form. When the host reports detachment,
 * it is released and hidden and the central panel comes back. Tab switches and screen resizes
 * refit the host only while it is shown.
 */
using System.Windows.Forms;
namespace RalvaFen
{
    public sealed partial class SupportForm : Form
    {
        private void InstallCtrlDetach()
        {
            remoteHost.DesktopDetached += delegate
            {
                remoteHost.Detach();
                remoteHost.Visible = false;
                detachRemote.Enabled = false;
                central.Visible = true;
                Activate();
            };
            tabs.SelectedIndexChanged += delegate
            {
                if (remoteHost.Visible) remoteHost.Fit();
            };
            screen.Resize += delegate
            {
                if (remoteHost.Visible) remoteHost.Fit();
            };
        }
    }
}
