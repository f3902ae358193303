using System;
using System.Net;
using System.Text;
using System.Threading;
using App.Resources;
using Torvetia.Core.Services;

namespace Torvetia.Services
{
    /// <summary>
    /// The program's HTTP service on this computer (localhost) at the port the admin window saves. The code
    /// shows only that it exists, runs on that port and has an address to open; what it serves beyond that
    /// is not shown, so it answers every request with the program's name and version.
    /// </summary>
    public sealed class ApiService : IAppService
    {
        private readonly Func<string> _port;
        private HttpListener _listener;
        private int _runningPort;

        /// <param name="port">Reads the saved port each time the service starts.</param>
        public ApiService(Func<string> port)
        {
            _port = port;
        }

        public string Key => StringTable.ApiServiceKey();
        public string Name => "HTTP услуга";
        public string Description => "Отговаря на този компютър на зададения порт, докато програмата е отворена.";
        public bool IsRunning => _listener != null && _listener.IsListening;
        public string Status => IsRunning ? Url : "спряна";
        public string Url => IsRunning ? "http://localhost:" + _runningPort + "/" : null;

        public string Start()
        {
            if (IsRunning) return null;
            if (!int.TryParse((_port() ?? "").Trim(), out var port) || port < 1 || port > 65535) return "Невалиден порт.";
            var listener = new HttpListener();
            listener.Prefixes.Add("http://localhost:" + port + "/");
            try
            {
                listener.Start();
            }
            catch (HttpListenerException ex)
            {
                listener.Close();
                return ex.Message;
            }
            _listener = listener;
            _runningPort = port;
            new Thread(() => Serve(listener)) { IsBackground = true }.Start();
            return null;
        }

        public void Stop()
        {
            var listener = _listener;
            _listener = null;
            if (listener != null) listener.Close();
        }

        private static void Serve(HttpListener listener)
        {
            var body = Encoding.UTF8.GetBytes(AppName.Full + " " + UpdateService.CurrentVersion);
            while (listener.IsListening)
            {
                HttpListenerContext ctx;
                try { ctx = listener.GetContext(); }
                catch (Exception) { return; }
                try
                {
                    ctx.Response.ContentType = "text/plain; charset=utf-8";
                    ctx.Response.ContentLength64 = body.Length;
                    ctx.Response.OutputStream.Write(body, 0, body.Length);
                }
                catch (Exception) { }
                finally { ctx.Response.Close(); }
            }
        }
    }
}
