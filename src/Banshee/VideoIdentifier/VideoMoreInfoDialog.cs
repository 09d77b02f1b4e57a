/*
 * Shows a film's or a TV season's details in a blocking dialog. A film is first passed through
 * VideoSearch for extended data. A season is shown through its series, which is loaded by id when
 * the season holds none. The dialog runs until a response, such as its Close button, and is
 * destroyed straight after.
 */
using System;

using Gtk;

using Mono.Unix;

using Banshee.Collection.Database;
using Banshee.Gui.Dialogs;

using ObvaTo;

namespace Banshee.VideoIdentifier
{
    /// <summary>
    /// Shows the details of a film or of a TV season's series (title, release date, synopsis),
    /// looked up on the web when the element lacks them.
    /// </summary>
    public class VideoMoreInfoDialog : BansheeDialog
    {
        VideoMoreInfoDialog (string title, string release_date, string synopsis) : base (title)
        {
            Label title_label = new Label ();
            // The title is escaped before it goes into the bold markup, so an ampersand or angle
            // bracket in it cannot break the Pango markup; a null title shows as empty.
            title_label.Markup = String.Format ("<b>{0}</b>", GLib.Markup.EscapeText (title ?? ""));
            title_label.Xalign = 0.0f;
            Label date_label = new Label (release_date ?? "");
            date_label.Xalign = 0.0f;
            Label synopsis_label = new Label (synopsis ?? "");
            synopsis_label.Xalign = 0.0f;
            synopsis_label.Wrap = true;
            // With Wrap set, this width request decides where the synopsis breaks its lines.
            synopsis_label.WidthRequest = 400;

            VBox.Spacing = 6;
            VBox.PackStart (title_label, false, false, 0);
            VBox.PackStart (date_label, false, false, 0);
            VBox.PackStart (synopsis_label, true, true, 0);
            AddStockButton (Stock.Close, ResponseType.Close, true);
            ShowAll ();
        }

        public static void Run (object element)
        {
            VideoMoreInfoDialog dialog = null;
            DatabaseFilmInfo film = element as DatabaseFilmInfo;
            DatabaseTVSeasonInfo season = element as DatabaseTVSeasonInfo;
            if (film != null) {
                // A search that gives null, or something other than a DatabaseFilmInfo, leaves the
                // film as it was passed in.
                film = VideoSearch.Instance.SearchExtendedInformation (film) as DatabaseFilmInfo ?? film;
                dialog = new VideoMoreInfoDialog (film.Title, film.ReleaseDate, film.Synopsis);
            } else if (season != null) {
                DatabaseTVSerieInfo serie = season.serie ?? DatabaseTVSerieInfo.FindById (season.SeriesID);
                if (serie != null) {
                    dialog = new VideoMoreInfoDialog (serie.Name, serie.ReleaseDate, serie.Synopsis);
                }
            }
            // Any other element, or a season whose series is not found, opens no dialog.
            if (dialog != null) {
                dialog.Run ();
                dialog.Destroy ();
            }
        }
    }
}
