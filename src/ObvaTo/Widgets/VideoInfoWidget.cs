/*
 * Declares whether a video is a movie or a TV show, and the callback signature that receives the
 * trailer's address when a trailer is clicked.
 */
using System;
using Cairo;
using Mono.Unix;
using Gtk;
using Gdk;
using Hyena;
using Hyena.Gui;
using Hyena.Collections;
using Hyena.Widgets;
using Banshee.MediaEngine;
using Banshee.Collection;
using Banshee.Collection.Gui;
using Brarodex;
using ObvaTo.WebContentExtractor;
using Hyena.Data.Gui;
using Banshee.Gui;

namespace ObvaTo.Widgets
{
	public enum VideoInfoType
	{
		Movie,
		TVShow
	}
	
	public delegate void TrailerClickedHandler (Uri trailer_uri);
}
