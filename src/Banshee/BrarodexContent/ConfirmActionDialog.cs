/*
 * Shows a Banshee dialog with a fixed text label and Cancel and Ok buttons that answer with
 * ResponseType.Cancel and ResponseType.Ok.
 */
using System.Text;
using Gtk;
using Mono.Unix;
using Brarodex;

namespace Banshee.BrarodexContent
{
    public class ConfirmActionDialog : Banshee.Gui.Dialogs.BansheeDialog
    {
       

        /// <summary>
        /// With no title given, the dialog uses a localized "Confirmation" title.
        /// </summary>
        public ConfirmActionDialog() : this(Catalog.GetString("Confirmation"))
        {
        }

        public ConfirmActionDialog(string title)
            : base(title)
        {
            // The message is packed into VBox before the action buttons are added.
            BuildContent();
            Button cancel_button = new Button(Stock.Cancel);
            cancel_button.Show();
            this.AddActionWidget(cancel_button, ResponseType.Cancel);

            Button ok_button = new Button(Stock.Ok);
            ok_button.Show();
            this.AddActionWidget(ok_button, ResponseType.Ok);
        }

        private void BuildContent()
        {
            Label message = new Label();
            message.Text = "bla bla";
            // The label neither expands nor fills, so it keeps its natural size.
            VBox.PackStart(message, false, false, 0);
            VBox.ShowAll();
        }
    }
}
