<%@ Page Language="C#" Inherits="BackEndlogic" %>
<%@ Import Namespace="Newtonsoft.Json.Linq" %>
<script runat="server">
    // Example of custom back-end logic: answers the AppStateString object with the other request parameters added to it.
    public override JObject PerformLogic(JObject jsonObject, Hashtable paramTable)
    {
        JObject answer = jsonObject ?? new JObject();
        foreach (DictionaryEntry parameter in paramTable)
        {
            answer[(string)parameter.Key] = (string)parameter.Value;
        }
        return answer;
    }
</script>