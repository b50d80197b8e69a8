/*
 * Sends HTML emails that list legal and regulatory compliance activities whose due date has passed
 * and whose status is still pending. Main runs pendingComplianceReminderMail_New. That method
 * reads open branches with their contact addresses, then queries each branch's pending items and,
 * when there are any, builds one mail and hands it to mailReminder. mailReminder passes the mail
 * to the QUARAVIO mail web service and appends the outcome to Log.txt. Two other methods build
 * similar tables from one joined query, grouped in memory by division and controlling code. All
 * methods share the headerStyle CSS, the service client and the log path, and each opens its own
 * operation object and calls closecon on it in finally.
 */
using System;
using System.Linq;
using System.Data;
using System.Data.OleDb;
using System.IO;


using ComplianceReminderForLegal.QUARAVIOMailService;

namespace ComplianceReminderForLegal
{
    class Program
    {
        /// <summary>
        /// One service client is created when the class initialises, and every mailReminder call in
        /// the run reuses it.
        /// </summary>
        static Mail_WebServices WebServiceQUARAVIO = new Mail_WebServices();

        /// <summary>
        /// The path is resolved against the process's current directory when the class initialises,
        /// which is not necessarily the executable's folder. Every method in this class only
        /// appends to the file, so entries from successive runs build up in it.
        /// </summary>
        private static string filePath = Environment.CurrentDirectory + "\\Log.txt";

        /// <summary>
        /// This CSS block is pasted into the head of every mail body. hdr1 and dtl1 draw top, left
        /// and bottom borders only, and hdr2 and dtl2 add a right border. The last column (Remarks)
        /// uses the latter, so the table gets a closed right edge without doubled lines between
        /// inner cells.
        /// </summary>
        private static string headerStyle = "<head>\r\n" +
                                "                                <style>                                            \r\n" +
                                "                                    .hdr1{text-align:center; font-size:11pt;font-weight:bold;border-top:solid 1px #e0e0e0;border-left:solid 1px #e0e0e0;border-bottom:solid 1px #e0e0e0;}\r\n" +
                                "                                    .hdr2{text-align:center; font-size:11pt;font-weight:bold;border-top:solid 1px #e0e0e0;border-left:solid 1px #e0e0e0;border-right:solid 1px #e0e0e0;border-bottom:solid 1px #e0e0e0;}\r\n" +
                                "                                    .dtl1{border-left:solid 1px #e0e0e0;border-bottom:solid 1px #e0e0e0;}\r\n" +
                                "                                    .dtl2{border-left:solid 1px #e0e0e0;border-right:solid 1px #e0e0e0;border-bottom:solid 1px #e0e0e0;}                            \r\n" +
                                "                                    .dtlBG{border-left:solid 1px #e0e0e0;border-right:solid 1px #e0e0e0;border-bottom:solid 1px #e0e0e0;background-color: red;}\r\n" +
                                "                                    .tableClass{font-size:10pt;font-family:Calibri;}\r\n" +
                                "                                </style>\r\n" +
                                "                            </head>";


        /// <summary>
        /// One pass of the per-branch reminder runs and the process exits. Command-line arguments
        /// are not read.
        /// </summary>
        static void Main(string[] args)
        {
            pendingComplianceReminderMail_New();
        }

