/*
 * Serves a spreadsheet download and holds mail helpers. ProcessRequest takes five query values,
 * runs USP_SM_GetExamMarksUploadTemplate_N through GetMarkUploadTemplate, turns the first result
 * table into a one-sheet workbook and streams it back as an attachment named from the template
 * type and the second table's schedule name. The mail helpers fetch rows with usp_CLR_Email, build
 * an HTML body, and send each message over SMTP with STARTTLS on port 587. In the per-row alert
 * path, the subject and filled templates sit in three instance fields that UpdateEmailContent
 * reads, so it must run after that row's body is built.
 */
using ClosedXML.Excel;
using Helper;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using System.Text;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;

namespace PriroVia
{
    /// <summary>
    /// IsReusable returns false, so ASP.NET builds a fresh instance per request and the three
    /// fields below never carry over between requests.
    /// </summary>
    public class DownloadExcelTemplate : IHttpHandler
    {
        /// <summary>
        /// Filled HTML template of the row most recently passed to GetReportBody_HTML_JSON_LIVE;
        /// UpdateEmailContent writes it back to the database.
        /// </summary>
        private string strHTMLContent;
        /// <summary>
        /// Filled JSON template from the same call; it never goes into a mail body and reaches the
        /// database only through UpdateEmailContent.
        /// </summary>
        private string strJSONContent;
        /// <summary>
        /// Subject of the current row in SendFaultEmailAlert_HTML_JSON_LIVE after token
        /// replacement, read by UpdateEmailContent.
        /// </summary>
        private string strEmailSubject;
        /// <summary>
        /// Every query value is optional: an absent or empty one keeps its default, which is an
        /// empty string except for ExamScheduleID, whose default is the literal Demo User.
        /// </summary>
        public void ProcessRequest(HttpContext context) {
            string strPortalID = "";
            string strUserID = "";
            string strExamScheduleID = "Demo User";
            string strACDYearID = "";
            string strTemplateType = "";
            // IsNullOrEmpty treats a blank value like a missing one, so ?ExamScheduleID= still
            // sends the literal default to the procedure.
            if (!string.IsNullOrEmpty(context.Request.QueryString["PortalID"])) { strPortalID = context.Request.QueryString["PortalID"]; }
            if (!string.IsNullOrEmpty(context.Request.QueryString["UserID"])) { strUserID = context.Request.QueryString["UserID"]; }
            if (!string.IsNullOrEmpty(context.Request.QueryString["ExamScheduleID"])) { strExamScheduleID = context.Request.QueryString["ExamScheduleID"]; }
            if (!string.IsNullOrEmpty(context.Request.QueryString["ACDYearID"])) { strACDYearID = context.Request.QueryString["ACDYearID"]; }
            if (!string.IsNullOrEmpty(context.Request.QueryString["TemplateType"])) { strTemplateType = context.Request.QueryString["TemplateType"]; }
           try {
                // The result must hold at least two tables, the template grid and a metadata
                // table; with fewer, the Tables[1] lookup below throws and the exception leaves
                // through the catch unchanged.
                DataSet ds = GetMarkUploadTemplate(strPortalID, strUserID, strExamScheduleID, strACDYearID, strTemplateType);
                // Columns of this table become the header row of the sheet and its rows become the
                // data rows.
                DataTable dt = ds.Tables[0];
                // Only the first row of this table is read, for its ExamScheduleName column.
                DataTable dtData = ds.Tables[1];
                string fileName = "";
                string scheduleName = "";
                // With no metadata rows the schedule part stays empty and the name ends in an
                // underscore: TemplateType MARKS gives ULTMPL_MARKS_.xlsx, while a schedule named
                // Term1 gives ULTMPL_MARKS_Term1.xlsx.
                if (dtData.Rows.Count > 0) {
                    scheduleName = dtData.Rows[0]["ExamScheduleName"].ToString();
                }
                fileName = "ULTMPL_"+strTemplateType+"_"+ scheduleName;
                // ClosedXML names the sheet after the DataTable's TableName, so the sheet carries
                // the template type.
                dt.TableName = strTemplateType;
                using (XLWorkbook wb = new XLWorkbook()) {
                    wb.Worksheets.Add(dt);
                    // Clearing first drops anything already buffered, so the workbook bytes are
                    // the whole response body.
                    context.Response.Clear();
                    context.Response.Buffer = true;
                    // An empty Charset keeps a charset parameter off the binary spreadsheet
                    // content type.
                    context.Response.Charset = "";
                    // setting the content type  
                    context.Response.ContentType = "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet";
                    // with the content disposition  
                    context.Response.AddHeader("content-disposition", "attachment;filename=" + fileName + ".xlsx");
                    using (MemoryStream memoryStream = new MemoryStream()) {
                        // The workbook is saved into memory in full and only then copied to the
                        // response.
                        wb.SaveAs(memoryStream);
                        memoryStream.WriteTo(context.Response.OutputStream);
                        // Flush pushes the buffered bytes to the client before the table is
                        // disposed and the request is ended.
                        context.Response.Flush();
                        dt.Dispose();
                    }
                    // Response.End stops the request by aborting the thread; the
                    // ThreadAbortException it raises passes through the catch below, which
                    // rethrows everything.
                    context.Response.End();
                }
            } catch (Exception ex) { 
                // A bare throw rethrows with the stack trace intact; no error response is written
                // here.
                throw;
            } 
        }
        public bool IsReusable {
            get {
                // False tells ASP.NET not to pool this handler, so each request gets its own
                // instance and its own copies of the fields above.
                return false;
            }
        }
        /// <summary>
        /// PortalID goes only to SqlHelper.OpenConnection; the other four values are passed as bare
        /// values in the order ExamScheduleID, TemplateType, ACDYearID, UserID, which differs from
        /// this method's parameter order, so keep that order when editing the call.
        /// </summary>
        public DataSet GetMarkUploadTemplate(string PortalID,string UserID,string ExamScheduleID,string ACDYearID,string TemplateType)
        {
            SqlConnection objConn = null;
            try
            {
                SqlHelper objSql = new SqlHelper();
                objConn = objSql.OpenConnection(PortalID);
                return objSql.ExecuteDataset(objConn, null, "[USP_SM_GetExamMarksUploadTemplate_N]", ExamScheduleID, TemplateType, ACDYearID, UserID);
            }
            catch (Exception ex)
            {
                throw;
            }
            finally
            {
                // The connection is closed whether the procedure returned or threw; the null check
                // covers OpenConnection itself failing, when objConn was never assigned.
                if (objConn != null) objConn.Close();
            }
        }
        /// <summary>
        /// Builds a fixed five-column, five-row grid of string cells: a registration number and the
        /// mark 40 under each of four subject columns.
        /// </summary>
        public DataTable GetTable() {
            DataTable table = new DataTable();
            table.Columns.Add("StudentRegNo", typeof(string));
            table.Columns.Add("Sub1", typeof(string));
            table.Columns.Add("Sub2", typeof(string));
            table.Columns.Add("Sub3", typeof(string));
            table.Columns.Add("Sub4", typeof(string));

            table.Rows.Add("1234", "40", "40", "40", "40");
            table.Rows.Add("4568", "40", "40", "40", "40");
            table.Rows.Add("7895", "40", "40", "40", "40");
            table.Rows.Add("4348", "40", "40", "40", "40");
            table.Rows.Add("5789", "40", "40", "40", "40");

            return table;
        }

