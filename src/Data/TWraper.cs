/*
 * Holds one database transaction reference for code inside this assembly.
 */
using Sybase.PowerBuilder;
using Sybase.PowerBuilder.Db.Data;
using System.Data;

namespace Sybase.PowerBuilder.Db.Data
{
    class TWraper
    {
        /// <summary>
        /// Stays null until other code assigns it.
        /// </summary>
        internal IDbTransaction transaction;
    }
}
