/*
 * Provides the account service endpoints for activity, instance, statistics and user, each made by
 * appending a suffix to a fixed base address. The constructor writes these defaults into the
 * Banshee configuration section for any key that is still missing. The four properties then read
 * the stored value on every call, so a value changed in configuration replaces the built-in one
 * without rebuilding the object.
 */
using System;

using Hyena;
using Mono.Unix;
using Banshee.Collection;
using Banshee.Collection.Database;
using Banshee.Configuration;

using ObvaTo.NameCleanerAlgos;

namespace ObvaTo
{
    public class BrarodexServer {
        private const string server_name = "https://www2.accounts.example/account/1.0/";
        private string default_activity_uri;
        private string default_instance_uri;
        private string default_statistics_uri;
        private string default_user_uri;

        public BrarodexServer ()
        {
            default_activity_uri = API_BASE + "activity";
            default_instance_uri = API_BASE + "instance";
            default_statistics_uri = API_BASE + "statistics";
            default_user_uri = API_BASE + "user";

            // "XXX" is a sentinel default that marks the key as absent, and only then is the
            // default written, so a value already stored is never overwritten. A stored value that
            // is literally "XXX" is also treated as missing.
            if (ConfigurationClient.Get ("libraries.brarodex_account", "activity", "XXX").Equals ("XXX"))
                ConfigurationClient.Set ("libraries.brarodex_account", "activity", default_activity_uri);
            if (ConfigurationClient.Get ("libraries.brarodex_account", "instance", "XXX").Equals ("XXX"))
                ConfigurationClient.Set ("libraries.brarodex_account", "instance", default_instance_uri);
            if (ConfigurationClient.Get ("libraries.brarodex_account", "statistics", "XXX").Equals ("XXX"))
                ConfigurationClient.Set ("libraries.brarodex_account", "statistics", default_statistics_uri);
            if (ConfigurationClient.Get ("libraries.brarodex_account", "user", "XXX").Equals ("XXX"))
                ConfigurationClient.Set ("libraries.brarodex_account", "user", default_user_uri);

        }

        string API_BASE {
            get {
                return server_name;
            }
        }

        /// <summary>
        /// The field default is used only when the key is absent from configuration at read time.
        /// </summary>
        public string ActivityUri {
            get { return ConfigurationClient.Get ("libraries.brarodex_account", "activity", default_activity_uri); }
        }

        public string InstanceUri {
            get { return ConfigurationClient.Get ("libraries.brarodex_account", "instance", default_instance_uri); }
        }

        public string StatisticsUri {
            get { return ConfigurationClient.Get ("libraries.brarodex_account", "statistics", default_statistics_uri); }
        }

        public string UserUri {
            get { return ConfigurationClient.Get ("libraries.brarodex_account", "user", default_user_uri); }
        }
    }
}
