namespace Security.Tests.Server
{
    public partial class ServerSide
    {
        private void PrepareDirectory(string root)
        {
        }
    }
}
