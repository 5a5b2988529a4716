namespace FenritorServer; public partial class StandIn { private void MapAssets(WebApplication app) { } }
