/*
 * Holds CREATE TABLE statements for three statistics tables, keyed by table name, and creates any
 * of them that the shared database connection lacks. Existence is checked by name only, so a table
 * already present is left exactly as it is, even if its columns differ from the statement here.
 * The VideoIdentificationEvents columns match the ones mapped in DBVideoIdentificationEvent.
 */
using System;
using System.Collections.Generic;

using Banshee.Database;
using Banshee.Configuration;
using Banshee.Configuration.Schema;
using Banshee.ServiceStack;

using Hyena.Data;
using Hyena.Data.Sqlite;

namespace Banshee.Brarodex.Stats
{
    public class StatsDBModel
    {
        /// <summary>
        /// Each key must equal the table name inside its statement, since the key is what
        /// TableExists checks before that statement runs.
        /// </summary>
        private static Dictionary<string, string> tables = new Dictionary<string, string>() {
            {"NavigationEvents", @"CREATE TABLE NavigationEvents (
                                EventID                 INTEGER PRIMARY KEY,
                                NavPath                 TEXT,
                                Start                   DATETIME, 
                                End                     DATETIME,
                                ActivityID              INTEGER,
                                ActivityTimestamp       DATETIME)"
                                },
            {"PlaybackEvents", @"CREATE TABLE PlaybackEvents (
                                EventID                 INTEGER PRIMARY KEY,
                                Type                    TEXT,
                                Duration                INTEGER,
                                Artist                  TEXT,
                                Collection              TEXT,
                                Title                   TEXT,
                                Year                    INTEGER,
                                Language                TEXT,
                                Source                  TEXT,
                                Tags                    TEXT,
                                ActivityID              INTEGER,
                                ActivityTimestamp       DATETIME)"
                                },
            {"VideoIdentificationEvents", @"CREATE TABLE VideoIdentificationEvents (
                                EventID                 INTEGER PRIMARY KEY,
                                Success                 BOOLEAN,
                                FileUrl                 TEXT,
                                Title                   TEXT,
                                FormerTitle             TEXT,
                                ActivityID              INTEGER,
                                ActivityTimestamp       DATETIME)"
                                }
                                
        };
        
        public StatsDBModel ()
        {
        }

        public static void CreateStatDBModel()
        {
            // On a fresh database all three tables are created; once every table exists, running
            // this again creates nothing.
            foreach (var item in tables)
            {
                if (!ServiceManager.DbConnection.TableExists(item.Key))
                {
                    // Each table is created by its own statement, so tables created before a
                    // failing statement remain.
                    ServiceManager.DbConnection.Execute(item.Value);
                }
            }
        }
    }
}
