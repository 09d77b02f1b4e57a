using System;

using Banshee.Configuration;

namespace Banshee.Brarodex
{
    /// <summary>
    /// Settings of the Brarodex extension that more than one class reads.
    /// </summary>
    public static class BrarodexConfigurationClient
    {
        /// <summary>
        /// The instance id that the account server handed out when this installation registered.
        /// Empty until then, and set back to empty when the server refuses it, so the next start
        /// registers a new instance. ObvaTo's VideoSearch reads the same key.
        /// </summary>
        public static readonly SchemaEntry<string> InstanceSchema =
         new SchemaEntry<string>(
             "plugins.brarodex.stats", "instance_id",
             "", "Instance ID", "Identifier of this installation, given by the Brarodex account server"
         );
    }
}