        /// <summary>
        /// Reads all rows of Customers through the Collector connection string; SqlDataAdapter.Fill
        /// opens the closed connection itself and closes it again when done, so no explicit Open is
        /// needed.
        /// </summary>
        private DataTable GetData() {
            string connString = System.Configuration.ConfigurationManager.ConnectionStrings["Collector"].ConnectionString;
            using (SqlConnection conn = new SqlConnection(connString)) {
                using (SqlCommand cmd = new SqlCommand("SELECT * FROM Customers")) {
                    using (SqlDataAdapter sda = new SqlDataAdapter()) {
                        cmd.Connection = conn;
                        sda.SelectCommand = cmd;
                        using (DataTable dt = new DataTable()) {
                            sda.Fill(dt);
                            return dt;
                        }
                    }
                }
            }
        }
        /// <summary>
        /// Passes the string conn to OpenConnection and runs usp_CLR_Email for one reference ID.
        /// Callers read the result differently: the per-row senders loop over Tables[0], while
        /// ExportExcelAndSendEmail takes a recipient from the first row of Tables[0] and the
        /// attachment data from Tables[1].
        /// </summary>
        protected DataSet GetReportForEmail(String CLRRefID) {
            SqlConnection objConn = null;
            SqlHelper objSql = new SqlHelper();
            try {
                objConn = objSql.OpenConnection("conn");
                return objSql.ExecuteDataset(objConn, null, "[dbo].[usp_CLR_Email]", CLRRefID);

            } catch (Exception ex) {
                throw;
            } finally {
                // Closed in finally so a failing procedure still releases the connection.
                if (objConn != null) objConn.Close();
            }
        }

