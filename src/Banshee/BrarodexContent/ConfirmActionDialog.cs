using System.Text;
using Gtk;
using Mono.Unix;
using Brarodex;

namespace Banshee.BrarodexContent
{
    /// <summary>
    /// Cancel/Ok confirmation dialog; the caller reads the response type.
    /// </summary>
    public class ConfirmActionDialog : Banshee.Gui.Dialogs.BansheeDialog
    {
       

        /// <summary>
        /// The default title is localized; the body text is fixed.
        /// </summary>
        public ConfirmActionDialog() : this(Catalog.GetString("Confirmation"))
        {
        }

        public ConfirmActionDialog(string title)
            : base(title)
        {
            BuildContent();
            Button button = new Button(Stock.Cancel);
            button.Show();
            // Cancel is added before Ok so the buttons appear in that order.
            this.AddActionWidget(button, ResponseType.Cancel);

            Button button2 = new Button(Stock.Ok);
            button2.Show();
            this.AddActionWidget(button2, ResponseType.Ok);
        }

        private void BuildContent()
        {
            Label ok = new Label();
            ok.Text = "bla bla";
            VBox.PackStart(ok, false, false, 0);
            VBox.ShowAll();
        }
    }
}
