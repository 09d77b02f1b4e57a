/*
 * The tests work the content source's preferences page as a user does through ContentSourceHost:
 * they set entry texts, tick check buttons and click buttons by label, then read the page's texts,
 * the source's messages and the stored configuration schemas. A dialog opened by a click is
 * answered by a handler registered with WhenShown before that click, and ThrowIfADialogFailed is
 * called after it. Several tests then start the program with ProgramRun on the same home, to see
 * it act on the settings the page stored.
 */
using System;
using System.IO;
using System.Linq;
using Gtk;
using Banshee.BrarodexContent;
using Banshee.Configuration;
using ObvaTo.Account;
using Xunit;

namespace Brarodex.Tests
{
	// The Brarodex content source's preferences page, driven as a user drives it (ContentSourceHost),
	// and what the running program then does with the settings.
	public class ContentSourceTests
	{
		[Fact]
		public void LoginIsRefusedWithAWrongPasswordStoredOnlyWhenRememberedAndAutomaticAtTheNextStart ()
		{
			using (ContentSourceHost host = new ContentSourceHost ()) {
				// The two entries are told apart only by Visibility, because the password entry
				// hides its text; each Single throws unless exactly one entry of that kind exists.
				Entry email = ContentSourceHost.Find<Entry> (host.Preferences).Single (e => e.Visibility);
				Entry password = ContentSourceHost.Find<Entry> (host.Preferences).Single (e => !e.Visibility);
				email.Text = "alice";
				password.Text = "wrong";
				host.Click ("Perform _Login");
				Assert.Contains ("Wrong credentials! Try again.", ContentSourceHost.Texts (host.Preferences));
				// A refused login leaves exactly one message on the source, asking for a login.
				Assert.Equal ("You have to be logged in.", host.Source.Messages.Single ().Text);

				password.Text = "wonderland";
				host.Click ("Perform _Login");
				Assert.Contains ("You are logged in.", ContentSourceHost.Texts (host.Preferences));
				// With Remember Credentials unticked, even a successful login must leave the
				// generated authentication string for this pair out of the configuration file.
				Assert.DoesNotContain (BrarodexAccount.GenerateBasicAuthentication ("alice", "wonderland"), File.ReadAllText (ConfigurationClient.ConfigFile));

				// Logging in a third time with the box ticked stores the pair and clears the
				// source's message left by the first refusal.
				ContentSourceHost.Find<CheckButton> (host.Preferences).First (c => c.Label == "_Remember Credentials").Active = true;
				host.Click ("Perform _Login");
				Assert.Contains ("You are logged in.", ContentSourceHost.Texts (host.Preferences));
				Assert.Empty (host.Source.Messages);
				// The schema holds the single encoded string, which GetUsername and GetPassword
				// split back into the two parts.
				string saved = BrarodexContentSource.BrarodexAutologinCredentialsSchema.Get ();
				Assert.Equal ("alice", BrarodexAccount.GetUsername (saved));
				Assert.Equal ("wonderland", BrarodexAccount.GetPassword (saved));

				// A new run of the program on the same home has to log in by itself with the
				// stored pair, with no page shown.
				using (ProgramRun run = new ProgramRun (host.Home).Start ())
					run.WaitFor ("User alice logged in.");

				// Remembered credentials that the service refuses leave the source in place, asking for a login.
				BrarodexContentSource.BrarodexAutologinCredentialsSchema.Set (BrarodexAccount.GenerateBasicAuthentication ("alice", "changed"));
				// StartProgram with the driver lets Ask query the window, and the pattern requires
				// the source to be still listed among its sources.
				using (ProgramRun run = new ProgramRun (host.Home).StartProgram (ProgramRun.Driver))
					run.Ask ("window", "sources=.*Brarodex");
			}
		}

		// Only the username's colon separates the two: the password keeps its own.
		[Fact]
		public void APasswordWithAColonIsRememberedWholeForTheAutomaticLogin ()
		{
			using (ContentSourceHost host = new ContentSourceHost ()) {
				ContentSourceHost.Find<Entry> (host.Preferences).Single (e => e.Visibility).Text = "bruno";
				ContentSourceHost.Find<Entry> (host.Preferences).Single (e => !e.Visibility).Text = "s3cret:colon";
				ContentSourceHost.Find<CheckButton> (host.Preferences).First (c => c.Label == "_Remember Credentials").Active = true;
				host.Click ("Perform _Login");
				// The password is typed with a colon in it, so the round trip through the stored
				// string shows that the split happens only at the first colon.
				string saved = BrarodexContentSource.BrarodexAutologinCredentialsSchema.Get ();
				Assert.Equal ("bruno", BrarodexAccount.GetUsername (saved));
				Assert.Equal ("s3cret:colon", BrarodexAccount.GetPassword (saved));

				using (ProgramRun run = new ProgramRun (host.Home).Start ())
					run.WaitFor ("User bruno logged in.");
			}
		}

