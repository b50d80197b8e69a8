/*
 * Wraps one Oracle connection and runs SQL text or stored procedures on it, returning DataSets,
 * DataTables, live readers, single strings or affected-row counts. Each instance keeps its
 * connection, its latest command and its transaction in fields, so every call on the same instance
 * shares them. Most execution methods open the connection only when needed and leave it open.
 * Trans_Commit, Trans_Rollback and closecon are what close it. Trans_Begin must run before
 * Trans_Commit or Trans_Rollback, because those two use the stored transaction.
 */
using System.Data;
using Oracle.DataAccess;
using Oracle.DataAccess.Client;
using Oracle.DataAccess.Types;

public class operation
{
    /// <summary>
    /// Created by a constructor and closed by commit, rollback or closecon. After unset nulls it,
    /// any call that touches it throws NullReferenceException.
    /// </summary>
    private OracleConnection con;
    /// <summary>
    /// Replaced by each execution method, so it refers only to the last statement built.
    /// </summary>
    private OracleCommand cmd;
    /// <summary>
    /// Assigned only in Trans_Begin, so Trans_Commit or Trans_Rollback called first throws
    /// NullReferenceException.
    /// </summary>
    private OracleTransaction trans;
    /// <summary>
    /// Appended to every connection string below. Pooling=true lets instances built from identical
    /// strings reuse pooled sessions, so Close returns a session to the pool rather than ending it.
    /// Connection Timeout=15 limits the wait to open to fifteen seconds.
    /// </summary>
    private static string strConnectionPool = "Connection Lifetime=0; Pooling=true; Max Pool Size=5000; Min Pool Size=0; Enlist=true; Connection Timeout=15; Incr Pool Size=5; Decr Pool Size=100;";
    /// <summary>
    /// Inside this class only this string is used, by the parameterless constructor; the rest are
    /// meant to be passed to operation(string).
    /// </summary>
    public string ConnectionString = "USER ID=<tlog_user>; PASSWORD=<tlog_password>; DATA SOURCE=TLOG;" + strConnectionPool;
    public string ConnectionStringTOS = "USER ID=<scs_user>; PASSWORD=<scs_password>; DATA SOURCE=SCS;" + strConnectionPool;
    public string ConnectionStringCCS = "USER ID=<ccs_user>; PASSWORD=<ccs_password>; DATA SOURCE=CCS;" + strConnectionPool;
    public string ConnectionStringCLS = "USER ID=<cls_user>; PASSWORD=<cls_password>; DATA SOURCE=CLS;" + strConnectionPool;
    public string ConnectionStringCC = "USER ID=<cc_user>; PASSWORD=<cc_password>; DATA SOURCE=CC;" + strConnectionPool;
    public string ConnectionStringTLI = "USER ID=<tli_user>; PASSWORD=<tli_password>; DATA SOURCE=TLI;" + strConnectionPool;
    public string ConnectionStringUAT = "USER ID=<frt_user>; PASSWORD=<frt_password>; DATA SOURCE=UAT;" + strConnectionPool;
    public string ConnectionStringSEA = "USER ID=<sea_user>; PASSWORD=<sea_password>; DATA SOURCE=UAT;" + strConnectionPool;
    public string ConnectionStringILSPL = "USER ID=<ilspl_user>; PASSWORD=<ilspl_password>; DATA SOURCE=UAT;" + strConnectionPool;
    public string ConnectionStringINTL = "USER ID=<intl_user>; PASSWORD=<intl_password>; DATA SOURCE=INTL;" + strConnectionPool;
    public string ConnectionStringPUMP = "USER ID=<pump_user>; PASSWORD=<pump_password>; DATA SOURCE=TCIPMP;" + strConnectionPool;
    public string ConnectionStringTLOGBNG = "USER ID=<tlog_user>; PASSWORD=<tlog_password>; DATA SOURCE=BNGDB;" + strConnectionPool;
    public string ConnectionStringSCSBNG = "USER ID=<scs_user>; PASSWORD=<scs_password>; DATA SOURCE=BNGDB;" + strConnectionPool;
    public string ConnectionStringCCSBNG = "USER ID=<ccs_user>; PASSWORD=<ccs_password>; DATA SOURCE=BNGDB;" + strConnectionPool;
    public string ConnectionStringCLSBNG = "USER ID=<cls_user>; PASSWORD=<cls_password>; DATA SOURCE=BNGDB;" + strConnectionPool;
    public string ConnectionStringFRTBNG = "USER ID=<frt_user>; PASSWORD=<frt_password>; DATA SOURCE=BNGDB;" + strConnectionPool;
    public string ConnectionStringSEABNG = "USER ID=<sea_user>; PASSWORD=<sea_password>; DATA SOURCE=BNGDB;" + strConnectionPool;
    public string ConnectionStringXPS = "USER ID=<xps_user>; PASSWORD=<xps_password>; DATA SOURCE=XPS;" + strConnectionPool;
    public string ConnectionStringAPPLOGBNG = "USER ID=<applog_user>; PASSWORD=<applog_password>; DATA SOURCE=BNGDB;" + strConnectionPool;
    public string ConnectionStringTCICOEBNG = "USER ID=<coe_user>; PASSWORD=<coe_password>; DATA SOURCE=BNGDB;" + strConnectionPool;

