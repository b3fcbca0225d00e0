namespace TorveNia.Views;

// BatchJobPanel.BatchJobResult, which the view models return, until the panel itself comes in.
public partial class BatchJobPanel
{
    public sealed class BatchJobResult
    {
    }
}
