// Stand-in for the product's site host Norlelia.WebHost.dll: a web app listening on the URLs its
// appsettings.json (Kestrel:Endpoints, Urls) or --urls gives, run from the site folder.
var app = WebApplication.Create(args);
app.MapGet("/", () => "Norlelia.WebHost");
app.Run();