        /// <summary>
        /// Wraps three values in a fixed HTML greeting and footer: UserName after the attention
        /// line, RptName in bold, and AlertDateTime after the word for.
        /// </summary>
        protected string GetReportBody(string UserName, string RptName, string AlertDateTime)
        {
            StringBuilder strBodyText = new StringBuilder();
            strBodyText.Append("<font style=font:Arial, Helvetica, sans-serif;color:red;> For the Kind Attention of : " + UserName + ",<br><br>");
            strBodyText.Append("Please find the <b>" + RptName + "</b> for " + AlertDateTime + " <br><br>");
            strBodyText.Append("Thanks & Regards,<br><br>Brightvale Admin <br><br><br></font>");
            strBodyText.Append("<font style=font-size:9px;font:Arial, Helvetica, sans-serif>** This is an auto-generated email. Please do not reply to this email.**<br><br>");
            strBodyText.Append("This message including attachment(s) is intended only for the personal and confidential use of the recipient(s) named above.");
            strBodyText.Append("This communication is for informational purposes only. Email transmission cannot be guaranteed to be secure or error-free. ");
            strBodyText.Append("All information is subject to change without notice. If you are not the intended recipient of this message you");
            strBodyText.Append("are hereby notified that any review, dissemination, distribution or copying of this message is strictly prohibited.");
            strBodyText.Append("If you are not the intended recipient, please contact: support@brightvale.example by e-mail and delete this e-mail from your system immediately.</font>");
            return strBodyText.ToString();
        }

        /// <summary>
        /// Returns only AlertMessage in bold followed by two line breaks; UserName does not appear
        /// in the output.
        /// </summary>
        protected string GetReportBodyTmp(string UserName, string AlertMessage)
        {
            StringBuilder strBodyText = new StringBuilder();
            strBodyText.Append("<b>" + AlertMessage + "</b> <br><br>");
            return strBodyText.ToString();
        }

        /// <summary>
        /// Returns a fixed two-column HTML table of field labels and values; none of the three
        /// parameters appear in it.
        /// </summary>
        protected string GetReportBody_Testing(string UserName, string RptName, string AlertDateTime) {
            StringBuilder strBodyText = new StringBuilder();
            strBodyText.Append("<table  style=\"border: 1px solid #000000;\" border=\"1\" cellpadding=\"4\" cellspacing=\"0\">");
            //Table Header  
            strBodyText.Append("<tr><td colspan=\"2\"><b>Connectivity unauthorized movement </b> </td></tr>");
            strBodyText.Append("<tr><td>Case Origin</td><td >E-mail – Connectivity</td></tr>");
            strBodyText.Append("<tr><td>Case Status</td><td >New Create</td></tr>");
            strBodyText.Append("<tr><td>Case Owner</td><td >Call center Admin. Queue</td></tr>");

            //Table Body  
            strBodyText.Append("<tr><td>Area</td><td >Sales</td></tr>");
            strBodyText.Append("<tr><td>Category Code</td><td >DV001  DV อุปกรณ์ถูกเคลื่อนย้าย</td></tr>");
            strBodyText.Append("<tr><td>Sub-Category Code</td><td >DV00102  DV อุปกรณ์ถูกเคลื่อนย้ายโดยไม่ได้รับการอนุมัติ</td></tr>");
            strBodyText.Append("<tr><td>Nature of call</td><td >Request</td></tr>");
            strBodyText.Append("<tr><td>Priority</td><td >High</td></tr>");
            strBodyText.Append("<tr><td>Equipment Asset</td><td >WXX01</td></tr>");
            strBodyText.Append("<tr><td>Description</td> <td >พบอุปกรณ์ริเวอร์เบนด์ถูกเคลื่อนย้าย กรุณาติดต่อ 020000000 และแจ้งรหัส DV050123456  26/12/2018 03:10 pm</td></tr>");

            strBodyText.Append("<tr><td> Account Name</td><td >050123456</td></tr>");
            strBodyText.Append("<tr><td> Web Email</td><td >&nbsp;</td> </tr>");
            strBodyText.Append("<tr><td> Web Name</td><td >&nbsp;</td></tr>");
            strBodyText.Append("</table>");
            return strBodyText.ToString(); 
        }

