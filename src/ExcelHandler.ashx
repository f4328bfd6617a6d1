<%@ WebHandler Language="C#" Class="PriroVia.ExcelHandler" %>
