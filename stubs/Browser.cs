// Stands in for the player's web browser: opening a link is one GET of it.
using System;
using System.IO;
using System.Net;

static class Browser
{
    public static int Run(string url)
    {
        try {
            var request = (HttpWebRequest)WebRequest.Create(url);
            request.Proxy = null; request.Timeout = 10000; request.ReadWriteTimeout = 10000;
            HttpWebResponse response;
            // An error status still has a page to show, as in a real browser.
            try { response = (HttpWebResponse)request.GetResponse(); }
            catch (WebException e) { response = e.Response as HttpWebResponse; if (response == null) throw; }
            using (response)
            using (var reader = new StreamReader(response.GetResponseStream()))
                Console.WriteLine("Navegador: " + url.Split('?')[0] + " -> HTTP " + (int)response.StatusCode + ": " + reader.ReadLine());
        } catch (Exception e) {
            // A link that cannot be opened is not the launcher's failure, so the exit stays 0.
            Console.WriteLine("Navegador: não foi possível abrir " + url + ": " + e.Message);
        }
        return 0;
    }
}