        /// <summary>
        /// Returns a fixed label/value table followed by a second one-cell table that carries a
        /// JSON object between @: and :@ markers; the parameters do not affect the output.
        /// </summary>
        protected string GetReportBody_Testing1(string UserName, string RptName, string AlertDateTime)
        {
            StringBuilder strBodyText = new StringBuilder();
            strBodyText.Append("<table  style=\"border: 1px solid #000000;\" border=\"1\" cellpadding=\"4\" cellspacing=\"0\">");
            //Table Header  
            strBodyText.Append("<tr><td>Subject</td><td ><b>Unauthorized movement with motion</b> </td></tr>");
            strBodyText.Append("<tr><td>Case Origin</td><td >Connectivity</td></tr>");

            //Table Body  
            strBodyText.Append("<tr><td>Area</td><td >Sales</td></tr>");
            strBodyText.Append("<tr><td>Category Code</td><td >DV001 DV อุปกรณ์ถูกเคลื่อนย้าย</td></tr>");
            strBodyText.Append("<tr><td>Sub-Category Code</td><td >DV00102 DV อุปกรณ์ถูกเคลื่อนย้ายโดยไม่ได้รับการอนุมัติs</td></tr>");
            strBodyText.Append("<tr><td>Nature of call</td><td >Request</td></tr>");
            strBodyText.Append("<tr><td>Priority</td><td >High</td></tr>");
            strBodyText.Append("<tr><td>Equipment Asset</td><td >W1234567</td></tr>");
            strBodyText.Append("<tr><td>Description</td> <td >พบอุปกรณ์ริเวอร์เบนด์ถูกเคลื่อนย้าย ตั้งแต่เวลา 26/01/19  11.00 am ร้านค้า 50123456 ร้านกอไก่ Link xxx</td></tr>");
            strBodyText.Append("<tr><td> Account</td><td >0501878016 บจก. ตัวอย่าง ประเทศไทย</td></tr>");
            strBodyText.Append("<tr><td>Customer Name</td><td >คุณสมชาย ใจดี</td></tr>");
            strBodyText.Append("<tr><td>Customer Telephone</td><td >0800000000</td></tr>");

            strBodyText.Append("</br></br>");

            strBodyText.Append("</table>");
            // The JSON here is written by hand with escaped quotes and must stay valid JSON
            // between the two markers when edited.
            strBodyText.Append("<br><br><table><tr><td>@:{\"SubCategoryCode\":\"DV00102\",\"EquipmentAsset\":\"W1234567\",\"Description\":\"พบอุปกรณ์ริเวอร์เบนด์ถูกเคลื่อนย้าย ตั้งแต่เวลา 26/01/19  11.00 am ร้านค้า 50123456 ร้านกอไก่ Link xxx\",\"CustomerNumber\":\"0501878016\"}:@</td></tr></table>");
            return strBodyText.ToString();
        }

        /// <summary>
        /// Returns a plain-text lead-in sentence, a blank line and a fixed JSON object with each
        /// field on its own line; the output does not depend on the parameters.
        /// </summary>
        protected string GetReportJSONBody_Testing(string UserName, string RptName, string AlertDateTime)
        {
            StringBuilder strBodyText = new StringBuilder();
            strBodyText.Append("We are sending test email with JSON format.Kindly confirm once received.\n\n");
            strBodyText.Append("{\n");
            strBodyText.Append("\"SubCategoryCode\":\"DV00102\",\n");
            strBodyText.Append("\"NatureOfCall\":\"Request\",\n");
            strBodyText.Append("\"Priority\":\"High\",\n");
            strBodyText.Append("\"Description\":\"พบอุปกรณ์ริเวอร์เบนด์ถูกเคลื่อนย้าย กรุณาติดต่อ 020000000 และแจ้งรหัส DV050123456 26/12/2018 03:10 pm\",\n");
            strBodyText.Append("\"CustomerNumber\":\"050123456\"\n");
            strBodyText.Append("}\n");
            return strBodyText.ToString();
        }

        /// <summary>
        /// Same fixed JSON object as GetReportJSONBody_Testing without the lead-in sentence, so the
        /// whole string parses as JSON.
        /// </summary>
        protected string GetReportJSONBody_Testing1(string UserName, string RptName, string AlertDateTime)
        {
            StringBuilder strBodyText = new StringBuilder();
            strBodyText.Append("{\n");
            strBodyText.Append("\"SubCategoryCode\":\"DV00102\",\n");
            strBodyText.Append("\"NatureOfCall\":\"Request\",\n");
            strBodyText.Append("\"Priority\":\"High\",\n");
            strBodyText.Append("\"Description\":\"พบอุปกรณ์ริเวอร์เบนด์ถูกเคลื่อนย้าย กรุณาติดต่อ 020000000 และแจ้งรหัส DV050123456 26/12/2018 03:10 pm\",\n");
            strBodyText.Append("\"CustomerNumber\":\"050123456\"\n");
            strBodyText.Append("}\n");
            return strBodyText.ToString();
        }

