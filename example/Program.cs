using System;
using Sybase.PowerBuilder.Db;

// Does the loading program's part: connect, run one statement, print its rows or its count,
// print the error text on failure, disconnect.
// Usage: dotnet run --project example -- SqlClient|OleDb "connection string" "sql"
class Program
{
    static int Main(string[] args)
    {
        if (args.Length != 3)
        {
            Console.Error.WriteLine("usage: Example SqlClient|OleDb \"connection string\" \"sql\"");
            return 2;
        }
        var driver = (DbDrivers)Enum.Parse(typeof(DbDrivers), args[0], true);
        IDbRoutine db = new DbRoutine();
        if (db.Connect(args[1], driver, IsoLevel.ReadCommitted, 30, out Dbms dbms) == DbReturn.Failed)
            return Fail(db);
        Console.WriteLine("connected to " + dbms);

        bool query = args[2].TrimStart().StartsWith("select", StringComparison.OrdinalIgnoreCase);
        if (db.Execute(args[2], query ? CmdType.Query : CmdType.NoQuery, 1, out int number, out object[] desc) == DbReturn.Failed)
            return Fail(db);
        if (!query)
            Console.WriteLine(number + " row(s) affected");
        else if (desc != null)
        {
            // Each column description holds the name at 0 and the type code at 6.
            var types = new int[desc.Length];
            var names = new string[desc.Length];
            for (int i = 0; i < desc.Length; i++)
            {
                names[i] = Convert.ToString(((object[])desc[i])[0]);
                types[i] = Convert.ToInt32(((object[])desc[i])[6]);
            }
            Console.WriteLine(string.Join("\t", names));
            while (true)
            {
                if (db.FetchResultSet(types, RstStatus.Close, out object[] row) == DbReturn.Failed)
                    return Fail(db);
                if (row == null) break;
                Console.WriteLine(string.Join("\t", Array.ConvertAll(row, v => v is byte[] b ? BitConverter.ToString(b) : Convert.ToString(v))));
            }
        }
        db.Disconnect();
        return 0;
    }

    static int Fail(IDbRoutine db)
    {
        db.GetErrMessage(out int code, out string msg, out _);
        Console.Error.WriteLine($"failed ({code}): {msg}");
        return 1;
    }
}
