using System;

using Gtk;
using Mono.Unix;

namespace Brarodex
{
	// The question that a close of the main window asks: quit the program or keep it running.
	public class CloseDialog : Dialog
	{
		public CloseDialog ()
		{
			Title = Catalog.GetString ("Close Brarodex");
			BorderWidth = 6;
			Label question = new Label (Catalog.GetString ("Do you want to quit Brarodex?"));
			question.SetPadding (6, 6);
			VBox.PackStart (question, true, true, 0);
			question.Show ();
			AddButton (Stock.Cancel, ResponseType.Cancel);
			AddButton (Stock.Quit, ResponseType.Ok);
			DefaultResponse = ResponseType.Ok;
		}
	}
}