        /// <summary>
        /// Fills the HTMLTemplate and JSONTemplate columns of row DtRowNumber with that row's own
        /// column values, stores both results in the instance fields and returns the HTML one. The
        /// three leading parameters do not enter the result. DtRowNumber has to lie within the
        /// table, since the Count check below only guards the empty case.
        /// </summary>
        protected string GetReportBody_HTML_JSON_LIVE(string UserName, string RptName, string AlertDateTime,DataTable dt,int DtRowNumber)
        {
            StringBuilder strBodyText = new StringBuilder();
            // These locals hide the fields of the same name; the fields are assigned explicitly
            // through this at the end.
            string strHTMLContent = "";
            string strJSONContent = "";
            string EquipmentNo = "";
            string OutletNameThai = "";
            string RetailerCode = "";
            string RetailerMobileNo = "";
            string EventTime = "";
            string MapLink = "";
            string Message = "";

            // An empty table leaves every value empty, so the method returns an empty string and
            // also clears both fields.
            if (dt.Rows.Count > 0) {
                strHTMLContent = dt.Rows[DtRowNumber]["HTMLTemplate"].ToString();
                strJSONContent = dt.Rows[DtRowNumber]["JSONTemplate"].ToString();
                EquipmentNo = dt.Rows[DtRowNumber]["EquipmentNo"].ToString();
                OutletNameThai = dt.Rows[DtRowNumber]["OutletNameThai"].ToString();
                RetailerCode = dt.Rows[DtRowNumber]["RetailerCode"].ToString();
                RetailerMobileNo = dt.Rows[DtRowNumber]["RetailerMobileNo"].ToString();
                EventTime = dt.Rows[DtRowNumber]["EventTime"].ToString();
                MapLink = dt.Rows[DtRowNumber]["MapLink"].ToString();
                Message = dt.Rows[DtRowNumber]["Message"].ToString();
            }
           
            // Replace is ordinal and case-sensitive, so a template must spell each token exactly,
            // such as <<DATETIME>>, for it to be filled. Values go in verbatim, so the template
            // supplies any quotes around them.
            if (strJSONContent != "") {
                strJSONContent = strJSONContent.Replace("<<EquipmentNo>>", EquipmentNo);
                // <<DATETIME>> takes the row's EventTime column, not the AlertDateTime argument.
                strJSONContent = strJSONContent.Replace("<<DATETIME>>", EventTime);
                strJSONContent = strJSONContent.Replace("<<OutletNameThai>>", OutletNameThai);
                strJSONContent = strJSONContent.Replace("<<RETAILERCODE>>", RetailerCode);
                // This token gets the retailer code with a leading zero: RetailerCode 1234 gives
                // 01234 while <<RETAILERCODE>> gives 1234. The two tokens do not overlap, because
                // <<RETAILERCODE>> needs >> straight after the code, so their order does not
                // matter.
                strJSONContent = strJSONContent.Replace("<<RETAILERCODE_SFDC>>", "0" + RetailerCode);
                strJSONContent = strJSONContent.Replace("<<MAPLINK>>", MapLink);
                // The telephone token is filled from the RetailerMobileNo column.
                strJSONContent = strJSONContent.Replace("<<CustomerTelephone>>", RetailerMobileNo);
                strJSONContent = strJSONContent.Replace("<<SMSMessage>>", Message);
                
            }
            // The HTML template gets the same eight tokens as the JSON one.
            if (strHTMLContent != "")
            {
                strHTMLContent = strHTMLContent.Replace("<<EquipmentNo>>", EquipmentNo);
                strHTMLContent = strHTMLContent.Replace("<<DATETIME>>", EventTime);
                strHTMLContent = strHTMLContent.Replace("<<OutletNameThai>>", OutletNameThai);
                strHTMLContent = strHTMLContent.Replace("<<RETAILERCODE>>", RetailerCode);
                strHTMLContent = strHTMLContent.Replace("<<RETAILERCODE_SFDC>>", "0" + RetailerCode);
                strHTMLContent = strHTMLContent.Replace("<<CustomerTelephone>>", RetailerMobileNo);
                strHTMLContent = strHTMLContent.Replace("<<MAPLINK>>", MapLink);
                strHTMLContent = strHTMLContent.Replace("<<SMSMessage>>", Message);
            }
           

            // Each call overwrites both fields, so UpdateEmailContent must run before the next row
            // is filled or it records the later row's content.
            this.strHTMLContent = strHTMLContent;
            this.strJSONContent = strJSONContent;
            // Only the HTML result becomes the mail body.
            strBodyText.Append(strHTMLContent);
            
            return strBodyText.ToString();
        }
        /// <summary>
        /// Sends one mail per row of the usp_CLR_Email result and records each sent row. For row i
        /// it fills the subject, builds the body, which also fills the content fields, sends, and
        /// then calls UpdateEmailContent with that row's CLREmailID. Any failure ends the loop:
        /// rows already handled stay sent and recorded, and later rows are not touched.
        /// </summary>
        protected void SendFaultEmailAlert_HTML_JSON_LIVE(string ReportName, string CLRRefID)
        {
            try
            {
               
                // The incoming ReportName is discarded; each row supplies its own from AlertName.
                ReportName = "";
                String strMessage = "";
                string UserName = "DEMO User";
                string From = "ops@brightvale.example";
                string To = "recipient@brightvale.example";
                string EmailSubject = ""; //E-mail Notify Subject
                string ExcelFileName = "Alerts_" + DateTime.Now.ToString("dd-MMM-yyyy HH:mm:ss.fff");
                String CLREmailID = "";

                DataSet ds = GetReportForEmail(CLRRefID);

                //Dataset for sending emails individually
                To = "recipient@brightvale.example";
                // An empty first table sends nothing and updates nothing.
                for (int i = 0; i < ds.Tables[0].Rows.Count; i++)
                {
                    // EmailIDs may hold several comma-separated addresses, which
                    // MailAddressCollection.Add splits; all go in Bcc, so recipients do not see
                    // each other.
                    To = ds.Tables[0].Rows[i]["EmailIDs"].ToString();
                    EmailSubject = ds.Tables[0].Rows[i]["EmailSubject"].ToString();
                    ReportName = ds.Tables[0].Rows[i]["AlertName"].ToString();
                    string EquipmentNo = ds.Tables[0].Rows[i]["EquipmentNo"].ToString();
                    string RetailerCode = ds.Tables[0].Rows[i]["RetailerCode"].ToString();
                    CLREmailID = ds.Tables[0].Rows[i]["CLREmailID"].ToString();
                    // Only two tokens are replaced in the subject: a subject Alert <<EquipmentNo>>
                    // for equipment W1 becomes Alert W1, while any other token stays as literal
                    // text.
                    EmailSubject = EmailSubject.Replace("<<EquipmentNo>>", EquipmentNo);
                    EmailSubject = EmailSubject.Replace("<<RETAILERCODE>>", RetailerCode);
                    // Stored before the body is built so that UpdateEmailContent later records
                    // this row's subject.
                    strEmailSubject = EmailSubject;


                    string AlertDateTime = DateTime.Now.ToString("dd-MMM-yyyy");
                    strMessage = GetReportBody_HTML_JSON_LIVE(UserName, ReportName, AlertDateTime, ds.Tables[0], i);
                    using (System.Net.Mail.MailMessage email = new System.Net.Mail.MailMessage())
                    {
                        System.Net.Mail.MailAddress mailAddress = new System.Net.Mail.MailAddress("brightvalereports@gmail.com", "Brightvale Administrator");
                        email.From = mailAddress;
                        // With an empty EmailIDs the message has no recipient at all, and
                        // SmtpClient.Send throws InvalidOperationException, which ends the loop.
                        if (!string.IsNullOrEmpty(To))
                        {
                            email.Bcc.Add(To);
                        }
                        email.Subject = EmailSubject;
                        // Create smtp connection.
                        System.Net.Mail.SmtpClient client = new System.Net.Mail.SmtpClient();
                        client.Host = "smtp.gmail.com";
                        // With EnableSsl on port 587, SmtpClient upgrades the plain connection
                        // with STARTTLS.
                        client.EnableSsl = true; //Gmail works on this
                        System.Net.NetworkCredential SMTPUserInfo = new System.Net.NetworkCredential();
                        SMTPUserInfo.UserName = "brightvalereports@gmail.com";
                        // The password comes from the SMTPPassword app setting; if the key is
                        // missing it is null and authentication fails at Send.
                        SMTPUserInfo.Password = System.Configuration.ConfigurationManager.AppSettings["SMTPPassword"];
                        // Setting UseDefaultCredentials to true assigns the default network
                        // credentials, and the Credentials assignment that follows replaces them;
                        // swapping these two lines would drop the named account.
                        client.UseDefaultCredentials = true;
                        client.Credentials = SMTPUserInfo;
                        //Create Mail Message.
                        email.Subject = EmailSubject;
                        email.Body = strMessage;
                        email.IsBodyHtml = true;
                        client.Port = 587;
                        // The client is disposed whether Send succeeds or throws; the message
                        // itself is disposed by the enclosing using.
                        try { client.Send(email); } finally { client.Dispose(); }

                    }
                    try
                    {
                        // Runs only after a successful Send, and reads the three fields just set
                        // for this row.
                        UpdateEmailContent(CLREmailID);
                    }
                    catch (Exception ex)
                    {
                        throw;
                    }
                }
            }
            catch (Exception ex) { throw; }
        }
        /// <summary>
        /// Writes a row's sent content via usp_CLR_UpdateEmailContent. Apart from the ID, its
        /// values come from the three instance fields rather than from parameters, so it records
        /// whatever the latest GetReportBody_HTML_JSON_LIVE call and subject assignment left there.
        /// </summary>
        protected DataSet UpdateEmailContent(String CLREmailID)
            {
            SqlConnection objConn = null;
            SqlHelper objSql = new SqlHelper();
            try
            {
                objConn = objSql.OpenConnection("conn");
                return objSql.ExecuteDataset(objConn, null, "[dbo].[usp_CLR_UpdateEmailContent]", CLREmailID,strHTMLContent,strJSONContent,strEmailSubject);

            }
            catch (Exception ex)
            {
                throw;
            }
            finally
            {
                if (objConn != null) objConn.Close();
            }
        }
        /// <summary>
        /// Sends a single message to one fixed Bcc recipient, with the fixed table from
        /// GetReportBody_Testing1 as body and a literal subject; the usp_CLR_Email call still runs
        /// first, so a failing procedure stops the send.
        /// </summary>
        protected void SendFaultEmailAlert_Testing(string ReportName, string CLRRefID) {
            String strMessage = "";
            string UserName = "DEMO User";
            string From = "ops@brightvale.example";
            string To = "recipient@brightvale.example";
            string EmailSubject = "Unauthorized movement with motion-TABLE AND JSON FORMAT"; //E-mail Notify Subject
            string EmailMessage = "Alerts Report"; //E-mail Notify Message
            string ExcelFileName = "Alerts_" + DateTime.Now.ToString("dd-MMM-yyyy HH:mm:ss.fff");

            DataSet ds = GetReportForEmail(CLRRefID);
            string AlertDateTime = DateTime.Now.ToString("dd-MMM-yyyy");
            strMessage = GetReportBody_Testing1(UserName, ReportName, AlertDateTime);
            To = "recipient@brightvale.example";
            using (System.Net.Mail.MailMessage email = new System.Net.Mail.MailMessage())
            {
                System.Net.Mail.MailAddress mailAddress = new System.Net.Mail.MailAddress("brightvalereports@gmail.com", "Brightvale Administrator");
                email.From = mailAddress;
                if (!string.IsNullOrEmpty(To))
                {
                    email.Bcc.Add(To);
                }
                    email.Subject = EmailSubject;

                // Create smtp connection.
                System.Net.Mail.SmtpClient client = new System.Net.Mail.SmtpClient();
                client.Host = "smtp.gmail.com";
                client.EnableSsl = true; //Gmail works on this
                System.Net.NetworkCredential SMTPUserInfo = new System.Net.NetworkCredential();
                SMTPUserInfo.UserName = "brightvalereports@gmail.com";
                SMTPUserInfo.Password = System.Configuration.ConfigurationManager.AppSettings["SMTPPassword"];
                // Same ordering as the other senders: the explicit credential assigned next
                // overrides the defaults.
                client.UseDefaultCredentials = true;
                client.Credentials = SMTPUserInfo;
                //Create Mail Message.
                email.Subject = EmailSubject;
                email.Body = strMessage;
                email.IsBodyHtml = true;
                client.Port = 587;
                try { client.Send(email); } finally { client.Dispose(); }

            }
        }

