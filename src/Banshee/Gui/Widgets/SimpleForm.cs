/*
 * Shows a Windows Forms window holding one WebBrowser with drag-drop, context menu, shortcuts,
 * scroll bars and script error dialogs turned off; callers reach it through the public web_browser
 * field.
 */
using System.Windows.Forms;

namespace Banshee.Gui.Widgets
{
    public class SimpleForm : Form
    {
        public System.Windows.Forms.WebBrowser web_browser;

        /// <summary>
        /// web_browser is created here, so it is non-null once the constructor returns.
        /// </summary>
        public SimpleForm()
        {
            InitializeComponent();
        }

        /// <summary>
        /// base.Dispose releases the browser through Controls; components never receives anything
        /// here.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Windows Form Designer generated code

        private System.ComponentModel.IContainer components = null;

        /// <summary>
        /// The browser starts hidden and fills the whole 300x250 client area.
        /// </summary>
        private void InitializeComponent()
        {
            components = new System.ComponentModel.Container();
           
            web_browser = new System.Windows.Forms.WebBrowser();

            SuspendLayout();
            //
            // webBrowser1
            //
            web_browser.AllowWebBrowserDrop = false;
            web_browser.IsWebBrowserContextMenuEnabled = false;
            web_browser.Margin = new Padding(0);
            web_browser.MinimumSize = new System.Drawing.Size(20, 20);
            web_browser.Name = "webBrowser1";
            web_browser.ScriptErrorsSuppressed = true;
            web_browser.ScrollBarsEnabled = false;
            web_browser.Size = new System.Drawing.Size(300, 250);
            web_browser.TabIndex = 0;
            web_browser.Visible = false;
            web_browser.WebBrowserShortcutsEnabled = false;
            //
            // SimpleForm
            //
            AutoScaleMode = AutoScaleMode.Font;
            ClientSize = new System.Drawing.Size(300, 250);
            Controls.Add(web_browser);
            ResumeLayout(false);
        }

        #endregion

    }

}
