/*
 * Builds a non-modal, non-resizable dialog saying the identification services can't be reached. It
 * stacks a wrapped message naming the application, a "try again later" line and a row holding a
 * help link button, and it adds a Close button. Clicking the link opens its URI in the browser.
 */
using System;
using System.Reflection;
using Mono.Unix;

using Banshee.Gui.Dialogs;

namespace Banshee.VideoIdentifier {
    public class ConnectionErrorDialog : Banshee.Gui.Dialogs.BansheeDialog
    {
        
        /// <summary>
        /// The name comes from the entry assembly when the dialog is built. It is formatted in
        /// before Catalog.GetString runs, so the translation lookup receives the already-filled
        /// sentence.
        /// </summary>
        private readonly string question_str = string.Format ("Unable to access {0}'s identification services.", Assembly.GetEntryAssembly ().GetName ().Name);
        private readonly string text_str  = "Please try again later";
        private readonly string text2_str = "For more information please refer to our";
        
        public ConnectionErrorDialog() {
           
        Resizable = false;
            
        Gtk.Label question = new Gtk.Label(Catalog.GetString (question_str));
        Gtk.Label text     = new Gtk.Label(Catalog.GetString (text_str));
        Gtk.Label text2    = new Gtk.Label(Catalog.GetString (text2_str));
            
            Modal = false;
         
            question.LineWrap = true;
            
            VBox.PackStart (question, true, true, 0);

            text.SetSizeRequest (250, 30);
            VBox.PackStart (text, true, true, 0);
            
            Gtk.HBox box = new Gtk.HBox ();
            text2.SetAlignment(8.0f,0.5f);
            
            box.PackStart (text2, true, true, 0);
            
            Gtk.LinkButton faqbutton = new Gtk.LinkButton ("http://www.video-help.example/support/faq", "F.A.Q");
            // openurl reads the address back from the clicked button's Uri rather than repeating
            // it.
            faqbutton.Clicked += openurl ;
            box.PackStart (faqbutton, false, false, 0);
            
            VBox.PackStart (box, true, true, 0);
            VBox.Spacing = 10;
    
            VBox.ShowAll();
            
            AddStockButton (Gtk.Stock.Close, Gtk.ResponseType.Close);
            
            Title = Assembly.GetEntryAssembly ().GetName ().Name;
            Resizable = false;
        }
        
        /// <summary>
        /// Casts the sender to LinkButton, so this handler works only when attached to a
        /// LinkButton's Clicked event.
        /// </summary>
        private void openurl (object  sender, EventArgs args)
        {
            string url = ((Gtk.LinkButton)sender).Uri;
            Banshee.Web.Browser.Open (url);
            
        }
    }
}
