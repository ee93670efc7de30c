// Заглушка сервера активации symelor.example (настоящий сервер здесь недоступен).
// Всегда отказывает: лицензий не выдаёт, ключа подписи у неё нет.
// Слушает http://symelor.example/ (порт 80; имя должно указывать на 127.0.0.1 в /etc/hosts)
// и сама завершается через 30 минут.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;

namespace LicenseServer
{
    static class Program
    {
        // Держим ссылку, иначе сборщик мусора может убрать таймер, и он не сработает.
        static Timer stopTimer;

        static void Main()
        {
            var listener = new HttpListener();
            listener.Prefixes.Add("http://symelor.example:80/");
            listener.Start();
            stopTimer = new Timer(_ => Environment.Exit(0), null, 30 * 60 * 1000, Timeout.Infinite);
            Console.WriteLine("Заглушка сервера активации слушает http://symelor.example/");
            while (true)
            {
                var ctx = listener.GetContext();
                try { Answer(ctx); } catch (Exception ex) { Console.WriteLine(ex.Message); }
                ctx.Response.Close();
            }
        }

        static void Answer(HttpListenerContext ctx)
        {
            string path = ctx.Request.Url.AbsolutePath;
            if (ctx.Request.HttpMethod != "POST" || (path != "/api/activate.php" && path != "/api/check.php"))
            {
                ctx.Response.StatusCode = 404;
                return;
            }
            // Форма: key, machine, pc, version, product.
            var form = new Dictionary<string, string>();
            using (var r = new StreamReader(ctx.Request.InputStream, Encoding.UTF8))
                foreach (string pair in r.ReadToEnd().Split('&'))
                {
                    int i = pair.IndexOf('=');
                    if (i > 0) form[WebUtility.UrlDecode(pair.Substring(0, i))] = WebUtility.UrlDecode(pair.Substring(i + 1));
                }
            string key, product;
            form.TryGetValue("key", out key);
            form.TryGetValue("product", out product);
            string message = string.IsNullOrEmpty(key)
                ? "Ключ не указан."
                : "Ключ " + key + " для " + product + " не найден на сервере активации.";
            ctx.Response.StatusCode = 403;
            ctx.Response.ContentType = "text/plain; charset=utf-8";
            byte[] body = Encoding.UTF8.GetBytes("status=invalid_key\r\nmessage=" + message + "\r\n");
            ctx.Response.OutputStream.Write(body, 0, body.Length);
        }
    }
}