    /// <summary>
    /// Connects with the default connection string
    /// </summary>
    public operation()
	{
        this.con = new OracleConnection(this.ConnectionString);
    }
    /// <summary>
    /// Like the default constructor, this does not open the connection; the first method that needs
    /// it opens it.
    /// </summary>
    public operation(string ConnStr)
    {
        this.con = new OracleConnection(ConnStr);
    }

    public void Trans_Begin()
    {
        // BeginTransaction needs an open connection, and checking first avoids reopening one that
        // is already open, which would throw.
        if (this.con.State != System.Data.ConnectionState.Open)
            this.con.Open();
        trans = con.BeginTransaction();

    }

    public void open_con()
    {
        if (this.con.State != System.Data.ConnectionState.Open)
            this.con.Open();
    }

    public void Trans_Commit()
    {
        // Closing here means later calls on this instance reopen the connection lazily, outside
        // any transaction.
        trans.Commit();
        con.Close();

    }

    public void Trans_Rollback()
    {
        trans.Rollback();
        con.Close();

    }
    public DataSet DTSET(string sqlst)
    {
        DataSet DSET = new DataSet();
        // Fill opens a closed connection itself and closes it again afterwards, so no open check
        // is needed; an already open connection is left open.
        OracleDataAdapter DAPT = new OracleDataAdapter(sqlst, this.con);
        DAPT.Fill(DSET);
        return DSET;
    }

    public DataTable dttabel(string sqlst)
    {
        DataTable DTTBL = new DataTable();
        OracleDataAdapter DAPT = new OracleDataAdapter(sqlst, this.con);
        DAPT.Fill(DTTBL);
        return DTTBL;
    }

    public OracleDataReader datadisp(string sqlst)
    {
        if (this.con.State != System.Data.ConnectionState.Open)
        {
            this.con.Open();
        }

        cmd = new OracleCommand(sqlst, this.con);
        // The reader stays attached to the shared connection, so the caller must read and close
        // it, and the connection remains open after the reader closes.
        return cmd.ExecuteReader();

    }

    public void sqinsert(string sqin)
    {
        if (this.con.State != System.Data.ConnectionState.Open)
        {
            this.con.Open();
        }
        cmd = new OracleCommand(sqin, this.con);
        cmd.ExecuteNonQuery();
        cmd.Dispose();
    }

    public void sqedit(string sqin)
    {
        if (this.con.State != System.Data.ConnectionState.Open)
        {
            this.con.Open();
        }
        cmd = new OracleCommand(sqin, this.con);
        cmd.ExecuteNonQuery();
        cmd.Dispose();
    }

    public double sqeditNumRow(string sqin)
    {
        if (this.con.State != System.Data.ConnectionState.Open)
        {
            this.con.Open();
        }
        double NumRow;
        cmd = new OracleCommand(sqin, this.con);
        // The int count from ExecuteNonQuery is widened to double, so an UPDATE touching 3 rows
        // gives 3.0.
        NumRow = cmd.ExecuteNonQuery();
        cmd.Dispose();
        return NumRow;
    }

