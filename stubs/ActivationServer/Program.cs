// A stand-in for the RalvoLin licence server, not the server itself. It answers the three
// endpoints FestClient calls and refuses every request with an error status and the
// {code, error} body FestClient reads, so nothing is ever activated through it.
// Start: dotnet run --project stubs/ActivationServer -- --urls http://127.0.0.1:5080
// and point the program at it with RALVOLIN_SERVER_URL=http://127.0.0.1:5080.

var app = WebApplication.CreateBuilder(args).Build();

app.MapPost("/apps/ralvolin/app/auth/activate",
    () => Refuse(StatusCodes.Status403Forbidden, "activation_refused", "This server activates nothing."));
app.MapPost("/apps/ralvolin/app/auth/refresh",
    () => Refuse(StatusCodes.Status403Forbidden, "refresh_refused", "This server holds no activation."));
app.MapGet("/apps/ralvolin/app/settings/check_for_updates",
    () => Refuse(StatusCodes.Status503ServiceUnavailable, "updates_unavailable", "This server publishes no release."));

app.Run();

static IResult Refuse(int status, string code, string error) =>
    Results.Json(new { code, error }, statusCode: status);
