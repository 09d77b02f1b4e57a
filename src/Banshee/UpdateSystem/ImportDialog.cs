/*
 * Modal prompt shown when both media libraries are empty, asking the user to start an import.
 * Import answers Ok and Cancel answers Cancel; UpdateSystemService.OnImportDialog acts on the
 * answer. The checkbox drives the "never_show_import" setting, which the service checks before
 * showing this prompt again.
 */
using System;
using GLib;
using Gtk;
using Banshee.Gui;
using Banshee.Gui.Dialogs;
using Banshee.Configuration;
using Mono.Unix;

namespace Banshee.UpdateSystem {
		
	public class ImportDialog : BansheeDialog
	{
		protected readonly Button import_button;
		protected readonly Button cancel_button;
		protected readonly Button later_button;
		public string file_to_install;
		
		public ImportDialog()
		{
			Title = Catalog.GetString("Start Importing Media Files");
			Modal = true;
			Resizable = false;
			VBox.BorderWidth = 8; 
			VBox.Spacing = 8; 
		
			import_button = new Gtk.Button ();
            import_button.Label = Catalog.GetString("Import");
            import_button.UseUnderline = true;
            import_button.Image = Image.NewFromIconName (Stock.Ok, Gtk.IconSize.Button);
			
			cancel_button = new Gtk.Button ();
            cancel_button.Label = Catalog.GetString("Cancel");
            cancel_button.UseUnderline = true;
            cancel_button.Image = Image.NewFromIconName (Stock.Cancel, Gtk.IconSize.Button);
			
			AddActionWidget (import_button, ResponseType.Ok);
			
			AddActionWidget (cancel_button, ResponseType.Cancel);

			
			Gtk.VBox content_vbox = new VBox();
            content_vbox.BorderWidth = 5;
            content_vbox.Spacing = 10;
			
            Label intro_label = new Label();
            // The text is escaped before being wrapped in markup, so characters such as & or < in
            // a translation can't break the Pango markup.
            intro_label.Markup = String.Format ("<big><b>{0}</b></big>",
                                           GLib.Markup.EscapeText (Catalog.GetString ("Brarodex detected you have no media files in your library.")));
            intro_label.Xalign = 0.0f; 
			
			// Carries no text and only adds a blank row between the icon frame and the
			// explanation.
			Label spacer_label = new Label();
            spacer_label.Markup = String.Format ("<big><b>{0}</b></big>",
                                           GLib.Markup.EscapeText (""));
            spacer_label.Xalign = 0.0f; 
			
			Label explanation_label = new Label();
            explanation_label.Text = Catalog.GetString ("To start importing video and audio files into your Library press 'Import'.");
            explanation_label.Xalign = 0.0f; 
			explanation_label.Wrap = false;
			
			CheckButton check = new CheckButton(Catalog.GetString("Never show this dialog again"));
			check.Toggled += new EventHandler (OnCheckToggled);
			
			Frame frame = new Gtk.Frame();
			frame.Shadow = ShadowType.Out;
			Image image = Image.NewFromIconName ("gtk-print-warning", Gtk.IconSize.Button);
			frame.Add(image);
			
			content_vbox.PackStart (intro_label, false, false, 0);
			content_vbox.PackStart (frame, false, false, 0);
			content_vbox.PackStart (spacer_label, false, false, 0);
			content_vbox.PackStart (explanation_label, false, false, 0);
			content_vbox.PackStart (check, false, false, 0);
            VBox.PackStart (content_vbox, true, true, 0);
			VBox.ShowAll ();
		
		}
		
		/// <summary>
		/// Flips the stored flag on every toggle instead of reading the checkbox state, so checking
		/// and then unchecking restores the earlier value. This stays in step with the box because
		/// the box starts unchecked and the service shows this dialog only while the flag is false.
		/// </summary>
		private void OnCheckToggled(object o, EventArgs args) {
			if (ConfigurationClient.Get<bool> ("plugins.update_system", "never_show_import", false)) {
				ConfigurationClient.Set<bool> ("plugins.update_system", "never_show_import", false);
			} else {
				ConfigurationClient.Set<bool> ("plugins.update_system", "never_show_import", true);
			}
		}
	}
}