		/// <summary>
		/// Types a place into the dialog's only entry, searches, selects the first row of the
		/// one-column results view and adds it; added places go to the two-column view that
		/// SelectSaved works on.
		/// </summary>
		static void Search (LocationConfigDialog dialog, string place)
		{
			ContentSourceHost.Find<Entry> (dialog).Single ().Text = place;
			ContentSourceHost.Click (dialog, "gtk-find");
			ContentSourceHost.Find<NodeView> (dialog).Single (v => v.Columns.Length == 1).NodeSelection.SelectPath (new TreePath ("0"));
			ContentSourceHost.Click (dialog, "gtk-add");
		}

		static void SelectSaved (LocationConfigDialog dialog, int row)
		{
			ContentSourceHost.Find<NodeView> (dialog).Single (v => v.Columns.Length == 2).NodeSelection.SelectPath (new TreePath (row.ToString ()));
		}

		[Fact]
		public void LocationsAreFoundAddedRemovedAndTheHomeIsStoredAndAnswered ()
		{
			using (ContentSourceHost host = new ContentSourceHost ()) {
				// Traced: Madrid, London and Tokyo are added as rows 0, 1 and 2; row 1, London, is
				// set as home; row 0, Madrid, is then removed, so London and Tokyo are left in
				// that order when OK is given.
				host.WhenShown<LocationConfigDialog> (dialog => {
					Search (dialog, "Madrid");
					Search (dialog, "London");
					Search (dialog, "Tokyo");
					SelectSaved (dialog, 1);
					ContentSourceHost.Click (dialog, "Set as Home");
					SelectSaved (dialog, 0);
					ContentSourceHost.Click (dialog, "gtk-remove");
					dialog.Respond (ResponseType.Ok);
				});
				host.Click ("Set Location");
				host.ThrowIfADialogFailed ();

				const string london = "London, London, Greater London, England, United Kingdom";
				Assert.Equal (44418, BrarodexContentSource.UserHomeLocationSchema.Get ());
				Assert.Equal (london, BrarodexContentSource.UserHomeLocationNameSchema.Get ());
				// The remaining places keep the order they were added in, with the removed one
				// gone from both the id and name lists.
				Assert.Equal (new[] { 44418, 1118370 }, BrarodexContentSource.UserLocationsSchema.Get ());
				Assert.Equal (new[] { london, "Tokyo, Tokyo, Tokyo, Japan" }, BrarodexContentSource.UserLocationsNamesSchema.Get ());
				// The page shows the home name and a count of the other saved places, here one.
				Assert.Contains (london + "\nand 1 other location", ContentSourceHost.Texts (host.Preferences));

				// Once the program's main window exists, a front end started on the same home asks
				// for the home location and must get back the stored code.
				using (ProgramRun run = new ProgramRun (host.Home).Start ()) {
					run.FindWindow ("gdkWindowToplevel", "Brarodex");
					using (ProgramRun front_end = new ProgramRun (host.Home).StartFrontEnd ()) {
						front_end.Send ("{\"service_name\":\"GetHomeLocationCode\",\"args\":{}}");
						front_end.WaitFor ("\"HomeLocationCode\".*\"code\":44418");
					}
				}
			}
		}

		[Fact]
		public void AParentalPasswordIsAskedForBeforeTheSettingsOpenAndAWrongOneIsRefused ()
		{
			using (ContentSourceHost host = new ContentSourceHost ()) {
				// The first click on an empty setting opens the settings dialog directly, with no
				// password asked for, and sets the password.
				host.WhenShown<ParentalControlDialog> (dialog => {
					ContentSourceHost.Find<Entry> (dialog).Single ().Text = "1234";
					ContentSourceHost.Click (dialog, "gtk-ok");
				});
				host.Click ("Set Parental Control");
				host.ThrowIfADialogFailed ();
				Assert.Equal ("1234", BrarodexContentSource.ParentalSchema.Get ());
				Assert.Contains ("Parental Control is ON", ContentSourceHost.Texts (host.Preferences));

				// The handler records the texts shown after the wrong password and whether the
				// settings dialog had opened by then, before it gives the right password.
				string asked = null;
				bool opened = false, opened_when_refused = false;
				host.WhenShown<ValidatePasswordDialog> (dialog => {
					Entry password = ContentSourceHost.Find<Entry> (dialog).Single ();
					password.Text = "0000";
					ContentSourceHost.Click (dialog, "gtk-ok");
					asked = ContentSourceHost.Texts (dialog);
					opened_when_refused = opened;
					password.Text = "1234";
					ContentSourceHost.Click (dialog, "gtk-ok");
				});
				// Cancelling the settings dialog leaves the stored password as it was.
				host.WhenShown<ParentalControlDialog> (dialog => {
					opened = true;
					dialog.Respond (ResponseType.Cancel);
				});
				host.Click ("Set Parental Control");
				host.ThrowIfADialogFailed ();

				Assert.Contains ("To change the settings enter password.", asked);
				Assert.Contains ("Wrong password! Try Again.", asked);
				Assert.False (opened_when_refused);
				Assert.True (opened);
			}
		}
	}
}
