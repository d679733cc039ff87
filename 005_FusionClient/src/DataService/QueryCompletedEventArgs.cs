namespace FusionClient.DataService {
    /// <remarks>Arguments of QueryCompletedEventHandler.</remarks>
    public class QueryCompletedEventArgs : System.EventArgs {
    }
}
