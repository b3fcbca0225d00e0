namespace TorveNia.Views;
public partial class BatchJobPanel { public sealed class BatchJobResult { } }
