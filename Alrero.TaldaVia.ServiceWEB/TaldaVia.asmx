<%@ WebService Language="C#" Class="Alrero.TaldaVia.ServiceWEB.TaldaVia" %>
