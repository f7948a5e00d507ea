/*
 * Names the kinds of command that IDbRoutine's Execute and ExecuteWithParms take as type.
 */
using System;
using System.Data.Common;
using System.Runtime.InteropServices;

namespace Sybase.PowerBuilder.Db
{
    [GuidAttribute("99EE2E4E-0244-4efc-AC6A-C8EE36AC9F45")]
    public enum CmdType
    {
        NoQuery,
        Single,
        Query,
        SP,
        Prepare,
        Parse
    }
}
