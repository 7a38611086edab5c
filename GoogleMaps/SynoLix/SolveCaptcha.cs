/*
 * Shows a captcha dialog for a URL with the given cookies and records whether it was solved. The
 * constructor blocks until the dialog closes, and checkCaptcha then reports the result.
 */
using System.Linq;
using System.Windows.Forms;
using System.Net;
using System.Threading;

namespace SynoLix
{
    public class SolveCaptcha
    {
        private string gUrl;
        private CookieCollection cookies;

        private bool isGoodCaptcha;

        public SolveCaptcha(string url, CookieCollection cookies)
        {
           gUrl = url;
           this.cookies = cookies;
      
           // The dialog runs on a foreground STA thread, which WinForms needs for modal forms.
           // Join makes the constructor wait for that thread to finish.
           Thread showThread = new Thread(new ThreadStart(showForm));
           showThread.SetApartmentState(System.Threading.ApartmentState.STA);
           showThread.IsBackground = false;
           showThread.Start();
           showThread.Join();
        }
        private void showForm()
        {
            var dialogForm = (Form)FormMainUI.Win32Window;
            /*L'appel est sur l'UI ?*/
            if (dialogForm.InvokeRequired)
            {
                // Invoke re-runs showForm on the main window's thread and waits for it, so
                // isGoodCaptcha is set before this thread ends.
                dialogForm.Invoke(new MethodInvoker(showForm));
                return;
            }
            FormCaptcha captchaForm = new FormCaptcha(gUrl);
            captchaForm.cookies = cookies;
            captchaForm.ShowDialog(FormMainUI.Win32Window);
            // The result is read only after ShowDialog returns, meaning after the user has closed
            // the dialog.
            isGoodCaptcha = captchaForm.isGoodCaptcha();
        }

        public bool checkCaptcha()
        {
            return isGoodCaptcha;
        }


    }
}
