/*
 * Checks DbRoutine failures that need no working database. Asking to create a cursor block with id
 * 0 is refused, and an id that was never created has no block to find. A connect to a closed port
 * comes back as DbReturn.Failed, with the driver's own message readable through GetErrMessage.
 */
using Sybase.PowerBuilder.Db;
using Xunit;

namespace DbRoutineTests
{
    /// <summary>The rules that need no database.</summary>
    public class BlockTests
    {
        [Fact]
        public void CursorIdZeroCannotBeCreated()
        {
            IDbRoutine db = new DbRoutine();
            // The second argument 1 asks for a new block, and id 0 is refused for that; elsewhere
            // GetNeededBlock(0, 0) selects the main block instead.
            Assert.Equal(DbReturn.Failed, db.GetNeededBlock(0, 1));
            db.GetErrMessage(out _, out string msg, out _);
            Assert.Contains("wrong cursor id number", msg);
        }

        [Fact]
        public void UnknownCursorIdFails()
        {
            IDbRoutine db = new DbRoutine();
            Assert.Equal(DbReturn.Failed, db.GetNeededBlock(7, 0));
            db.GetErrMessage(out _, out string msg, out _);
            Assert.Equal("Can't find assigned cursor command block", msg);
        }

        [Fact]
        public void ConnectToClosedPortFailsWithDriverMessage()
        {
            IDbRoutine db = new DbRoutine();
            // Port 1 with a two-second timeout makes the open fail quickly, and the failure
            // arrives as a return code rather than an exception.
            var rc = db.Connect("Data Source=127.0.0.1,1;User ID=u;Password=p;Connect Timeout=2;Encrypt=false",
                DbDrivers.SqlClient, IsoLevel.ReadCommitted, 5, out _);
            Assert.Equal(DbReturn.Failed, rc);
            db.GetErrMessage(out _, out string msg, out _);
            Assert.Contains("Source: Core .Net SqlClient Data Provider Message: A network-related", msg);
        }
    }
}
