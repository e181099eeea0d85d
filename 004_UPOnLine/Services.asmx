<%@ WebService Language="C#" Class="UP_OnLine.Services" %>
