/*
 * Provides one shared wait window, shown over the main form during device communication, through
 * static members that act on m_formWait. Create and Close move themselves onto the UI thread with
 * Invoke, and SetMessage uses BeginInvoke, so worker threads can call them. Create must run before
 * Message or Close, since both dereference m_formWait. A close request on the window only hides it
 * and sets m_closed, which IsClosed reports.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using SynoLix;

namespace GarminDevice
{
    public partial class FormWait : Form
    {
        private static FormWait m_formWait;

        public static void Create()
        {
            // The main UI's Win32Window must be a Form; the cast throws otherwise.
            Form mainForm = (Form)(SynoLix.FormMainUI.Win32Window);
            if (mainForm.InvokeRequired)
            {
                mainForm.Invoke(new MethodInvoker(FormWait.Create));
                return;
            }
            m_formWait = new FormWait();
            m_formWait.m_parent = mainForm;
            m_formWait.Show();
        }

        /// <summary>
        /// Hides Form.Close. Because OnClosing cancels every close, the instance Close only hides
        /// the window, and Dispose then destroys it.
        /// </summary>
        public static new void Close()
        {
            if (m_formWait.InvokeRequired)
            {
                m_formWait.Invoke(new MethodInvoker(FormWait.Close));
                return;
            }
            ((Form)m_formWait).Close();
            m_formWait.Dispose();
            m_formWait = null;
        }

        Form m_parent;
        private FormWait()
        {
            InitializeComponent();
            // Clears the designer's placeholder text.
            labelMessage.Text = string.Empty;
        }

        bool m_closed;

        private delegate void delegateSetMessage(string message);

        private void SetMessage(string message)
        {
            if (this.InvokeRequired)
            {
                delegateSetMessage setMsg = new delegateSetMessage(SetMessage);
                // BeginInvoke queues the update without waiting for the UI thread.
                this.BeginInvoke(setMsg, message);
            }
            else
            {
                labelMessage.Text = message;
            }
        }

        public static string Message
        {
            set
            {
                m_formWait.SetMessage(value);
            }
        }

        public static bool IsClosed
        {
            // True before Create, after Close, or once the window has received a close request.
            get { return m_formWait == null || m_formWait.m_closed; }
        }

        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
            Point mainFormCenter;
            Point location = m_parent.Location;
            // Centers the window on the parent. For example, a parent at (100, 100) sized 800×600
            // has its center at (500, 400), so a 200×60 window is placed at (400, 370).
            mainFormCenter = new Point(location.X + m_parent.Width / 2,
                m_parent.Location.Y + m_parent.Height / 2);
            this.StartPosition = FormStartPosition.Manual;
            this.Location = new Point(mainFormCenter.X - this.Width / 2,
                mainFormCenter.Y - this.Height / 2);
        }

        /// <summary>
        /// Every close, including the one made by the static Close, is turned into a hide. m_closed
        /// is set before the close is cancelled.
        /// </summary>
        protected override void OnClosing(CancelEventArgs e)
        {
            m_closed = true;
            base.OnClosing(e);
            // prevent window from being destroyed.
            e.Cancel = true;
            this.Hide();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
                components.Dispose();
            base.Dispose(disposing);
        }
    }
}
