namespace FusionClient.DataService {
    using System.Xml.Serialization;
    
    
    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Web.Services", "4.7.2556.0")]
    public delegate void QueryCompletedEventHandler(object sender, QueryCompletedEventArgs e);
}
