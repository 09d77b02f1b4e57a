/*
 * Dialog that shows the parental control password and a remember-settings checkbox, writing edits
 * straight into its public fields. The active and remember fields are seeded from whether the
 * current password and the stored default password are non-empty. The OK and Cancel buttons only
 * report their response; nothing is checked or saved here.
 */
using System;

using Mono.Unix;

using Gtk;

using Banshee.Gui;
using Banshee.Gui.Dialogs;

using ObvaTo;

namespace Banshee.BrarodexContent
{
	public class ParentalControlDialog : BansheeDialog
	{
		public string password;
		public bool active;
		public bool remember;
		
		public ParentalControlDialog (string pwd, string default_pwd) : base (Catalog.GetString ("Parental Control Settings"))
		{
			Resizable = false;
			VBox.Spacing = 6;
			
			password = pwd;
			active = false;
			remember = false;
			
			// active is true only when a non-empty password was passed in, and nothing in this
			// dialog changes it afterwards.
			if(!String.IsNullOrEmpty(pwd)) 
			{
				active = true;
			}
			
			if(!String.IsNullOrEmpty(default_pwd)) 
			{
				remember = true;
			}
			
			BuildContent ();
			
			AddActionWidget (new Gtk.Button (Gtk.Stock.Cancel) { Visible = true }, ResponseType.Cancel);
			AddActionWidget (new Gtk.Button (Gtk.Stock.Ok) { Visible = true }, ResponseType.Ok);			
		}
		
		private void BuildContent()
		{	
			HBox hbox_pwd;
			hbox_pwd = new HBox();
			
			Label password_label = new Label(Catalog.GetString("Parental Control Password:"));
			
			Entry password_entry = new Entry();
			password_entry.Visibility = false;
			password_entry.Text = password;
			// Keeps password equal to the entry text on every edit, so the field already holds the
			// edits even if the dialog is cancelled.
			password_entry.Changed += delegate { 
				password = password_entry.Text; 
			};
			
			hbox_pwd.Spacing = 6;
			hbox_pwd.PackStart(password_label, false, true, 0);
			hbox_pwd.PackEnd(password_entry, true, true, 0);
			
			CheckButton remember_settings = new CheckButton("Remember Settings");
			remember_settings.TooltipText = "The settings will be applied on Brarodex startup";
			remember_settings.Active = remember;
			// Flips the field instead of reading Active, so it stays correct only while remember
			// and the checkbox start equal, which the line above ensures.
			remember_settings.Toggled += delegate {
				remember = !remember;
			};
			
			VBox.PackStart (hbox_pwd, false, true, 0);
			VBox.PackStart (remember_settings, false, false, 0);

			VBox.ShowAll ();
		}
		
	}
}