    public void sqdelete(string sqin)
    {
        if (this.con.State != System.Data.ConnectionState.Open)
        {
            this.con.Open();
        }
        cmd = new OracleCommand(sqin, this.con);
        cmd.ExecuteNonQuery();
        cmd.Dispose();
    }

    public void closecon()
    {
        con.Close();
        con.Dispose();
    }

    /// <summary>
    /// Only drops the references and neither closes nor disposes the connection; closecon does
    /// that.
    /// </summary>
    public void unset()
    {
        cmd = null;
        con = null;
    }

    public void ProcedureExec(string SqlStr, OracleParameter[] Param)
    {
        if (this.con.State != System.Data.ConnectionState.Open)
        {
            this.con.Open();
        }
        cmd = new OracleCommand(SqlStr, con);
        cmd.CommandType = CommandType.StoredProcedure;
        cmd.Parameters.Clear();
        // Parameters are added in array order, and ODP.NET binds by position by default, so the
        // array must follow the procedure's argument order. A null Param throws here, and an empty
        // array calls the procedure with no arguments.
        for (int i = 0; i < Param.Length; i++)
            cmd.Parameters.Add(Param[i]);
        cmd.ExecuteNonQuery();
        // Detaching the parameters lets the caller's objects be added to another command
        // afterwards. Output values stay readable on the OracleParameter objects themselves.
        cmd.Parameters.Clear();
        cmd.Dispose();
    }

    public OracleDataReader ProcGetData(string SqlStr, OracleParameter[] Param)
    {
        if (this.con.State != System.Data.ConnectionState.Open)
        {
            this.con.Open();
        }
        cmd = new OracleCommand(SqlStr, con);
        cmd.CommandType = CommandType.StoredProcedure;
        cmd.Parameters.Clear();
        for (int i = 0; i < Param.Length; i++)
            cmd.Parameters.Add(Param[i]);
        // As with datadisp, the reader is live on the shared connection and the caller must close
        // it.
        return cmd.ExecuteReader();
        
    }

    public DataSet ProcGetDataSet(string SqlStr, OracleParameter[] Param)
    {
        if (this.con.State != System.Data.ConnectionState.Open)
        {
            this.con.Open();
        }
        cmd = new OracleCommand(SqlStr, con);
        cmd.CommandType = CommandType.StoredProcedure;
        cmd.Parameters.Clear();

        for (int i = 0; i < Param.Length; i++)
            cmd.Parameters.Add(Param[i]);

        OracleDataAdapter DaptR = new OracleDataAdapter(cmd);   // Last parameter must be SYS_REFCURSOR type
        // Running the procedure first fills the ref cursor output. Fill then reads rows from that
        // cursor instead of executing the command again.
        cmd.ExecuteNonQuery();
        DataSet DS = new DataSet();
        // Param.Length - 1 selects the last parameter, so with 3 parameters it reads index 2. An
        // empty array gives index -1 and throws.
        DaptR.Fill(DS, ((OracleRefCursor)cmd.Parameters[Param.Length - 1].Value));
        cmd.Dispose();
        return DS;

    }

    public void ProcExecNoParam(string sqin)
    {
        // Opens only when the state is Closed, unlike the earlier methods, which open whenever the
        // state is anything other than Open.
        if (con.State == ConnectionState.Closed)
        {
            con.Open();
        }
        cmd = new OracleCommand(sqin, con);
        cmd.CommandType = CommandType.StoredProcedure;
        cmd.ExecuteNonQuery();
        cmd.Dispose();
    }

    public string ReturnSingleString(string sqin)
    {
        if (con.State == ConnectionState.Closed)
        {
            con.Open();
        }

        // ExecuteScalar returns the first column of the first row, so a query yielding several
        // rows gives only the first value.
        cmd = new OracleCommand(sqin, con);
        // A query that yields no rows, or a DBNull value, comes back as an empty string.
        string res = System.Convert.ToString(cmd.ExecuteScalar());
        cmd.Dispose();
        return res;
    }
}
