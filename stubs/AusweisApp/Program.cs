/*
 * Stand-in for the AusweisApp (not the real eID client): it answers on its loopback port the two
 * requests that are made, the status check of VallaVel.AusweisApp.Laeuft and the card request of
 * the ERiC stand-in, which it grants, or refuses as cancelled with --abbrechen. No card is read.
 *   dotnet run --project stubs/AusweisApp -- 24727 [--abbrechen]
 */
namespace AusweisAppStandin;

public static class Dienst
{
    public static void Main(string[] args) => Baue(args).Run();

    /// <summary>Die fertige Anwendung auf 127.0.0.1 und dem Port aus den Argumenten (0: ein freier).</summary>
    public static WebApplication Baue(string[] args)
    {
        var port = args.FirstOrDefault(a => !a.StartsWith("--")) ?? "24727";
        var abbrechen = args.Contains("--abbrechen");
        var builder = WebApplication.CreateBuilder();
        builder.WebHost.UseUrls($"http://127.0.0.1:{port}");
        var app = builder.Build();
        app.MapGet("/eID-Client", (HttpRequest r) =>
            r.Query.ContainsKey("Status") ? Results.Text("bereit")
            : abbrechen ? Results.Text("abgebrochen", statusCode: 403)
            : Results.Text("Ausweis gelesen"));
        return app;
    }
}
