/*
 * A plain field holder for one user record. The account fills its single instance from the "user"
 * object of the login reply; its string fields start as empty strings rather than null.
 */
using Banshee.Gui;
using Gtk;
using Mono.Unix;
using Hyena;
using Banshee.Gui.Dialogs;
using Banshee.Base;

namespace ObvaTo.Account
{
    public class BrarodexUser
    {
        public int id;
        public int validated;
        public int active;
        public int step;
        public int wallet;
        public string username = "";
        public string email = "";
        public string password = "";
        public string name = "";
        public string picture = "";
        public string country = "";
        public string language = "";
        public string ip = "";
    }
}
