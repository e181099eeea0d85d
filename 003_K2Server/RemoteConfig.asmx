<%@ WebService Language="C#" Class="K2_Server.RemoteConfig" %>
