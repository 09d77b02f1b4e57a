/*
 * Value type pairing an integer id with a timestamp.
 */
using System;

namespace Banshee.Collection.Database
{
    public struct Simple_Activity
    {
        public int id;
        public DateTime timestamp;
    }
}
