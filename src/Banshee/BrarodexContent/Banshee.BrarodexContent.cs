/*
 * Provides a Banshee sidebar source for Brarodex content. It logs in through a BrarodexAccount and
 * builds a four-section preference page covering credentials, location, parental control and the
 * immersed option. When the client starts, it attaches the plugin sources as children. The
 * constructor runs Autologin before InstallPreferences, so session_credentials is already settled
 * when the preference service later raises InstallWidgetAdapters and the Build*UI methods read it.
 * Login state is shared through the account field and session_credentials. Settings are shared
 * through static SchemaEntry fields, which the dialogs and labels read and write directly.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Mono.Unix;
using Hyena;
using Gtk;

using Banshee.Kernel;
using Banshee.Sources;
using Banshee.ServiceStack;
using Banshee.Collection;
using Banshee.Collection.Gui;
using Banshee.Sources.Gui;
using Banshee.Base;
using Banshee.Gui;
using Banshee.Playlists.Formats;
using Banshee.Web;
using Banshee.Preferences;
using Banshee.Configuration;
using Banshee.Preferences.Gui;

using CookComputing.XmlRpc;

using ObvaTo.Account;

namespace Banshee.BrarodexContent
{
    /// <summary>
    /// Sidebar source whose view is a lazily created custom widget and whose Count is always 0.
    /// Dispose reverses what the constructor installs: the preference page, the merged UI and the
    /// ClientStarted subscription.
    /// </summary>
    public class BrarodexContentSource : Source , IDisposable
    {
        /// <summary>
        /// Banshee Media Center Source
        /// API for the main classes described here
        /// http://docs.go-mono.com/index.aspx?base=banshee&url=banshee/root.html
        /// </summary>
        
        private  const int sort_order = 190; // after podcasts, before visualizations
        /// <summary>
        /// Used as all four base constructor arguments, so the source's id, name and type string
        /// are the same text.
        /// </summary>
        private const string brarodex_content_name = "Brarodex";
        
        ///////////////////////////////////////////////////////////////////////
        #region Account management

        // admin info
        private BrarodexAccount account;
        // The session's encoded credentials, kept in memory only; the configuration on disk holds
        // them only as the autologin copy, when the user asks to remember them.
        private string session_credentials = "";
        
        /// <summary>
        /// Merge id returned by AddUiFromResource. A value of 0 means there is nothing to remove,
        /// and Dispose resets it to 0, so a second Dispose skips RemoveUi.
        /// </summary>
        private uint ui_id;

        // preferences service
        private Banshee.Preferences.SourcePage pref_page;

        /// <summary>
        /// Kept as fields because OnPreferencesServiceInstallWidgetAdapters looks up each section's
        /// placeholder preference by id to attach a custom widget. They stay null if
        /// InstallPreferences returned early.
        /// </summary>
        private Section account_section;
        private Section location_section;
        private Section parental_section;
        private Section immersed_section;

        /// <summary>
        /// Wraps the home location name schema without being added to any section. It serves as the
        /// value holder and change notifier that keeps the location label current.
        /// </summary>
        private SchemaPreference<string> home_location_pref;
        /// <summary>
        /// An empty value means parental control is off; any non-empty value is the active password
        /// and means on.
        /// </summary>
        private SchemaPreference<string> parental_control_pref;
        private SchemaPreference<bool> immersed_pref;

        /// <summary>
        /// The only schema where login credentials persist between runs. An empty string means
        /// remember is off, and the remember checkbox takes its initial state from whether this is
        /// empty.
        /// </summary>
        public static readonly SchemaEntry<string> BrarodexAutologinCredentialsSchema =
         new SchemaEntry<string>(
             "plugins.brarodex_content", "autologin_credentials",
             "", "User credentails for autologin", "Encoded user credentials (email + password)"
         );

        /// <summary>
        /// Only ever written here, with an empty string, by Autologin, which erases whatever a
        /// previous run stored.
        /// </summary>
        public static readonly SchemaEntry<string> BrarodexCredentialsSchema =
         new SchemaEntry<string>(
             "plugins.brarodex_content", "credentials",
             "", "User credentials", "Encoded user credentials (email + password)"
         );

        /// <summary>
        /// Defaults to -1. The value is passed into LocationConfigDialog as the current home
        /// location and replaced when that dialog returns OK.
        /// </summary>
        public static readonly SchemaEntry<int> UserHomeLocationSchema =
         new SchemaEntry<int>(
             "plugins.brarodex_content", "home_location",
             -1, "User current geographical location code", "The current geographical location of the user as a Yahoo WOEID code" 
         );

        public static readonly SchemaEntry<string> UserHomeLocationNameSchema =
         new SchemaEntry<string>(
             "plugins.brarodex_content", "home_location_name",
             "", "User current geographical location name", "The current geographical location of the user as an human readable string" 
         );

        /// <summary>
        /// UpdateLocationText counts every entry except one as an "other" location. For example,
        /// three codes display as "and 2 other locations".
        /// </summary>
        public static readonly SchemaEntry<int[]> UserLocationsSchema =
         new SchemaEntry<int[]>(
             "plugins.brarodex_content", "locations",
              new int[0], "Other geographical locations", "Other geographical location of interest to the user, as Yahoo WOEID codes"
         );

        /// <summary>
        /// Defaults to null, and that value is passed to LocationConfigDialog unchanged.
        /// </summary>
        public static readonly SchemaEntry<string[]> UserLocationsNamesSchema =
         new SchemaEntry<string[]>(
             "plugins.brarodex_content", "location_names",
              null, "Names of other geographical locations", "Other geographical location of interest to the user, as human readable strings"
         );

        /// <summary>
        /// InstallPreferences overwrites this with DefaultParentalSchema at every start, so the
        /// active password never outlives a restart unless it was also saved as the default.
        /// </summary>
        public static readonly SchemaEntry<string> ParentalSchema =
         new SchemaEntry<string>(
             "plugins.brarodex_content", "parental_control",
             "", "Password for parental control", "Password to protect access to adult content"
         );

        /// <summary>
        /// Written only when the parental control dialog returns OK with remember set; it then
        /// decides whether parental control starts on next time.
        /// </summary>
        public static readonly SchemaEntry<string> DefaultParentalSchema =
         new SchemaEntry<string>(
             "plugins.brarodex_content", "default_parental_control",
             "", "Password for default activation of parental control", "Password to protect access to adult content by default"
         );

        /// <summary>
        /// Added to its section as a plain schema preference, so it appears as the stock checkbox
        /// widget rather than a custom one.
        /// </summary>
        public static readonly SchemaEntry<bool> ImmersedSchema =
         new SchemaEntry<bool>(
             "plugins.brarodex_content", "immersed",
             false, "Automatic initialization of Brarodex Immeresed", "Indication whether Brarodex immersed will be launched automaticaly on startup"
         );

        /// <summary>
        /// The order matters: the account must exist before Autologin uses it, and Autologin must
        /// finish before the preferences read session_credentials.
        /// </summary>
        public BrarodexContentSource()
            : base(brarodex_content_name, brarodex_content_name, sort_order, brarodex_content_name)
        {
            Log.Information("Content Source constructor");
            account = new BrarodexAccount();
            // Autologin runs before the preferences are set up, so the login form already sees
            // the credentials it accepted; it sets the status as a login does.
            Autologin();


            // The returned merge id is stored so Dispose can remove the same UI again.
            InterfaceActionService actservice = Banshee.ServiceStack.ServiceManager.Get<InterfaceActionService>();
            this.ui_id = actservice.UIManager.AddUiFromResource("GlobalUI.xml");
            InstallPreferences();
            Properties.SetString("GtkActionPath", "/BrarodexContentSourceContextMenu");
            Properties.SetString("Icon.Name", "media-player-brarodex");
            
           
            // The custom view is created only when the source is first shown.
            Properties.Set<ISourceContents>("Nereid.SourceContents", new LazyLoadSourceContents<Banshee.BrarodexContent.BrarodexContentCustomView>());

            // Plugins are attached on ClientStarted rather than here, once the client is running.
            Banshee.ServiceStack.Application.ClientStarted += ClientStartedHandler;

        }


        /// <summary>
        /// Each step is guarded or idempotent: UninstallPreferences returns when pref_page is null,
        /// and RemoveUi runs only while ui_id is non-zero.
        /// </summary>
        public void Dispose ()
        {
            UninstallPreferences ();

            InterfaceActionService actionService = ServiceManager.Get<InterfaceActionService> ();
            if (actionService != null && ui_id > 0) {
                actionService.UIManager.RemoveUi (ui_id);
                ui_id = 0;
            }

            Banshee.ServiceStack.Application.ClientStarted -= ClientStartedHandler;
           
        }
        
        #region Plugins
        
        /// <summary>
        /// Static, so every instance shares one list. Only the entries present when ClientStarted
        /// fires are attached as children by this code.
        /// </summary>
        public static List<PluginSource> plugins = new System.Collections.Generic.List<PluginSource>();
        
        private void ClientStartedHandler (Banshee.ServiceStack.Client client)
        {
            Log.Information("Initialize Plugins");
            // Add plugins
            foreach (PluginSource a_plugin in plugins) {
                AddChildSource(a_plugin);
            	
            }
            
            
        }
        
        #endregion Plugins
        
        
        /// <summary>
        /// No tracks are counted for this source, whatever its children hold.
        /// </summary>
        public override int Count {
            get {
                return 0;
            }
        }


        #region Preferences

        /// <summary>
        /// If no PreferenceService exists it returns at once, leaving pref_page and every section
        /// null. The widget handler's null check on account_section then makes it do nothing.
        /// </summary>
        private void InstallPreferences ()
        {
            PreferenceService pservice = Banshee.ServiceStack.ServiceManager.Get<PreferenceService> ();
            if (pservice == null) {
                return;
            }

            // Subscribed before the sections exist; the service raises the event later, when
            // widgets are needed, and the sections are filled in by then.
            pservice.InstallWidgetAdapters += OnPreferencesServiceInstallWidgetAdapters;

            pref_page = new SourcePage (this);


            // User Credentials section
            account_section = new Section ("brarodex-account", Catalog.GetString("User Credentials"), 10);

            // Placeholder with the same id as its section. It has no value of its own and exists
            // only so the widget handler can find it by id and give it a custom DisplayWidget.
            account_section.Add (new VoidPreference ("brarodex-account"));


            // Location Section
            location_section = new Section ("location", Catalog.GetString("Location"), 20);

            // Same placeholder pattern as the account section, keyed "location".
            location_section.Add(new VoidPreference("location"));

            // Wraps the name schema; BuildLocationUI sets its DisplayWidget and its ValueChanged
            // refreshes the location labels.
            home_location_pref = new SchemaPreference<string> (UserHomeLocationNameSchema,
                                                                        Catalog.GetString("Home Location Name"));
            
            // Parental Control Section
            parental_section = new Section ("parental-control", Catalog.GetString("Parental Control"), 30);
            parental_section.Add(new VoidPreference("parental-control"));

            // Resets the active password to the saved default before the preference wraps it, so
            // the first read reflects the default.
            ParentalSchema.Set(DefaultParentalSchema.Get());
            parental_control_pref = new SchemaPreference<string> (ParentalSchema,
                                                                  Catalog.GetString("Parental Control Status"));

            // Immersed Section
            immersed_section = new Section ("immersed", Catalog.GetString("Immersed"), 40);

            immersed_pref = new SchemaPreference<bool> (ImmersedSchema,
                                                        Catalog.GetString("Launch Immersed on Startup"));
            // Unlike the other three sections, the section holds the real preference here, so no
            // custom widget is needed.
            immersed_section.Add(immersed_pref);

            // The sections are shown in order of their weights, 10, 20, 30 and 40.
            pref_page.Add (account_section);
            pref_page.Add (location_section);
            pref_page.Add (parental_section);
            pref_page.Add (immersed_section);


        }
        
        /// <summary>
        /// Returns when either the service or the page is missing. Setting pref_page to null makes
        /// a second call a no-op.
        /// </summary>
        private void UninstallPreferences ()
        {
            PreferenceService pservice = Banshee.ServiceStack.ServiceManager.Get<PreferenceService> ();
            
            if (pservice == null || pref_page == null) {
                return;
            }
            
            pservice.InstallWidgetAdapters -= OnPreferencesServiceInstallWidgetAdapters;

            pref_page.Dispose ();
            pref_page = null;
        }
        
        /// <summary>
        /// Builds the three custom boxes and hangs each on the placeholder preference with the
        /// matching id.
        /// </summary>
        private void OnPreferencesServiceInstallWidgetAdapters(object sender, EventArgs args)
        {
            // Guards the case where InstallPreferences returned before creating the sections.
            if (account_section == null) {
                return;
            }

            // add the Authorization and Location string after the fields were created  http://stackoverflow.com/questions/817250/gtk-svn-entry-with-password-mode-why-can-t-see-the-text
            Box authorization_box = BuildAuthorizationUI();
            Box location_box = BuildLocationUI();
            Box parental_box = BuildParentalUI();

            // The indexer looks up the placeholder by the id given to its VoidPreference, so the
            // ids must match.
            account_section ["brarodex-account"].DisplayWidget = authorization_box;
            location_section ["location"].DisplayWidget = location_box;
            parental_section ["parental-control"].DisplayWidget = parental_box;


        }







        #endregion //Preferences


        /// <summary>
        /// Pre-fills the email and password entries by decoding session_credentials through
        /// BrarodexAccount. If the session holds no credentials, both entries and the status label
        /// start empty.
        /// </summary>
        private Box BuildAuthorizationUI ()
        {

            // check if login information is saved
            string credentials = session_credentials;

            // build widgets
            //username
            Label username_label = new Label (Catalog.GetString ("_Email:"));
            username_label.Justify = Justification.Left;
            username_label.Xalign = 0.0f;
            // Decoding is skipped for an empty string, so GetUsername and GetPassword only ever
            // see real credentials.
            string username = string.IsNullOrEmpty (credentials) ? "" : BrarodexAccount.GetUsername (credentials);
            Entry username_entry = new Entry (username);
            username_label.MnemonicWidget = username_entry;
			
            // password

            Label password_label = new Label (Catalog.GetString ("_Password:"));
            password_label.Justify = Justification.Left;
            password_label.Xalign = 0.0f;
            string password = string.IsNullOrEmpty (credentials) ? "" : BrarodexAccount.GetPassword (credentials);
            Entry password_entry = new Entry (password);
            // Masks the typed password.
            password_entry.Visibility = false;
            password_label.MnemonicWidget = password_entry;

            // build authorization table

            Table authorization_table = new Table (2, 2, false);
            authorization_table.RowSpacing = 6;
            authorization_table.ColumnSpacing = 6;
            authorization_table.Attach (username_label,
                                      0, 1, 0, 1,AttachOptions.Fill, AttachOptions.Fill, 0, 0);
            authorization_table.Attach (username_entry,
                                      1, 2, 0, 1,AttachOptions.Expand | AttachOptions.Fill, AttachOptions.Fill, 0, 0);

            authorization_table.Attach (password_label,
                                      0, 1, 1, 2,AttachOptions.Fill, AttachOptions.Fill, 0, 0);
            authorization_table.Attach (password_entry,
                                      1, 2, 1, 2,AttachOptions.Expand | AttachOptions.Fill, AttachOptions.Fill, 0, 0);


            // remember button
            CheckButton remember_button = new CheckButton (Catalog.GetString ("_Remember Credentials"));
            remember_button.MnemonicActivate (true);
            // Checked exactly when autologin credentials are stored.
            remember_button.Active = string.IsNullOrEmpty(BrarodexAutologinCredentialsSchema.Get())? false : true;
            // Writes the current session_credentials when checked. If no login has succeeded yet,
            // that value is empty, so checking stores an empty string, the same as unchecking.
            remember_button.Toggled += (o, a) => {
                if(remember_button.Active)
                    BrarodexAutologinCredentialsSchema.Set(session_credentials);
                else
                    BrarodexAutologinCredentialsSchema.Set ("");
            };
            remember_button.TooltipText = Catalog.GetString("The credentials will be saved and used to perform autologin on Brarodex startup");

            // if an error occurs show it below the login button
            Label login_status = new Label (string.IsNullOrEmpty (credentials) ? "" : Catalog.GetString ("You are logged in."));
            // set login button
            Button login_button = new Button (Catalog.GetString ("Perform _Login"));
            login_button.MnemonicActivate (true);
            // The entry texts and checkbox state are read at click time, so edits made after the
            // form was built are used.
            login_button.Clicked += (o, a) => {
				
                if (this.OnLoginButtonClicked (username_entry.Text, password_entry.Text, remember_button.Active))
                    login_status.Text = Catalog.GetString ("You are logged in.");
                else
                    login_status.Text = Catalog.GetString ("Wrong credentials! Try again.");
            };
            // The status label expands to fill the row and the button keeps its natural width at
            // the end.
            HBox login_box = new HBox ();
            login_box.PackStart (login_status, true, true, 0);
            login_box.PackEnd (login_button, false, true, 0);


            VBox auth_box;

            auth_box = new VBox ();
            auth_box.Spacing = 6;
            
            auth_box.PackStart (authorization_table, true, true, 0);
            auth_box.PackStart (remember_button, true, true, 0);
            auth_box.PackStart (login_box, false, false, 0);
            auth_box.ShowAll ();

            return auth_box;
        }
        
        /// <summary>
        /// Clears the session credentials and, when remember is set, the stored autologin copy
        /// before trying, so a failed login leaves neither. Returns true only when account.Login
        /// returns a user.
        /// </summary>
        private bool OnLoginButtonClicked (string username, string password, bool save_credentials)
        {
            
            session_credentials = "";
            if(save_credentials)
    	    {
                BrarodexAutologinCredentialsSchema.Set ("");
            }
            	

            // Login returns null when the credentials are rejected.
            BrarodexUser user = account.Login (username, password);

            // Runs on both success and failure so the status message follows account.UserLogged.
            SetStatus ();
            if (user == null) {
                return false;
            }

            // The encoded pair becomes the session credentials and, if remembered, the autologin
            // copy; the form later decodes it back.
            string credentials = BrarodexAccount.GenerateBasicAuthentication (username, password);

            session_credentials = credentials;
            if(save_credentials)
            {
                BrarodexAutologinCredentialsSchema.Set (credentials);
            }
			

            return true;

        }
        /// <summary>
        /// Uses the stored encoded credentials directly with AutoLogin, without decoding them. If
        /// they are rejected, the autologin copy stays stored and only the session stays empty.
        /// </summary>
        private void Autologin ()
        {
            // Erase any session credentials that an earlier run left on disk. The session's own are
            // set only when the saved autologin credentials are accepted; otherwise they stay
            // empty and the login form opens blank.
            BrarodexCredentialsSchema.Set ("");
            string savedCredentials = BrarodexAutologinCredentialsSchema.Get ();
            if(string.IsNullOrEmpty(savedCredentials))
            {
                return ;
            }

            // A null result means the saved credentials were rejected.
            BrarodexUser user = account.AutoLogin (savedCredentials);
            if(user != null)
            {
                session_credentials = savedCredentials;
            }
			
            // Only reached when saved credentials existed, so with nothing stored no status
            // message is set at startup.
            SetStatus ();
        }

        /// <summary>
        /// A label pair shows the home location name and the count of other locations, and a button
        /// opens LocationConfigDialog. The labels follow home_location_pref.ValueChanged.
        /// </summary>
        private Box BuildLocationUI ()
        {

            Button location_button = new Button (Catalog.GetString ("Set Location"));
            location_button.Clicked += (t, e) => {

                // Seeds the dialog with the stored names, codes and home code.
                LocationConfigDialog config_dialog = new LocationConfigDialog (UserLocationsNamesSchema.Get(),
                                                                               UserLocationsSchema.Get(), 
                                                                               UserHomeLocationSchema.Get());
                Gtk.ResponseType response = config_dialog.Run();
                config_dialog.Destroy();
				
                // Cancel or close leaves every schema unchanged.
                if(response != ResponseType.Ok)
                    return;

                // Only the name goes through the preference, so its ValueChanged updates the
                // label. The codes and other names are written straight to the schemas, first, so
                // the label counts the new locations.
                UserHomeLocationSchema.Set (config_dialog.HomeLocation);
                UserLocationsNamesSchema.Set (config_dialog.LocationNames);
                UserLocationsSchema.Set(config_dialog.Locations);

                home_location_pref.Value = config_dialog.HomeLocationName;

            };
            // Pins the button to the top left while letting it fill horizontally.
            Alignment location_button_align = new Alignment (0.0f, 0.0f, 1.0f, 0.5f);
            location_button_align.Add (location_button);

            // UpdateLocationText replaces this text at the end of the method, so the "Location not
            // set" fallback is overwritten right away.
            Label location_display = new Label (String.IsNullOrEmpty (home_location_pref.Value) ? "Location not set" : home_location_pref.Value);
            location_display.SetAlignment (0.0f, 0.0f);
            
            Label location_more = new Label ();
            location_more.SetAlignment (0.0f, 0.0f);
			

            VBox loc_box = new VBox ();
            loc_box.Spacing = 6;
            loc_box.PackStart (location_display, false, false, 0);
            loc_box.PackStart (location_more, false, false, 0);

            HBox loc_button_box = new HBox ();
            loc_button_box.Spacing = 6;
            loc_button_box.PackStart (loc_box, true, true, 0);
            loc_button_box.PackStart (location_button_align, false, false, 0);
            loc_button_box.ShowAll ();
            // Attached to the preference itself as well as returned for the location section's
            // placeholder.
            home_location_pref.DisplayWidget = loc_button_box;

            // Update the current location on change
            home_location_pref.ValueChanged += (o) =>  UpdateLocationText (location_display, location_more);

            // Set up initial state
            UpdateLocationText (location_display, location_more);

            return loc_button_box;
        }


        /// <summary>
        /// Shows the home name, then the plural phrase for the other locations. For example, codes
        /// {a, b, c} give Length 3, minus 1, for "and 2 other locations"; an empty array gives
        /// Max(-1, 0) = 0, and a null array gives 0, both clearing the second label.
        /// </summary>
        private void UpdateLocationText (Label loc, Label more)
        {
            loc.Text = home_location_pref.Value;

           
            int[] locations = UserLocationsSchema.Get();
            int number_of_other_locations = locations == null? 0 :
                System.Math.Max(unchecked(locations.Length - 1),0);

            if(number_of_other_locations > 0)
            {
                var text = Catalog.GetPluralString("and {0} other location", "and {0} other locations", number_of_other_locations);
                more.Text = string.Format (text, number_of_other_locations);
            }
            else
            {
                more.Text = "";
            }
        }

        /// <summary>
        /// A status label and a button. Changing the setting while it is on first requires the
        /// current password.
        /// </summary>
        private Box BuildParentalUI ()
        {
            HBox parental_box;

            parental_box = new HBox ();
            parental_box.Spacing = 6;
			
            Label parental_control_status = new Label ();

            // This initial text is not passed through Catalog, unlike the text set on later
            // changes.
            parental_control_status.Text = string.Format("Parental Control is {0}", string.IsNullOrEmpty (parental_control_pref.Value)? "OFF" : "ON");

            parental_control_pref.ValueChanged += (o) =>  UpdateParentalControlStatus (parental_control_status);
   
            Button parental_control_button = new Button (Catalog.GetString ("Set Parental Control"));
            // When parental control is on, ValidatePasswordDialog must return OK before the
            // settings dialog opens; any other response aborts.
            parental_control_button.Clicked += (o, a) => {
                if(!string.IsNullOrEmpty(parental_control_pref.Value))
                {
                    ValidatePasswordDialog validate_dialog = new ValidatePasswordDialog(parental_control_pref.Value);
                    validate_dialog.Info = "<b>Parental Control is Enabled.</b>\nTo change the settings enter password.";
                    ResponseType response = validate_dialog.Run();
                    validate_dialog.Destroy();
                    if(response != ResponseType.Ok)
                        return ;
                }

                // Reached directly when parental control is off.
                OpenParentalControlDialog();
            };
            
            parental_box.PackStart (parental_control_status, false, false, 0);
            parental_box.PackEnd (parental_control_button, false, false, 0);
            parental_box.ShowAll ();

            return parental_box;
        }

        private void UpdateParentalControlStatus (Label status_label)
        {
            string status = string.IsNullOrEmpty (parental_control_pref.Value)? "OFF" : "ON";
            // The string is formatted first and the finished sentence is then looked up in the
            // catalog.
            status_label.Text = Catalog.GetString(string.Format("Parental Control is {0}", status));
        }



        /// <summary>
        /// Passes the active and default passwords to ParentalControlDialog. On OK, setting the
        /// preference value fires ValueChanged and refreshes the status label, and with remember
        /// set the password also becomes the default restored by InstallPreferences.
        /// </summary>
        private void OpenParentalControlDialog()
        {
            ParentalControlDialog parental_control_dialog = new ParentalControlDialog(ParentalSchema.Get(), DefaultParentalSchema.Get());
            Gtk.ResponseType response = parental_control_dialog.Run();
            parental_control_dialog.Destroy();
				
            if(response != ResponseType.Ok)
                    return;
            // An empty password turns parental control off, because the status depends only on
            // emptiness.
            parental_control_pref.Value = parental_control_dialog.password;

            //initial setup config
            if(parental_control_dialog.remember)
            {
                DefaultParentalSchema.Set(parental_control_dialog.password);
            }
            

        }
        
        public BrarodexAccount Account {
            get {
                return account;
            }
        }
        
        /// <summary>
        /// Sets the "must be logged in" message first, then lets SetAccountStatus hide it or add
        /// actions.
        /// </summary>
        public void SetStatus ()
        {
            // The second argument marks the message as an error.
            SetStatus ("You have to be logged in.", true);
            SetAccountStatus ();

        }
        /// <summary>
        /// When the user is logged in, the message is hidden; otherwise the two actions are added
        /// to it.
        /// </summary>
        private void SetAccountStatus ()
        {
            if (account.UserLogged) {
                HideStatus ();
            } else {
                // Batches the two AddAction calls into one change notification.
                status_message.FreezeNotify ();
                status_message.AddAction (new MessageAction (Catalog.GetString ("Account Setting"), (o, e) => OpenPreferencesDialog ()));
                // Opens BrarodexAccount.RegisterUrl in the browser.
                status_message.AddAction (new MessageAction (Catalog.GetString ("Register"), (o, e) => Browser.Open (BrarodexAccount.RegisterUrl)));
                status_message.ThawNotify ();
            }
        }
        
        /// <summary>
        /// Shows the preference dialog directly on this source's page. An ApplicationException from
        /// creating or running the dialog is caught and ignored, so nothing after it runs.
        /// </summary>
        public void OpenPreferencesDialog ()
        {
			
            try {
                PreferenceDialog dialog = new PreferenceDialog ();
                dialog.ShowSourcePageId (pref_page.Id);
                dialog.Run ();
                dialog.Destroy ();
            } catch (ApplicationException) {
            }
        }

        /// <summary>
        /// Reads the id from pref_page, which exists only after InstallPreferences has created it.
        /// </summary>
        public override string PreferencesPageId {
            get {
                return pref_page.Id;
            }
        }

        #endregion
    }

}