        /// <summary>
        /// Sends one mail per row of the usp_CLR_Email result, using the row's Message in bold as
        /// the body and its EmailSubject unchanged as the subject. Unlike
        /// SendFaultEmailAlert_HTML_JSON_LIVE it replaces no tokens and writes nothing back. A
        /// failed send ends the loop, with earlier rows already sent.
        /// </summary>
        protected void SendFaultEmailAlert(string ReportName, string CLRRefID) {
            String strMessage = "";
            string UserName = "Riverbend User";
            string From = "ops@brightvale.example";
            string To = "recipient@brightvale.example";
            string EmailSubject = "Riverbend Auto Email Alert"; //E-mail Notify Subject
            string EmailMessage = "Alerts Report"; //E-mail Notify Message
            string ExcelFileName = "Alerts_" + DateTime.Now.ToString("dd-MMM-yyyy HH:mm:ss.fff");

            DataSet ds = GetReportForEmail(CLRRefID);
           
            for (int i = 0; i < ds.Tables[0].Rows.Count; i++) {
                string AlertDateTime = DateTime.Now.ToString("dd-MMM-yyyy");
                strMessage = GetReportBodyTmp(UserName, ds.Tables[0].Rows[i]["Message"].ToString());
                EmailSubject = ds.Tables[0].Rows[i]["EmailSubject"].ToString();
                // Rows with an empty EmailIDs produce a message without recipients, and Send then
                // throws.
                To = ds.Tables[0].Rows[i]["EmailIDs"].ToString();
                using (System.Net.Mail.MailMessage email = new System.Net.Mail.MailMessage()) {
                    System.Net.Mail.MailAddress mailAddress = new System.Net.Mail.MailAddress("brightvalereports@gmail.com", "Brightvale Administrator");
                    email.From = mailAddress;
                    if (!string.IsNullOrEmpty(To)) {
                        email.Bcc.Add(To);
                    }
                    email.Subject = EmailSubject;
                    email.IsBodyHtml = true;
                    // Create smtp connection.
                    System.Net.Mail.SmtpClient client = new System.Net.Mail.SmtpClient();
                    client.Host = "smtp.gmail.com";
                    client.EnableSsl = true; //Gmail works on this
                    System.Net.NetworkCredential SMTPUserInfo = new System.Net.NetworkCredential();
                    SMTPUserInfo.UserName = "brightvalereports@gmail.com";
                    SMTPUserInfo.Password = System.Configuration.ConfigurationManager.AppSettings["SMTPPassword"];
                    client.UseDefaultCredentials = true;
                    client.Credentials = SMTPUserInfo;
                    //Create Mail Message.
                    email.Subject = EmailSubject;
                    email.Body = strMessage;
                    email.IsBodyHtml = true;
                    client.Port = 587;
                    try { client.Send(email); } finally { client.Dispose(); }
                }
            }
        } 
        
