/*
 * Implements an HTTP handler plus export helpers that share no state. ProcessRequest assembles an
 * HTML notice from the RptName and AlertDateTime query values and replies with the plain text
 * SUCCESS. ExportExcelAndSendEmail loads the Customers table through GetData, saves it as a
 * one-sheet workbook and mails it as an attachment over SMTP. ExportToExcel renders a styled
 * DataGrid as HTML and streams it as an .xls download behind a header text supplied by the caller.
 */
using ClosedXML.Excel;
using System;
using System.Data;
using System.Data.SqlClient;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;

namespace PriroVia
{
    public class ExcelHandler : IHttpHandler
    {
        /// <summary>
        /// False keeps ASP.NET from pooling the handler, so each request gets a new instance.
        /// </summary>
        public bool IsReusable { get { return false; } }

        public void ProcessRequest(HttpContext context)
        {
            string MobileNumber = "9000000000";
            string CurrentDate = "" + System.DateTime.Today;
            var sb = new StringBuilder();
            string RptName = "";
            string AlertDateTime = "";
            string UserName = "Riverbend User";
            // Absent or empty values leave RptName and AlertDateTime empty, and the notice then
            // shows blanks in their places.
            if (!string.IsNullOrEmpty(context.Request.QueryString["RptName"])) { RptName = context.Request.QueryString["RptName"]; }
            if (!string.IsNullOrEmpty(context.Request.QueryString["AlertDateTime"])) { AlertDateTime = context.Request.QueryString["AlertDateTime"]; }
            sb.Append("<font style=font:Arial, Helvetica, sans-serif;color:red;> For the Kind Attention of : " + UserName + ",<br><br>");
            // The bold part here carries RptName followed by the fixed UserName.
            sb.Append("Please find the <b>" + RptName + " " + UserName + "</b> for " + AlertDateTime + " <br><br>");
            sb.Append("Thanks & Regards,<br><br>Brightvale Admin <br><br><br></font>");
            sb.Append("<font style=font-size:9px;font:Arial, Helvetica, sans-serif>** This is an auto-generated email. Please do not reply to this email.**<br><br>");
            sb.Append("This message including attachment(s) is intended only for the personal and confidential use of the recipient(s) named above.");
            sb.Append("This communication is for informational purposes only. Email transmission cannot be guaranteed to be secure or error-free. ");
            sb.Append("All information is subject to change without notice. If you are not the intended recipient of this message you");
            sb.Append("are hereby notified that any review, dissemination, distribution or copying of this message is strictly prohibited.");
            sb.Append("If you are not the intended recipient, please contact: support@brightvale.example by e-mail and delete this e-mail from your system immediately.</font>");

            // The reply is always SUCCESS; the notice built above is not written to the response.
            context.Response.ContentType = "text/plain";
            context.Response.Write("SUCCESS");
        }

