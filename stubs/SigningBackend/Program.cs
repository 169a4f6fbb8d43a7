// Stand-in for the sign-in service and the signing service API: not the real servers.
// dotnet run --project stubs/SigningBackend --urls http://127.0.0.1:5080
namespace SigningBackend;

internal static class Program
{
    public static void Main(string[] args)
    {
        var urlIndex = Array.IndexOf(args, "--urls");
        var url = urlIndex >= 0 && urlIndex + 1 < args.Length ? args[urlIndex + 1] : "http://127.0.0.1:5080";
        SigningBackendApp.Build(url).Run();
    }
}
