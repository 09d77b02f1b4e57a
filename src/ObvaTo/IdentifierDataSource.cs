using System;
using System.Collections.Generic;
using System.Security.Cryptography.X509Certificates;

using Mono.Unix;

using Hyena;
using Hyena.Data.Sqlite;

using Banshee.Base;
using Banshee.MediaEngine;
using Banshee.Sources;
using Banshee.Gui;
using Banshee.Widgets;
using Banshee.ServiceStack;
using Banshee.Collection.Database;
using Banshee.Collection;
using Banshee.Configuration;
using Banshee.Configuration.Schema;
using Banshee.PlaybackController;
using Banshee.Playlist;
using Banshee.Query;
using Banshee.Preferences;

namespace ObvaTo
{
    /// <summary>
    /// Base class to extend for new data sources
    /// </summary>
    public class IdentifierDataSource
    {
        /// <summary>
        /// Returns more information (like the detailed cast) about the result logged during Identify
        /// </summary>
        /// <param name="result">
        /// A <see cref="System.Object"/>
        /// </param>
        /// <returns>
        /// A <see cref="System.Object"/>
        /// </returns>
        public virtual object GetMoreInfo (object result)
        {
            // The base source has no extra detail, so callers must handle null.
            return null;
        }
        /// <summary>
        /// Data sources append their candidates to results rather than returning them; the base
        /// version adds nothing.
        /// </summary>
        public virtual void QueryDataSource (List<CResult> results, string search_string, string filename)
        {
        }
    }
}
