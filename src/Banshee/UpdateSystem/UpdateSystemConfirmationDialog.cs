/*
 * Modal prompt shown once a new full installer has been downloaded.
 * DownloadedFile.InstallInstaller fills file_to_install, runs the dialog, and acts on the answer.
 * Accept (Ok) launches the installer and ends the process, and Later (No) defers the installer to
 * shutdown. Cancel, or closing the window, does nothing.
 */
using System;
using Gtk;
using GLib;
using Banshee.Gui;
using Banshee.Gui.Dialogs;
using Mono.Unix;

namespace Banshee.UpdateSystem
{
	
	public class UpdateSystemConfirmationDialog : BansheeDialog
	{
		protected readonly Button update_button;
		protected readonly Button cancel_button;
		protected readonly Button later_button;
		public string file_to_install;
		
		public UpdateSystemConfirmationDialog()
		{
			Title = Catalog.GetString("Update the application");
			Modal = true;
			Resizable = false;
			VBox.BorderWidth = 8; 
			VBox.Spacing = 8; 
		
			update_button = new Gtk.Button ();
            update_button.Label = Catalog.GetString("Accept");
            update_button.UseUnderline = true;
            update_button.Image = Image.NewFromIconName (Stock.Ok, Gtk.IconSize.Button);
			
			later_button = new Gtk.Button ();
            later_button.Label = Catalog.GetString("Later");
            later_button.UseUnderline = true;
            later_button.Image = Image.NewFromIconName (Stock.Yes, Gtk.IconSize.Button);
			
			cancel_button = new Gtk.Button ();
            cancel_button.Label = Catalog.GetString("Cancel");
            cancel_button.UseUnderline = true;
            cancel_button.Image = Image.NewFromIconName (Stock.Cancel, Gtk.IconSize.Button);
			
			AddActionWidget (update_button, ResponseType.Ok);
			// Later is the only button answering No, and InstallInstaller's switch relies on that
			// code to defer the installer.
			AddActionWidget (later_button, ResponseType.No);
			AddActionWidget (cancel_button, ResponseType.Cancel);

			
			Gtk.VBox content_vbox = new VBox();
            content_vbox.BorderWidth = 5;
            content_vbox.Spacing = 10;
			
            Label intro_label = new Label();
            intro_label.Markup = String.Format ("<big><b>{0}</b></big>",
                                           GLib.Markup.EscapeText (Catalog.GetString ("New version available")));
            intro_label.Xalign = 0.0f; 
			
			Label explanation_label = new Label();
            // Wrapping is off, so the embedded line break alone decides where this long sentence
            // splits.
            explanation_label.Text = Catalog.GetString ("A new version is ready to be installed. To close the application and install the new version press 'Accept'\nor press 'Later' to automatically execute the installer when the application is shut down.");
            explanation_label.Xalign = 0.0f; 
			explanation_label.Wrap = false;
			
            content_vbox.PackStart (intro_label, false, false, 0);
            content_vbox.PackStart (explanation_label, false, false, 0);
            VBox.PackStart (content_vbox, true, true, 0);
			VBox.ShowAll ();
		
		}
	}
}
