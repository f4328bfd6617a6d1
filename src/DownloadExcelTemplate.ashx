<%@ WebHandler Language="C#" Class="PriroVia.DownloadExcelTemplate" %>
