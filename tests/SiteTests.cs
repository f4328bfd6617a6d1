/*
 * These xUnit tests call the running site's handlers over HTTP through one static HttpClient and
 * check the status codes, content types and bodies that come back. For the downloaded templates,
 * ReadSheet checks the attachment headers and loads the single worksheet with ClosedXML. The
 * expected rows, subjects and file names match the fixture data the site is started with. One test
 * counts open database connections in /proc/net/tcp around repeated requests. The last test builds
 * DownloadExcelTemplate in-process instead of over HTTP.
 */
using ClosedXML.Excel;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using Xunit;

namespace PriroVia.Tests
{
    // Runs against the site that start.sh starts on 127.0.0.1:8080 with tests/marks.json.
    public class SiteTests
    {
        private const string strSiteUrl = "http://127.0.0.1:8080/";
        /// <summary>
        /// The other tests derive their variants from this query by string Replace, so those
        /// literal pairs must stay exactly as written here.
        /// </summary>
        private const string strQuery = "?PortalID=1&UserID=u1&ExamScheduleID=7&ACDYearID=2026&TemplateType=Marks";
        /// <summary>
        /// One client is shared by all tests, so no socket is opened per request.
        /// </summary>
        private static readonly HttpClient objClient = new HttpClient();

        private static Task<HttpResponseMessage> Get(string strPath) {
            return objClient.GetAsync(strSiteUrl + strPath);
        }

        /// <summary>
        /// Fails unless the response is an attachment with exactly this file name. Single then also
        /// fails unless the workbook holds exactly one worksheet.
        /// </summary>
        private static async Task<IXLWorksheet> ReadSheet(HttpResponseMessage objResponse, string strFileName) {
            Assert.Equal("attachment", objResponse.Content.Headers.ContentDisposition.DispositionType);
            Assert.Equal(strFileName, objResponse.Content.Headers.ContentDisposition.FileName);
            XLWorkbook wb = new XLWorkbook(new MemoryStream(await objResponse.Content.ReadAsByteArrayAsync()));
            return wb.Worksheets.Single();
        }

        // Established connections from this machine to the stand-in on 127.0.0.1:1433 (0100007F:0599).
        private static int OpenDatabaseConnections() {
            // Counts matching lines in the kernel's IPv4 TCP table, so it works only on Linux.
            return File.ReadAllLines("/proc/net/tcp").Count(strLine => strLine.Contains(" 0100007F:0599 01 "));
        }

        [Fact]
        public async Task ReportRequestAnswersSuccess() {
            HttpResponseMessage objResponse = await Get("ExcelHandler.ashx?RptName=Daily&AlertDateTime=2026-12-01");
            Assert.Equal("text/plain", objResponse.Content.Headers.ContentType.MediaType);
            Assert.Equal("SUCCESS", await objResponse.Content.ReadAsStringAsync());
        }

        [Fact]
        public async Task TemplateDownloadHoldsTheScheduleSubjectsAndStudents() {
            HttpResponseMessage objResponse = await Get("DownloadExcelTemplate.ashx" + strQuery);
            Assert.Equal(200, (int)objResponse.StatusCode);
            Assert.Equal("application/vnd.openxmlformats-officedocument.spreadsheetml.sheet", objResponse.Content.Headers.ContentType.MediaType);
            IXLWorksheet ws = await ReadSheet(objResponse, "ULTMPL_Marks_Term1.xlsx");
            Assert.Equal("Marks", ws.Name);
            // CellsUsed skips empty cells, so the header must be these three names with no other
            // filled cells in row 1.
            Assert.Equal(new[] { "StudentRegNo", "Maths", "Science" }, ws.Row(1).CellsUsed().Select(c => c.GetString()));
            // Skip(1) drops the header cell, leaving the student numbers in row order.
            Assert.Equal(new[] { "S001", "S002" }, ws.Column(1).CellsUsed().Skip(1).Select(c => c.GetString()));
            // Row 3 is the header plus the two students, so no row is filled below them.
            Assert.Equal(3, ws.LastRowUsed().RowNumber());
        }

        [Fact]
        public async Task TemplateOfAnUnknownScheduleHasNoNameAndNoRows() {
            HttpResponseMessage objResponse = await Get("DownloadExcelTemplate.ashx" + strQuery.Replace("ExamScheduleID=7", "ExamScheduleID=99"));
            // With no matching schedule, the term part of the file name is empty.
            IXLWorksheet ws = await ReadSheet(objResponse, "ULTMPL_Marks_.xlsx");
            // Only the fixed student column remains, and no subject or student rows follow it.
            Assert.Equal(new[] { "StudentRegNo" }, ws.Row(1).CellsUsed().Select(c => c.GetString()));
            Assert.Equal(1, ws.LastRowUsed().RowNumber());
        }

        [Fact]
        public async Task TemplateOfAnUnknownPortalAnswersAnError() {
            // An unknown portal must surface as a server error rather than as an empty workbook.
            HttpResponseMessage objResponse = await Get("DownloadExcelTemplate.ashx" + strQuery.Replace("PortalID=1", "PortalID=9"));
            Assert.Equal(500, (int)objResponse.StatusCode);
        }

        [Fact]
        public async Task TemplateQueriesGiveBackTheirDatabaseConnections() {
            // Through the grid page: the workbooks of the template download set off the collector, which hides a lost connection.
            int intBefore = OpenDatabaseConnections();
            for (int i = 0; i < 5; i++) {
                Assert.Equal(200, (int)(await Get("ExportToExcelExample.ashx" + strQuery)).StatusCode);
            }
            // The check allows one extra connection, for example one held open by a pool, but five
            // leaked connections would fail it.
            Assert.True(OpenDatabaseConnections() <= intBefore + 1);
        }

        [Fact]
        public async Task ExportToExcelExampleSendsTheHeaderAndTheGrid() {
            HttpResponseMessage objResponse = await Get("ExportToExcelExample.ashx" + strQuery);
            Assert.Equal("application/vnd.ms-excel", objResponse.Content.Headers.ContentType.MediaType);
            string strBody = await objResponse.Content.ReadAsStringAsync();
            Assert.StartsWith("<b>Marks upload template of exam schedule 7</b><table", strBody);
            Assert.Contains("<td>StudentRegNo</td><td>Maths</td><td>Science</td>", strBody);
            Assert.Contains("<td>S001</td>", strBody);
            Assert.Contains("<td>S002</td>", strBody);
        }

        [Fact]
        public void SampleTableHasFiveStudentsOfFourSubjects() {
            // This calls the handler class directly, so it needs no running site or database.
            System.Data.DataTable dt = new DownloadExcelTemplate().GetTable();
            Assert.Equal(new[] { "StudentRegNo", "Sub1", "Sub2", "Sub3", "Sub4" }, dt.Columns.Cast<System.Data.DataColumn>().Select(c => c.ColumnName));
            Assert.Equal(new[] { "1234", "4568", "7895", "4348", "5789" }, dt.Rows.Cast<System.Data.DataRow>().Select(r => (string)r["StudentRegNo"]));
        }
    }
}
