// Stand-in for the maker's servers, which can't be had here: the provider-manifest host and the
// licensing API. It serves a manifest file and refuses every licensing call, as a licence server
// stand-in must. Run: dotnet run --project stubs -- --urls http://127.0.0.1:5077 --manifest src/providers.json

var app = WebApplication.Create(args);

// The manifest host: GET /providers.json serves the file named by --manifest, read per request.
var manifest = Path.GetFullPath(app.Configuration["manifest"] ?? "providers.json");
app.MapGet("/providers.json", () => Results.Text(File.ReadAllText(manifest), "application/json"));

// The licensing API under the base path that the LicensingApiBase setting points at: every route
// that LicenseClient calls answers 403, unlicensed.
var refuse = () => Results.Json(new { licensed = false }, statusCode: StatusCodes.Status403Forbidden);
var api = app.MapGroup("/api/causeway");
api.MapPost("/license/activate", refuse);
api.MapGet("/license", refuse);
api.MapGet("/license/hub", refuse);
api.MapPost("/eval", refuse);

app.Run();