        /// <summary>
        /// Mails the second usp_CLR_Email table as an xlsx attachment. The first row of Tables[0],
        /// when present, supplies the recipient from EmailID and the greeting name from UserName;
        /// otherwise the literal defaults stay. The subject is always the literal set here, and
        /// ReportName appears in bold in the body.
        /// </summary>
        protected void ExportExcelAndSendEmail(string ReportName, string CLRRefID)
        {
            String strMessage = "";
            string UserName = "Riverbend User";
            string From = "ops@brightvale.example";
            string To = "recipient@brightvale.example";
            string EmailSubject = "Riverbend Auto Email Alert"; //E-mail Notify Subject
            string EmailMessage = "Alerts Report"; //E-mail Notify Message
            string ExcelFileName = "Alerts_" + DateTime.Now.ToString("dd-MMM-yyyy HH:mm:ss.fff");

            DataSet ds = GetReportForEmail(CLRRefID);
            // The procedure must return at least two tables for this lookup to succeed.
            DataTable dt = ds.Tables[1];
            if (ds.Tables[0].Rows.Count > 0)
            {
                // Despite its name, From holds the To recipient; the sender is the fixed address
                // set on the message.
                From = ds.Tables[0].Rows[0]["EmailID"].ToString();
                UserName = ds.Tables[0].Rows[0]["UserName"].ToString();
            }
            string AlertDateTime = DateTime.Now.ToString("dd-MMM-yyyy");
            strMessage = GetReportBody(UserName, ReportName , AlertDateTime);
            using (XLWorkbook wb = new XLWorkbook())
            {
                wb.Worksheets.Add(dt);
                using (MemoryStream stream = new MemoryStream())
                {
                    wb.SaveAs(stream);
                    // ToArray copies the saved workbook out, so the stream can be closed and a
                    // fresh MemoryStream over the bytes feeds the attachment.
                    byte[] bytes = stream.ToArray();

                    stream.Close();
                    using (System.Net.Mail.MailMessage email = new System.Net.Mail.MailMessage())
                    {
                        System.Net.Mail.MailAddress mailAddress = new System.Net.Mail.MailAddress("brightvalereports@gmail.com","Brightvale Administrator");
                        email.From = mailAddress;
                        // A null or empty EmailID makes this Add throw before anything is sent.
                        email.To.Add(From);
                        if (!string.IsNullOrEmpty(To))
                        {
                            email.Bcc.Add(To);
                        }
                        email.Subject = EmailSubject;
                       
                        // The attachment is named Alerts_ followed by the current time in
                        // dd-MMM-yyyy HH:mm:ss.fff form plus .xlsx; disposing the message also
                        // disposes the attachment and its stream.
                        email.Attachments.Add(new System.Net.Mail.Attachment(new MemoryStream(bytes), ExcelFileName + ".xlsx"));
                        //set email properties...
                        email.IsBodyHtml = true;
                        // Create smtp connection.
                        System.Net.Mail.SmtpClient client = new System.Net.Mail.SmtpClient();
                        client.Host = "smtp.gmail.com";
                        client.EnableSsl = true; //Gmail works on this
                        System.Net.NetworkCredential SMTPUserInfo = new System.Net.NetworkCredential();
                        SMTPUserInfo.UserName = "brightvalereports@gmail.com";
                        SMTPUserInfo.Password = System.Configuration.ConfigurationManager.AppSettings["SMTPPassword"];
                        client.UseDefaultCredentials = true;
                        client.Credentials = SMTPUserInfo;
                        //Create Mail Message.
                        email.Subject = EmailSubject;
                        email.Body = strMessage;
                        email.IsBodyHtml = true;
                        client.Port = 587;
                        try { client.Send(email); } finally { client.Dispose(); }
                    }
                }
            }
        }

    }
}
