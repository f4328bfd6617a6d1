<%@ WebHandler Language="C#" Class="ExportToExcelExample" %>
// Example of ExcelHandler.ExportToExcel, as a report page calls it: the marks-upload template of the query's
// exam schedule, bound to a DataGrid and sent as an .xls download. Same query string as DownloadExcelTemplate.ashx.
using System.Web;
using System.Web.UI.WebControls;
using PriroVia;

public class ExportToExcelExample : IHttpHandler
{
    public bool IsReusable { get { return false; } }

    public void ProcessRequest(HttpContext context) {
        string strExamScheduleID = context.Request.QueryString["ExamScheduleID"];
        DataGrid dg = new DataGrid();
        dg.DataSource = new DownloadExcelTemplate().GetMarkUploadTemplate(context.Request.QueryString["PortalID"], context.Request.QueryString["UserID"], strExamScheduleID, context.Request.QueryString["ACDYearID"], context.Request.QueryString["TemplateType"]).Tables[0];
        dg.DataBind();
        ExcelHandler.ExportToExcel(context, "<b>Marks upload template of exam schedule " + HttpUtility.HtmlEncode(strExamScheduleID) + "</b>", dg);
    }
}
