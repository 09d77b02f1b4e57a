/*
 * Builds a small non-modal dialog with no window decorations and a fixed size, whose only content
 * is a stock icon inside an outward-shadowed frame. It also records under a lock whether the
 * dialog has been closed, so other code can poll IsClosed.
 */
using System;
using Gtk;
using Banshee.Gui.Dialogs;

using  Banshee.ServiceStack;

namespace Banshee.Brarodex
{
    public class LoadingDialog : BansheeDialog
    {
        /// <summary>
        /// Written in OnClose and read in IsClosed, both while holding the lock on this instance.
        /// </summary>
        private bool is_closed = false;

				/// <summary>
				/// Create a cheap dialog with no borders and that can not be resized
				/// or anything. Only it's content has border.
				/// </summary>
        public LoadingDialog ()
        {
						Modal = false;
						Decorated = false;
						Resizable = false;
						VBox.BorderWidth = 0;
						VBox.Spacing = 0;
						var main_frame = new VBox ();
						main_frame.Spacing = 0;
						var image_frame = new Frame ();
						image_frame.Shadow = ShadowType.Out;

						Image image = Image.NewFromIconName ("gtk-print-error", IconSize.Button);
						image_frame.Child = image;
						main_frame.PackStart (image_frame, false, false, 0);
						VBox.PackStart (main_frame);
						VBox.ShowAll ();
        }

        protected override void OnClose ()
        {
				    lock(this) {
						    is_closed = true;
				    }
        }

        public bool IsClosed ()
        {
						lock(this) {					
				            return is_closed;
						}
        }

				private void OnOkToggled (object o, EventArgs args)
				{
				    is_closed = true;
				}
    }
}
