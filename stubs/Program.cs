// Stands in for everything outside the launcher: picks the stand-in by the first argument.
using System;
using System.Text;
using System.Web.Script.Serialization;

static class Program
{
    public static readonly JavaScriptSerializer Json = new JavaScriptSerializer();
    public static readonly UTF8Encoding Utf8 = new UTF8Encoding(false);

    static int Main(string[] args)
    {
        // Portuguese messages must reach a terminal that may have no locale set.
        Console.OutputEncoding = Utf8;
        // No arguments is how the launcher starts the installed city client.
        if (args.Length == 0) return CityClient.Run();
        if (args.Length == 1 && args[0] == "serve") return PlatformServer.Run();
        if (args.Length == 2 && args[0] == "game") return OriginalGame.Run(args[1]);
        if (args.Length == 2 && args[0] == "open") return Browser.Run(args[1]);
        Console.Error.WriteLine("Uso: CityStandIn.exe [serve | game PASTA | open URL]");
        return 2;
    }
}