        private DataTable GetData()
        {
            // Reads all rows of Customers through the Collector connection string; Fill opens and
            // closes the connection on its own.
            string connString = System.Configuration.ConfigurationManager.ConnectionStrings["Collector"].ConnectionString;
            using (SqlConnection conn = new SqlConnection(connString))
            {
                using (SqlCommand cmd = new SqlCommand("SELECT * FROM Customers"))
                {
                    using (SqlDataAdapter sda = new SqlDataAdapter())
                    {
                        cmd.Connection = conn;
                        sda.SelectCommand = cmd;
                        using (DataTable dt = new DataTable())
                        {
                            sda.Fill(dt);
                            return dt;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Mails the Customers table as an xlsx attachment named FileName plus .xlsx, with
        /// strBodyText as the HTML body, strTo as recipient and strBcc as an optional blind copy.
        /// </summary>
        protected void ExportExcelAndSendEmail(string strBodyText, string strTo, string strBcc, string strSubject, Stream stream, string FileName)
        {
            DataTable dt = GetData();
            // The table name becomes the worksheet name.
            dt.TableName = "GridView_Data";
            using (XLWorkbook wb = new XLWorkbook())
            {
                wb.Worksheets.Add(dt);
                using (MemoryStream memoryStream = new MemoryStream())
                {
                    wb.SaveAs(memoryStream);
                    byte[] bytes = memoryStream.ToArray();
                    memoryStream.Close();
                    // This constructor parses strTo, so a null or empty value throws before
                    // anything is sent.
                    using (System.Net.Mail.MailMessage email = new System.Net.Mail.MailMessage("brightvalereports@gmail.com", strTo))
                    {
                        if (!string.IsNullOrEmpty(strBcc)) { email.Bcc.Add(strBcc); }
                        email.Subject = strSubject;

                        email.Attachments.Add(new System.Net.Mail.Attachment(new MemoryStream(bytes), FileName + ".xlsx"));
                        //set email properties...
                        email.IsBodyHtml = true;
                        // Create smtp connection.
                        System.Net.Mail.SmtpClient client = new System.Net.Mail.SmtpClient();
                        client.Host = "smtp.gmail.com";
                        client.EnableSsl = true; //Gmail works on this
                        System.Net.NetworkCredential SMTPUserInfo = new System.Net.NetworkCredential();
                        SMTPUserInfo.UserName = "brightvalereports@gmail.com";
                        SMTPUserInfo.Password = System.Configuration.ConfigurationManager.AppSettings["SMTPPassword"];
                        // UseDefaultCredentials must come before the Credentials assignment, which
                        // replaces the defaults with the named account.
                        client.UseDefaultCredentials = true;
                        client.Credentials = SMTPUserInfo;
                        //Create Mail Message.
                        email.Subject = strSubject;
                        email.Body = strBodyText;
                        email.IsBodyHtml = true;
                        client.Port = 587;
                        try { client.Send(email); } finally { client.Dispose(); }
                    }
                }
            }
        }

        /// <summary>
        /// Styles the grid, resets the response, and writes strRptHeaderText followed by the grid's
        /// rendered HTML under an .xls name with the Excel content type, then ends the request.
        /// Buffer and the content-disposition header go to HttpContext.Current while the rest goes
        /// to httpContext, so the argument must be the current request's context.
        /// </summary>
        public static void ExportToExcel(HttpContext httpContext,string strRptHeaderText ,DataGrid dg)
        {
            dg.Font.Name = "Verdana";
            dg.BorderStyle = BorderStyle.Solid;
            dg.HeaderStyle.ForeColor = System.Drawing.ColorTranslator.FromHtml("#072574");
            dg.HeaderStyle.HorizontalAlign = HorizontalAlign.Center;
            dg.HeaderStyle.Wrap = false;
            dg.HeaderStyle.Font.Bold = true;
            dg.ItemStyle.HorizontalAlign = HorizontalAlign.Left;
            System.Web.HttpContext.Current.Response.Buffer = true;
            httpContext.Response.ClearContent();
            httpContext.Response.ClearHeaders();
            httpContext.Response.ContentType = "application/vnd.ms-excel";
            // The time part uses hyphens, giving Rpt_ plus dd-MMM-yyyy HH-mm-ss and .xls.
            System.Web.HttpContext.Current.Response.AddHeader("content-disposition", "attachment;filename=\"Rpt_" + System.DateTime.Now.ToString("dd-MMM-yyyy HH-mm-ss") + ".xls\"");
            StringWriter stringWrite = new StringWriter();
            HtmlTextWriter htmlWrite = new HtmlTextWriter(stringWrite);
            dg.RenderControl(htmlWrite);
            httpContext.Response.Write(strRptHeaderText);
            httpContext.Response.Write(stringWrite.ToString());
            httpContext.Response.Flush();
            httpContext.Response.Close();
            // End raises ThreadAbortException, so the caller's following statements do not run.
            httpContext.Response.End();
        }

        /// <summary>
        /// Builds a fixed four-column sample table with typed columns; each row's Date cell is
        /// DateTime.Now read as that row is added.
        /// </summary>
        static DataTable GetTable()
        {
            // Here we create a DataTable with four columns.
            DataTable table = new DataTable();
            table.Columns.Add("Dosage", typeof(int));
            table.Columns.Add("Drug", typeof(string));
            table.Columns.Add("Patient", typeof(string));
            table.Columns.Add("Date", typeof(DateTime));

            // Here we add five DataRows.
            table.Rows.Add(25, "Indocin", "David", DateTime.Now);
            table.Rows.Add(50, "Enebrel", "Sam", DateTime.Now);
            table.Rows.Add(10, "Hydralazine", "Christoff", DateTime.Now);
            table.Rows.Add(21, "Combivent", "Janet", DateTime.Now);
            table.Rows.Add(100, "Dilantin", "Melanie", DateTime.Now);

            return table;
        }
    }
}
