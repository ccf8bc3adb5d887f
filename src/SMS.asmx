<%@ WebService Language="C#" Class="SolteRex.SMS" %>
