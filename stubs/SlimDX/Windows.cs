// Stand-in for SlimDX.Windows (not to be had here): a Windows Forms window and the loop that
// runs the demo's frames between its messages.
using System.Windows.Forms;

namespace SlimDX.Windows
{
    public delegate void MainLoop();

    public class RenderForm : Form
    {
        public RenderForm(string text)
        {
            Text = text;
            ClientSize = new System.Drawing.Size(800, 600);
        }
    }

    public static class MessagePump
    {
        /// <summary>Shows the form, then pumps its messages and calls the loop until it is closed.</summary>
        public static void Run(Form form, MainLoop mainLoop)
        {
            bool closed = false;
            form.FormClosed += delegate { closed = true; };
            form.Show();
            while (!closed && !form.IsDisposed)
            {
                Application.DoEvents();
                if (!closed && !form.IsDisposed) mainLoop();
            }
        }
    }
}