        /// <summary>
        /// Runs one joined query four times. In memory, it groups each result by division and
        /// controlling code and builds an HTML body whose red heading carries the pass's reminder
        /// label. The four passes differ only in the REMINDER_TYPE literal placed in every row.
        /// </summary>
        private static void DailyReminderMail()
        {
            DataSet ds = new DataSet();
            operation opr = new operation();

            try
            {
                // With i from 1 to 4, the query text changes only in the label column. For
                // example, i = 2 makes every returned row carry 'REMINDER-2', while the filters
                // and the returned items stay the same.
                for (int i = 1; i <= 4; i++)
                {
                    // Schedules are outer-joined to answers with (+), so a schedule that has no
                    // answer row is still returned. H must be an active OPZZ80 employee at the
                    // item's branch. H2 must be an active ADRH10 employee whose BRANCH_CODE equals
                    // the item's REGION_CODE. Both are inner joins, so an item is dropped when
                    // either match is missing.
                    string query = @"SELECT DISTINCT TO_CHAR(CAS.DIVISION_CODE) DIVISION_CODE, CAS.REGION_CODE, CAS.CONTROLLING_CODE, CAS.BRANCH_CODE, CAS.ACTIVITY_DESC, 
                                    TO_CHAR(CAS.DUE_DATE, 'DD/MM/RRRR') DUE_DATE, CAS.REMARKS ,'REMINDER-" + i.ToString() + @"' REMINDER_TYPE, H.OFFICIAL_EMAIL TO_EMAIL,H2.OFFICIAL_EMAIL RM_EMAIL
                                    --, (SELECT EMAIL FROM HRM_RESUME WHERE EMP_CODE=HE.RESMAST_EMP_CODE) TO_EMAIL
                                    --, (SELECT HR.EMAIL FROM HRM_RESUME HR, HRD_EMP HE WHERE HR.EMP_CODE=HE.RESMAST_EMP_CODE 
                                    --AND HE.REGION_REGION_CODE=CAS.REGION_CODE AND HE.DESG_FUNC='REGION HEAD' AND HE.ON_JOB_STATUS='P' AND HE.OFF_JOB_STATUS='N' AND ROWNUM<=1) RM_EMAIL
                                    FROM COMPL_ACTIVITY_SCHEDULE CAS, COMPL_ACTIVITY_SCHEDULE_ANS CAMA , COMPL_LOGIN_RIGHTS CLR, --HRD_EMP HE,
                                    HTM_EMPLOYEE H,HTM_EMPLOYEE H2
                                    WHERE UPPER(CAS.ACTIVITY_NATURE)='LEGAL AND REGULATORY COMPLIANCE' AND CAS.COMPLETE_ID=CAMA.COMPLETE_ID(+) 
                                    --AND CLR.STATUS='ACTIVE'
                                    AND CAS.DIVISION_CODE=H.DIVISION_CODE AND CAS.BRANCH_CODE=H.BRANCH_CODE 
                                    AND CAS.DIVISION_CODE=H2.DIVISION_CODE AND CAS.REGION_CODE=H2.BRANCH_CODE 
                                    --AND CLR.EMP_CODE=HE.RESMAST_EMP_CODE AND HE.ON_JOB_STATUS='P' AND HE.OFF_JOB_STATUS='N'
                                    AND H.EMP_CODE NOT IN('31987', '07348H')
                                    AND H2.EMP_CODE NOT IN('31987', '07348H')
                                    AND H.JOB_CODE='OPZZ80'
                                    AND H2.JOB_CODE = 'ADRH10' 
                                    AND H.HR_STATUS ='ACTIVE'
                                    AND H2.HR_STATUS ='ACTIVE'
                                    AND CAS.DUE_DATE<TO_DATE(SYSDATE)
                                    --AND CAS.CONTROLLING_CODE='VZAC'
                                    AND UPPER(CASE WHEN CAS.DATA_SOURCE='SYSTEM' THEN NVL(CAS.STATUS,'PENDING') WHEN CAMA.COMPLETE_ID IS NULL 
                                    THEN NVL(CAS.STATUS,'PENDING') ELSE NVL(CAMA.STATUS,'PENDING') END)='PENDING'
                                    ORDER BY CAS.DIVISION_CODE, CAS.REGION_CODE, CAS.CONTROLLING_CODE";

                    // DTSET runs the text as given. The code below reads Tables[0] directly, so it
                    // relies on the result holding at least one table.
                    ds = opr.DTSET(query);

                    // Distinct on an anonymous type compares both properties by value, so each
                    // division and controlling pair appears once. For example, rows (1,A), (1,A)
                    // and (1,B) give two groups. Field<string> works on DIVISION_CODE because the
                    // query converts it to text with TO_CHAR.
                    var distcntr = (from x in ds.Tables[0].AsEnumerable()
                                                    select new                         
                                                                  {
                                                        divisionCode = x.Field<string>("DIVISION_CODE"),
                                                        controllingCode = x.Field<string>("CONTROLLING_CODE"),
                                                    }).Distinct();
                    foreach (var divCntr in distcntr)       //using foreach for local variable in anonymous type
                    {
                        // These are declared inside the group loop, so each body holds only its
                        // own group's rows and label.
                        string tableRows = "";
                        string reminderType = "";
                        
                        string mailTo = string.Empty;
                        string mailCC = string.Empty;

                        // Serial numbers restart at 1 for every group.
                        int i1 = 1;
                        // The whole table is scanned again for each group. Field<string> returns
                        // null for a database null, and null == null is true in C#, so rows with a
                        // null controlling code form one group of their own.
                        EnumerableRowCollection<DataRow> distrows = ds.Tables[0].AsEnumerable().Where(x => x.Field<string>("DIVISION_CODE") == divCntr.divisionCode && x.Field<string>("CONTROLLING_CODE") == divCntr.controllingCode);
                        foreach (DataRow dr in distrows)
                        {
                            // Every row in a pass carries the same label, so the value left after
                            // the loop equals the pass's label.
                            reminderType = dr["REMINDER_TYPE"].ToString();
                            mailTo = "dev.user1@freight.example";
                            mailCC = "dev.user1@freight.example";
                            // Only REMARKS is escaped. Angle brackets become entities and newline
                            // characters become <br />, so multi-line remarks keep their breaks in
                            // the cell. The other columns are inserted as they are.
                            tableRows += @"<tr>
                                        <td class='dtl1'>"+ (i1++) +@"</td>
                                        <td class='dtl1'>" + dr["REGION_CODE"].ToString() + @"</td>
                                        <td class='dtl1'>" + dr["CONTROLLING_CODE"].ToString() + @"</td>
                                        <td class='dtl1'>" + dr["BRANCH_CODE"].ToString() + @"</td>
                                        <td class='dtl1'>" + dr["ACTIVITY_DESC"].ToString() + @"</td>
                                        <td class='dtl1'>" + dr["DUE_DATE"].ToString() + @"</td>
                                        <td class='dtl2'>" + dr["REMARKS"].ToString().Replace(">", "&gt;").Replace("<", "&lt;").Replace("\n", "<br />") + @"</td>
                                    </tr>";
                         
                        }
                        // Each group comes from at least one row, so a group always yields text
                        // here. The check keeps a body with an empty table from being built.
                        if (!string.IsNullOrEmpty(tableRows))
                        {
                            // The header cells follow the same seven-column order as the row
                            // template above: serial, region, controlling, branch, activity, due
                            // date, remarks.
                            string mailBody = @"<html>
                                " + headerStyle + @"
                                <body>
                                    <table cellpadding='3' cellspacing='0' style='font-size:11pt;font-family:Calibri;'>
                                        <tr>
                                            <td>Dear Sir/Madam,
                                                <br/><br/>
                                                <span style='color: red; font-size: 15px;'>" + reminderType + @"</span>
                                                <br/><br/>
                                                It has been observed that following compliance activities are due for renewal. Kindly initiate appropriate process.
                                            </td>
                                        </tr>
                                        <tr>
                                            <td>
                                                <table cellpadding='3' cellspacing='0' class='tableClass'>
                                                    <tr style='background-color: #35404F; color: white;'>
                                                        <td class='hdr1'>Sr. No.</td>
                                                        <td class='hdr1'>Region Code</td>
                                                        <td class='hdr1'>Controlling Code</td>
                                                        <td class='hdr1'>Branch Code</td>
                                                        <td class='hdr1'>Activity Desc</td>
                                                        <td class='hdr1'>Due Date</td>
                                                        <td class='hdr2'>Remarks</td>
                                                    </tr>
                                                    " + tableRows + @"
                                                </table>
                                            </td>
                                        </tr>
                                        <tr>
                                            <td>
                                                Expedite the compliance on priority.
                                            </td>
                                        </tr>
                                        <tr>
                                            <td>
                                                This is system generated email please donot reply.
                                            </td>
                                        </tr>
                                        <tr>
                                            <td><br/><br/>
                                                Regards<br/>
                                                Legal - CRPO
                                            </td>
                                        </tr>
                                    </table>
                                    <br/><br/>
                                </body>
                            </html>";

                            // A comma is added only when mailCC already has text, so an empty
                            // value yields the fixed list alone, and a value "x" yields "x,"
                            // followed by the list.
                            mailCC = mailCC + (mailCC.Trim() == "" ? "" : ",") + "legal.office@corp.example,j.doe@corp.example,legal.desk@freight.example";
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // A query or mail build that fails ends the run, so the error is logged.
                File.AppendAllText(filePath, "Error In Compliance Reminder :" + ex.Message + " \n");
            }
            finally
            {
                // Because this runs in finally, the connection is closed even when DTSET or the
                // grouping threw.
                ds = null;
                opr.closecon();
            }
        }

        /// <summary>
        /// Sends one mail per open division '1' branch row that has overdue pending items,
        /// addressed to that branch's legal contact. The first query supplies region and
        /// controlling codes plus addresses. A second query per row fetches that pair's items.
        /// Building and sending happen inside the same loop, so mails go out one by one as each
        /// branch is processed.
        /// </summary>
        private static void pendingComplianceReminderMail_New()
        {
            DataSet ds = new DataSet();
            operation opr = new operation();

            try
            {
                // These are declared once for the method and reset for each branch further down,
                // before they are used.
                string tableRows = "";

                string mailCC = string.Empty;
                string mailTo = string.Empty;

                int iCnt = 0;

                // Open branches are those with no BRANCH_CLOSE_DATE. B and C are outer joins, and
                // their HR_STATUS and JOB_CODE filters also carry (+). That keeps those filters
                // inside the join, so a branch without a matching employee still appears, with an
                // empty CH_EMAIL or RH_EMAIL. D is an inner join and needs a non-null EMAIL_ID, so
                // branches with no legal address row are skipped. DISTINCT covers the address
                // columns too, so two matching employees or two legal addresses for one branch
                // give two rows, and thus two mails with the same items.
                string query = @"SELECT DISTINCT A.COMPANY_CODE,A.DIVISION_CODE,A.REGION_CODE,A.CONTROLLING_CODE,
                                B.OFFICIAL_EMAIL CH_EMAIL,C.OFFICIAL_EMAIL RH_EMAIL,D.EMAIL_ID LEGAL_EMAIL
                                FROM CM_BRANCH_TLOG A,HTM_EMPLOYEE B,HTM_EMPLOYEE C,COMPL_LEGAL_MAIL_MAST D 
                                WHERE BRANCH_CLOSE_DATE IS NULL
                                AND A.DIVISION_CODE=B.DIVISION_CODE(+) AND A.CONTROLLING_CODE =B.BRANCH_CODE (+)
                                AND B.HR_STATUS(+)='ACTIVE' AND B.JOB_CODE(+)='OPZZ80'
                                AND A.DIVISION_CODE=C.DIVISION_CODE(+) AND A.REGION_CODE=C.BRANCH_CODE(+) 
                                AND C.HR_STATUS(+)='ACTIVE'
                                AND C.JOB_CODE(+) = 'ADRH10' 
                                AND A.DIVISION_CODE=D.DIVISION_CODE
                                AND A.REGION_CODE=D.REGION_CODE 
                                AND A.CONTROLLING_CODE=D.CONTROLLING_CODE
                                AND D.EMAIL_ID IS NOT NULL 
                                AND A.DIVISION_CODE='1'
                                ORDER BY 1,2,3,4";

                ds = opr.DTSET(query);

                DataSet dsReminder = new DataSet();

                // When no branch qualifies, nothing is mailed and nothing is written to the log.
                if (ds.Tables[0].Rows.Count > 0)
                {
                    // Row i supplies both the codes for the item query and the recipients of the
                    // mail built for them.
                    for (int i = 0; i < ds.Tables[0].Rows.Count; i++)
                    {
                        dsReminder.Clear();

                        // Quotes in the codes are doubled so a value with an apostrophe stays
                        // inside its SQL literal. Only division '1' items match, as the branches
                        // are division '1' ones. An item counts as pending when system-sourced
                        // rows have a schedule STATUS that is null or PENDING; for other rows the
                        // answer table's STATUS is used when an answer row exists, otherwise the
                        // schedule's. The comparison is case-insensitive because of UPPER.
                        // DUE_DATE must fall before the current date, so items due today are not
                        // listed.
                        query = @"SELECT TO_CHAR(CAS.DIVISION_CODE) DIVISION_CODE, CAS.REGION_CODE, CAS.CONTROLLING_CODE, CAS.BRANCH_CODE, CAS.ACTIVITY_DESC, 
                            TO_CHAR(CAS.DUE_DATE, 'DD/MM/RRRR') DUE_DATE, CAS.REMARKS --,  H.OFFICIAL_EMAIL CH_EMAIL,H2.OFFICIAL_EMAIL RM_EMAIL,M.EMAIL_ID
                            FROM COMPL_ACTIVITY_SCHEDULE CAS, COMPL_ACTIVITY_SCHEDULE_ANS CAMA 
                            WHERE UPPER(CAS.ACTIVITY_NATURE)='LEGAL AND REGULATORY COMPLIANCE' AND CAS.COMPLETE_ID=CAMA.COMPLETE_ID(+) 
                            AND CAS.DUE_DATE<TO_DATE(SYSDATE)
                            AND UPPER(CASE WHEN CAS.DATA_SOURCE='SYSTEM' THEN NVL(CAS.STATUS,'PENDING') 
                            WHEN CAMA.COMPLETE_ID IS NULL 
                            THEN NVL(CAS.STATUS,'PENDING') ELSE NVL(CAMA.STATUS,'PENDING') END)='PENDING'
                            AND REGION_CODE='" + ds.Tables[0].Rows[i]["REGION_CODE"].ToString().Replace("'", "''") + @"' 
                            AND CONTROLLING_CODE='" + ds.Tables[0].Rows[i]["CONTROLLING_CODE"].ToString().Replace("'", "''") + @"' 
                            AND CAS.DIVISION_CODE='1'
                            ORDER BY CAS.DIVISION_CODE, CAS.REGION_CODE, CAS.CONTROLLING_CODE,CAS.BRANCH_CODE";

                        // Each branch costs one database round trip. An exception here leaves the
                        // remaining branches unprocessed.
                        dsReminder = opr.DTSET(query);

                        // Resetting both values per branch restarts serial numbers at 1. For
                        // example, a branch with three items gets rows numbered 1, 2 and 3.
                        tableRows = "";
                        iCnt = 0;
                        for (int j = 0; j < dsReminder.Tables[0].Rows.Count; j++)
                        {
                            iCnt++;
                            // Cells are filled as in the other methods: REMARKS has its angle
                            // brackets escaped and its newlines turned into <br />, and the other
                            // columns go in as they are.
                            tableRows += @"<tr>
                                    <td class='dtl1'>" + iCnt.ToString() + @"</td>
                                    <td class='dtl1'>" + dsReminder.Tables[0].Rows[j]["REGION_CODE"].ToString() + @"</td>
                                    <td class='dtl1'>" + dsReminder.Tables[0].Rows[j]["CONTROLLING_CODE"].ToString() + @"</td>
                                    <td class='dtl1'>" + dsReminder.Tables[0].Rows[j]["BRANCH_CODE"].ToString() + @"</td>
                                    <td class='dtl1'>" + dsReminder.Tables[0].Rows[j]["ACTIVITY_DESC"].ToString() + @"</td>
                                    <td class='dtl1'>" + dsReminder.Tables[0].Rows[j]["DUE_DATE"].ToString() + @"</td>
                                    <td class='dtl2'>" + dsReminder.Tables[0].Rows[j]["REMARKS"].ToString().Replace(">", "&gt;").Replace("<", "&lt;").Replace("\n", "<br />") + @"</td>
                                </tr>";
                        }
                        string mailBody = "";

                        // A branch with no pending items produces no mail and no log line.
                        if (tableRows.Length > 0)
                        {
                            mailBody = @"<html>
                                " + headerStyle + @"
                                <body>
                                    <table cellpadding='3' cellspacing='0' style='font-size:11pt;font-family:Calibri;'>
                                        <tr>
                                            <td>Dear Sir/Madam,
                                                <br/><br/>
                                                This is to remind you that you have not submitted following compliance...<br/>
                                            </td>
                                        </tr>
                                        <tr>                           
                                            <td>
                                                <table cellpadding='3' cellspacing='0' class='tableClass'>
                                                    <tr style='background-color: #35404F; color: white;'>
                                                        <td class='hdr1'>Sr. No.</td>
                                                        <td class='hdr1'>Region Code</td>
                                                        <td class='hdr1'>Controlling Code</td>
                                                        <td class='hdr1'>Branch Code</td>
                                                        <td class='hdr1'>Activity Desc</td>
                                                        <td class='hdr1'>Due Date</td>
                                                        <td class='hdr2'>Remarks</td>
                                                    </tr>
                                                    " + tableRows + @"
                                                </table>
                                            </td>
                                        </tr>
                                        <tr>
                                            <td>
                                                Expedite the compliance on priority.
                                            </td>
                                        </tr>
                                        <tr>
                                            <td>
                                                This is system generated email please donot reply.
                                            </td>
                                        </tr>
                                        <tr>
                                            <td><br/><br/>
                                                Regards<br/>
                                                Legal - CRPO
                                            </td>
                                        </tr>
                                    </table>
                                    <br/><br/>
                                </body>
                            </html>";

                            // The branch's legal address is the mail's To.
                            mailTo = ds.Tables[0].Rows[i]["LEGAL_EMAIL"].ToString();
                            // Each of CH_EMAIL and RH_EMAIL is followed by a comma only when it is
                            // non-empty. A database null converts to an empty string, so a missing
                            // address adds nothing. For example, CH "x" and RH "" give "x,", and
                            // both empty give "".
                            mailCC = ds.Tables[0].Rows[i]["CH_EMAIL"].ToString() + (ds.Tables[0].Rows[i]["CH_EMAIL"].ToString() == "" ? "" : ",") + ds.Tables[0].Rows[i]["RH_EMAIL"].ToString() + (ds.Tables[0].Rows[i]["RH_EMAIL"].ToString() == "" ? "" : ",");
                            // The fixed list is always appended after the branch addresses, so CC
                            // is never empty, and the trailing comma from the previous line
                            // separates the two parts.
                            mailCC += "j.doe@corp.example,legal.office@corp.example,legal.desk@freight.example,legal@corp.example,Legal.compliance@corp.example";

                            // mailReminder catches and logs its own exceptions, so a failed send
                            // for one branch does not stop the loop over the following branches.
                            mailReminder("Compliance Reminder <donotreply@corp.example>", mailTo, mailCC, "a.smith@corp.example,dev.user2@freight.example,dev.user1@freight.example", "Legal Pending Compliance Reminder", mailBody);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // A query or mail build that fails ends the run, so the error is logged.
                File.AppendAllText(filePath, "Error In Compliance Reminder :" + ex.Message + " \n");
            }
            finally
            {
                // The connection is closed in finally. The catch logs an exception, so the job
                // exits normally even after a database error.
                ds = null;
                opr.closecon();
            }
        }

        /// <summary>
        /// Runs one joined query, groups the rows by division and controlling code, and sends one
        /// "Legal Pending Compliance" mail per group. This mirrors the grouping in
        /// DailyReminderMail but without a reminder label.
        /// </summary>
        private static void pendingComplianceReminderMail()
        {
            DataSet ds = new DataSet();
            operation opr = new operation();

            try
            {
                // H and H2 are inner joins with the same employee rules as in DailyReminderMail.
                // There is no DISTINCT, so an item that matches two qualifying employees is
                // returned, and listed, twice.
                string query = @"SELECT TO_CHAR(CAS.DIVISION_CODE) DIVISION_CODE, CAS.REGION_CODE, CAS.CONTROLLING_CODE, CAS.BRANCH_CODE, CAS.ACTIVITY_DESC, 
                            TO_CHAR(CAS.DUE_DATE, 'DD/MM/RRRR') DUE_DATE, CAS.REMARKS ,  H.OFFICIAL_EMAIL TO_EMAIL,H2.OFFICIAL_EMAIL RM_EMAIL
                            --, (SELECT EMAIL FROM HRM_RESUME WHERE EMP_CODE=HE.RESMAST_EMP_CODE) TO_EMAIL
                            --, (SELECT HR.EMAIL FROM HRM_RESUME HR, HRD_EMP HE WHERE HR.EMP_CODE=HE.RESMAST_EMP_CODE AND HE.REGION_REGION_CODE=CAS.REGION_CODE 
                            --AND HE.DESG_FUNC='REGION HEAD' AND HE.ON_JOB_STATUS='P' AND HE.OFF_JOB_STATUS='N' AND ROWNUM<=1) RM_EMAIL
                            FROM COMPL_ACTIVITY_SCHEDULE CAS, COMPL_ACTIVITY_SCHEDULE_ANS CAMA ,--, COMPL_LOGIN_RIGHTS CLR, HRD_EMP HE
                            HTM_EMPLOYEE H,HTM_EMPLOYEE H2
                            WHERE UPPER(CAS.ACTIVITY_NATURE)='LEGAL AND REGULATORY COMPLIANCE' AND CAS.COMPLETE_ID=CAMA.COMPLETE_ID(+) 
                            AND CAS.DIVISION_CODE=H.DIVISION_CODE AND CAS.BRANCH_CODE=H.BRANCH_CODE 
                            AND CAS.DIVISION_CODE=H2.DIVISION_CODE AND CAS.REGION_CODE=H2.BRANCH_CODE 
                            --AND CLR.EMP_CODE=HE.RESMAST_EMP_CODE AND HE.ON_JOB_STATUS='P' AND HE.OFF_JOB_STATUS='N'
                            AND H.EMP_CODE NOT IN('31987', '07348H')
                            AND H2.EMP_CODE NOT IN('31987', '07348H')
                            AND H.JOB_CODE='OPZZ80'
                            AND H2.JOB_CODE = 'ADRH10' 
                            AND H.HR_STATUS ='ACTIVE'
                            AND H2.HR_STATUS ='ACTIVE'
                            AND CAS.DUE_DATE<TO_DATE(SYSDATE)
                            AND UPPER(CASE WHEN CAS.DATA_SOURCE='SYSTEM' THEN NVL(CAS.STATUS,'PENDING') WHEN CAMA.COMPLETE_ID IS NULL THEN NVL(CAS.STATUS,'PENDING') ELSE NVL(CAMA.STATUS,'PENDING') END)='PENDING'
                            ORDER BY CAS.DIVISION_CODE, CAS.REGION_CODE, CAS.CONTROLLING_CODE";

                ds = opr.DTSET(query);

                // Groups are pairs of division and controlling code compared by value, so each
                // pair produces at most one mail.
                var distcntr = (from x in ds.Tables[0].AsEnumerable()
                                                select new
                                                {
                                                    divisionCode = x.Field<string>("DIVISION_CODE"),
                                                    controllingCode = x.Field<string>("CONTROLLING_CODE"),
                                                }).Distinct();
                foreach (var divCntr in distcntr)       //using foreach for local variable in anonymous type
                {
                    string tableRows = "";

                    string mailTo = string.Empty;
                    string mailCC = string.Empty;

                    // Serial numbers restart at 1 in each group's table.
                    int i = 1;
                    EnumerableRowCollection<DataRow> distrows = ds.Tables[0].AsEnumerable().Where(x => x.Field<string>("DIVISION_CODE") == divCntr.divisionCode && x.Field<string>("CONTROLLING_CODE") == divCntr.controllingCode);
                    foreach (DataRow dr in distrows)
                    {
                        mailTo = "dev.user1@freight.example";
                        mailCC = "dev.user1@freight.example";
                        tableRows += @"<tr>
                                    <td class='dtl1'>" + (i++) + @"</td>
                                    <td class='dtl1'>" + dr["REGION_CODE"].ToString() + @"</td>
                                    <td class='dtl1'>" + dr["CONTROLLING_CODE"].ToString() + @"</td>
                                    <td class='dtl1'>" + dr["BRANCH_CODE"].ToString() + @"</td>
                                    <td class='dtl1'>" + dr["ACTIVITY_DESC"].ToString() + @"</td>
                                    <td class='dtl1'>" + dr["DUE_DATE"].ToString() + @"</td>
                                    <td class='dtl2'>" + dr["REMARKS"].ToString().Replace(">", "&gt;").Replace("<", "&lt;").Replace("\n", "<br />") + @"</td>
                                </tr>";
                    }
                    // A group always has at least one row, so this holds whenever the inner loop
                    // ran.
                    if (!string.IsNullOrEmpty(tableRows))
                    {
                        string mailBody = @"<html>
                            " + headerStyle + @"
                            <body>
                                <table cellpadding='3' cellspacing='0' style='font-size:11pt;font-family:Calibri;'>
                                    <tr>
                                        <td>Dear Sir/Madam,
                                            <br/><br/>
                                            This is to remind you that you have not submitted following compliance...<br/>
                                        </td>
                                    </tr>
                                    <tr>
                                        <td>
                                            <table cellpadding='3' cellspacing='0' class='tableClass'>
                                                <tr style='background-color: #35404F; color: white;'>
                                                    <td class='hdr1'>Sr. No.</td>
                                                    <td class='hdr1'>Region Code</td>
                                                    <td class='hdr1'>Controlling Code</td>
                                                    <td class='hdr1'>Branch Code</td>
                                                    <td class='hdr1'>Activity Desc</td>
                                                    <td class='hdr1'>Due Date</td>
                                                    <td class='hdr2'>Remarks</td>
                                                </tr>
                                                " + tableRows + @"
                                            </table>
                                        </td>
                                    </tr>
                                    <tr>
                                        <td>
                                            Expedite the compliance on priority.
                                        </td>
                                    </tr>
                                    <tr>
                                        <td>
                                            This is system generated email please donot reply.
                                        </td>
                                    </tr>
                                    <tr>
                                        <td><br/><br/>
                                            Regards<br/>
                                            Legal - CRPO
                                        </td>
                                    </tr>
                                </table>
                                <br/><br/>
                            </body>
                        </html>";

                        // The separator comma is added only when mailCC already holds text, so the
                        // result never starts with a comma.
                        mailCC = mailCC + (mailCC.Trim() == "" ? "" : ",") + "legal.office@corp.example;j.doe@corp.example";
                        // One send per group. Send failures are logged by mailReminder and do not
                        // end the group loop.
                        mailReminder("Compliance Reminder <donotreply@corp.example>", mailTo, mailCC, "a.smith@corp.example,dev.user2@freight.example", "Legal Pending Compliance", mailBody);
                    }
                }
            }
            catch (Exception ex)
            {
                // A query or mail build that fails ends the run, so the error is logged.
                File.AppendAllText(filePath, "Error In Compliance Reminder :" + ex.Message + " \n");
            }
            finally
            {
                ds = null;
                // Runs in finally, so the connection is closed whether the query, the grouping or
                // a mail build failed.
                opr.closecon();
            }
        }

        /// <summary>
        /// Writes a start marker, calls the service, then writes the outcome on the same log line.
        /// Any exception is logged with the recipient and not rethrown, so the calling loops
        /// continue.
        /// </summary>
        private static void mailReminder(string mailFrom, string mailTo, string mailCC, string mailBCC, string mailSubject, string mailData)
        {
            try
            {
               // No newline is written here. The status text appended next completes the line, so
               // each attempt reads as "...To x--- Reminder SEND succesfully" or "...To x---
               // Reminder FAIL :status".
               File.AppendAllText(filePath, "---------Comliance MailShooter Executing To " + mailTo + "---------");
               // The service reports its result as a string. Only an exact, case-sensitive "SENT"
               // counts as success, and any other value is logged verbatim as the failure reason.
               string mailStatus = WebServiceQUARAVIO.MailSend(mailFrom, mailTo, mailCC, mailBCC, mailSubject, mailData);
               if (mailStatus == "SENT") File.AppendAllText(filePath, " Reminder SEND succesfully \n"); else File.AppendAllText(filePath, " Reminder FAIL :" + mailStatus + " \n");
            }
            catch(Exception ex)
            {
                   // This also catches a failure of the first log write, in which case the same
                   // file is tried once more here.
                   File.AppendAllText(filePath, " Error To Sending Reminder To " + mailTo + " is :" + ex.Message + " \n");
            }
        }
    }
}
