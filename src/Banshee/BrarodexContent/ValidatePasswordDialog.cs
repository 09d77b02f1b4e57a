/*
 * Modal dialog that asks for a password and compares it with the one passed to the constructor.
 * The entry keeps entered_pwd in step with its text, and the OK handler responds Ok only on an
 * exact, case-sensitive match; otherwise it shows an error line and the dialog stays open. Cancel
 * always responds Cancel.
 */
using System;

using Mono.Unix;
using Mono.Addins;

using Gtk;

using Hyena;
using Hyena.Gui;

using Banshee.ServiceStack;
using Banshee.PlaybackController;
using Banshee.Collection;
using Banshee.Playlist;

using Banshee.Gui;
using Banshee.Gui.Dialogs;
using Banshee.Preferences;
using Banshee.Preferences.Gui;

using ObvaTo;

namespace Banshee.BrarodexContent
{
	public class ValidatePasswordDialog : BansheeDialog
	{
		private Label info;
		public string Info 
		{
			// Sets the heading as Pango markup; this needs info, which BuildContent creates in the
			// constructor.
			set {
				info.Markup = value;
			}
		}
		
		public string entered_pwd = "";
		
		private Label status_label;
		
		public ValidatePasswordDialog (string pwd) : base (Catalog.GetString ("Parental Control Password"))
		{
			Modal = true;
			VBox.Spacing = 6;
			
			BuildContent ();
			
			Button cancel_button = new Button (Gtk.Stock.Cancel);
			cancel_button.Clicked += delegate
			{ 
				Respond (ResponseType.Cancel);
			};
			
			Button ok_button = new Button (Gtk.Stock.Ok);
			ok_button.Show();
            ok_button.Clicked += delegate (object o, EventArgs a)
            {
            	// entered_pwd starts empty, so an empty pwd is accepted without any typing, and a
            	// null pwd never matches.
            	if(entered_pwd.Equals(pwd)) {
            		Respond(ResponseType.Ok);            		
            	}
            	else {
            		status_label.Text = "Wrong password! Try Again.";
            	}
            	
            };
            
			ActionArea.PackEnd (cancel_button, false, false, 0);
			ActionArea.PackEnd (ok_button, false, false, 0);
			ActionArea.ShowAll ();
		}			
				
		private void BuildContent()
		{	
			info = new Label();
			info.UseMarkup = true;
			info.Justify = Justification.Center;
			
			Label password_label = new Label("Password:");
			Entry password_entry = new Entry();
			password_entry.Changed += delegate { 
				entered_pwd = password_entry.Text; 
			};
			
			
			password_entry.Visibility = false;
			
			HBox hbox_pwd;
			hbox_pwd = new HBox();
			
			hbox_pwd.Spacing = 6;
			hbox_pwd.PackStart(password_label, false, false, 0);
			hbox_pwd.PackStart(password_entry, true, true, 0);
			
			status_label = new Label();
			VBox.PackStart (info, false, false, 0);
			VBox.PackStart (hbox_pwd, true, true, 0);
			VBox.PackStart (status_label, false, false, 0);

			VBox.ShowAll ();
		}
		
	}
}
