/*
 * Shows a page in an embedded browser for the user to complete, and copies its cookies into the
 * caller's collection after each loaded document. The form closes itself and records success once
 * a loaded document is an image, and isGoodCaptcha reads that result. The cookies field must be
 * set before the first document completes.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

namespace SynoLix
{
	public class FormCaptcha : Form
	{
		/// <summary>
		/// Static, so all instances share it; each new form resets it to false.
		/// </summary>
		private static bool goodCaptcha;

		public System.Net.CookieCollection cookies;

		private IContainer components;

		private WebBrowser webBrowser1;

		public FormCaptcha(string url)
		{
			this.InitializeComponent();
			this.webBrowser1.Navigate(url);
			FormCaptcha.goodCaptcha = false;
			base.TopMost = true;
		}

		private void webBrowser1_Navigating(object sender, WebBrowserNavigatingEventArgs e)
		{
			string originalString = e.Url.OriginalString;
			if (originalString.IndexOf("IndexRedirect") > 1)
			{
				// Finds a second '=' at least two characters after the first and URL-encodes
				// everything from it onward, so "...IndexRedirect?a=b?c=d" is reloaded as
				// "...IndexRedirect?a=b?c%3dd".
				int position = originalString.IndexOf("=", 2 + originalString.IndexOf("="));
				if (position > 0)
				{
					string url = originalString.Substring(0, position) + System.Web.HttpUtility.UrlEncode(originalString.Substring(position));
					e.Cancel = true;
					this.webBrowser1.Navigate(url);
				}
			}
		}

		private void webBrowser1_DocumentCompleted(object sender, WebBrowserDocumentCompletedEventArgs e)
		{
			string cookie = this.webBrowser1.Document.Cookie;
			if (cookie == null)
			{
				return;
			}
			System.Net.CookieCollection cookieCollection = new System.Net.CookieCollection();
			string[] parts = cookie.Split(new char[]
			{
				';'
			});
			foreach (string part in parts)
			{
				string name = part.Split(new char[]
				{
					'='
				})[0];
				if (name.Trim().Length == 0)
					continue;
				// The value is everything after the first '=', so an '=' inside a value survives;
				// a part without '=' gets an empty value.
				string value = part.Length > name.Length ? part.Substring(name.Length + 1) : string.Empty;
				string path = "/";
				string domain = ".google.com";
				cookieCollection.Add(new System.Net.Cookie(name.Trim(), value.Trim(), path, domain));
			}
			this.cookies.Add(cookieCollection);
			// A DocumentType containing "image" in any case counts as success.
			if (this.webBrowser1.DocumentType.IndexOf("image", StringComparison.OrdinalIgnoreCase) >= 0)
			{
				FormCaptcha.goodCaptcha = true;
				base.Close();
			}
		}

		public bool isGoodCaptcha()
		{
			return FormCaptcha.goodCaptcha;
		}

		protected override void Dispose(bool disposing)
		{
			if (disposing && this.components != null)
			{
				this.components.Dispose();
			}
			base.Dispose(disposing);
		}

		private void InitializeComponent()
		{
			System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(FormCaptcha));
			this.webBrowser1 = new System.Windows.Forms.WebBrowser();
			base.SuspendLayout();
			this.webBrowser1.CausesValidation = false;
			this.webBrowser1.Dock = System.Windows.Forms.DockStyle.Fill;
			this.webBrowser1.Location = new System.Drawing.Point(0, 0);
			this.webBrowser1.MinimumSize = new System.Drawing.Size(20, 20);
			this.webBrowser1.Name = "webBrowser1";
			this.webBrowser1.Size = new System.Drawing.Size(484, 445);
			this.webBrowser1.TabIndex = 2;
			this.webBrowser1.Navigating += new System.Windows.Forms.WebBrowserNavigatingEventHandler(this.webBrowser1_Navigating);
			this.webBrowser1.DocumentCompleted += new System.Windows.Forms.WebBrowserDocumentCompletedEventHandler(this.webBrowser1_DocumentCompleted);
			base.AutoScaleDimensions = new System.Drawing.SizeF(6f, 13f);
			base.AutoScaleMode = AutoScaleMode.Font;
			base.ClientSize = new System.Drawing.Size(484, 445);
			base.Controls.Add(this.webBrowser1);
			base.DoubleBuffered = true;
			base.FormBorderStyle = FormBorderStyle.SizableToolWindow;
			base.Icon = ((System.Drawing.Icon)resources.GetObject("$this.Icon"));
			base.Name = "FormCaptcha";
			base.ShowInTaskbar = false;
			this.Text = "Captcha";
			base.TopMost = true;
			base.ResumeLayout(false);
		}
	}
}
