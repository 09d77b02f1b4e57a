/*
 * Builds a modal, fixed-size error dialog. It shows an error icon next to the translated question,
 * an optional translated detail line, an optional row that pairs a second text with a link button,
 * and one Close button. The name of the entry assembly fills {0} in the question and is also used
 * as the window title.
 */
using System;
using Gtk;
using Hyena;
using Mono.Unix;
using System.Reflection;
using ObvaTo.Account;
using Banshee.Gui.Dialogs;

namespace ObvaTo
{
    public class ErrorDialog : BansheeDialog
    {
        string application_name = System.Reflection.Assembly.GetEntryAssembly().GetName().Name;

        public ErrorDialog(string question_str, string text_str, string text2_str, string link, string link_text)
        {
            Resizable = false;

            // question_str is a format string; {0} is replaced with the entry assembly name after
            // the translation lookup.
            Label question_label = new Label(String.Format(Catalog.GetString(question_str), application_name));
            Label text_label = new Label(Catalog.GetString(text_str));

            Label text2_label = new Label (Catalog.GetString(text2_str));
            this.Modal = true;
            question_label.LineWrap = true;

            HBox question_hbox = new HBox ();
            // Yalign 0 pins the icon to the top of its row, so a wrapped, multi-line question
            // grows downward beside it.
            Image question_image = new Image (Stock.DialogError, IconSize.Dialog);
            question_image.Yalign = 0.0f;
            question_hbox.PackStart (question_image, false, false, 0);
            question_hbox.PackStart (question_label, true, false, 0);

            VBox.PackStart (question_hbox, false, false, 0);
            
            // Both labels are always built, but the detail label is packed only when text_str is
            // non-empty.
            if(text_str != "")
                VBox.PackStart (text_label, false, false, 0);

            // text2_label appears only inside this link row, so when there is no link or no link
            // text its text is never shown.
            if(link != "" && link_text != "")
            {

                HBox link_container = new HBox ();
                link_container.PackStart(text2_label, false, false, 0);
                LinkButton link_button = new LinkButton(link, link_text);
                link_button.Clicked += openurl;

                link_container.PackStart(link_button, false, false, 5);

                VBox.PackStart (link_container, false, false, 0);

            }

            VBox.Spacing = 10;
            // ShowAll on the content box makes the packed children visible before the button is
            // added.
            VBox.ShowAll ();

            this.AddStockButton (Stock.Close, ResponseType.Close);
            this.Title = System.Reflection.Assembly.GetEntryAssembly().GetName().Name;
            this.Resizable = false;
        }
        
        /// <summary>
        /// Reads the URI back from whichever LinkButton raised the event and hands it to the
        /// browser helper.
        /// </summary>
        private void openurl(object sender, EventArgs args)
        {
            string url = ((LinkButton)sender).Uri;
            Banshee.Web.Browser.Open(url);
        }
        
    }
}
