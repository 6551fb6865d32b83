/*
 * A minimal HTTP server on a free loopback port. Responder stores a content type and body per
 * path. A background loop answers each request from that table or with 404, and records every path
 * and query in Pedidos. Dispose closes the listener, which ends the loop.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;

namespace ElteRex.Instalador.Pruebas
{
    // Hace de servidor de publicación en 127.0.0.1: cada ruta responde lo que la prueba le cargó.
    public sealed class ServidorLocal : IDisposable
    {
        private readonly HttpListener _escucha = new HttpListener();
        /// <summary>
        /// Maps a path to its content type and body. It is concurrent because tests add routes
        /// while the loop reads them.
        /// </summary>
        private readonly ConcurrentDictionary<string, KeyValuePair<string, byte[]>> _respuestas =
            new ConcurrentDictionary<string, KeyValuePair<string, byte[]>>();

        public string Url { get; }
        /// <summary>
        /// Holds every requested path with its query, in arrival order, for assertions on what a
        /// client actually sent.
        /// </summary>
        public ConcurrentQueue<string> Pedidos { get; } = new ConcurrentQueue<string>();

        public ServidorLocal()
        {
            // Port 0 lets the system pick a free port. The port is released right away so
            // HttpListener can bind it.
            var libre = new TcpListener(IPAddress.Loopback, 0);
            libre.Start();
            int puerto = ((IPEndPoint)libre.LocalEndpoint).Port;
            libre.Stop();
            Url = "http://127.0.0.1:" + puerto + "/";
            _escucha.Prefixes.Add(Url);
            _escucha.Start();
            // The loop runs unawaited for the server's whole lifetime.
            Task.Run(Atender);
        }

        public void Responder(string ruta, string tipo, string texto)
        {
            Responder(ruta, tipo, Encoding.UTF8.GetBytes(texto));
        }

        public void Responder(string ruta, string tipo, byte[] contenido)
        {
            _respuestas[ruta] = new KeyValuePair<string, byte[]>(tipo, contenido);
        }

        private async Task Atender()
        {
            while (true)
            {
                HttpListenerContext contexto;
                // GetContextAsync throws once the listener is closed, and that exception ends the
                // loop.
                try { contexto = await _escucha.GetContextAsync(); }
                catch (Exception) { return; }
                // The query is kept here, so tests can check the parameters a form submission
                // sent.
                Pedidos.Enqueue(contexto.Request.Url.PathAndQuery);
                KeyValuePair<string, byte[]> respuesta;
                // Routes match the path alone, so a route answers whatever query is appended.
                if (_respuestas.TryGetValue(contexto.Request.Url.AbsolutePath, out respuesta))
                {
                    contexto.Response.ContentType = respuesta.Key;
                    // Setting the length before writing sends the body with a fixed size rather
                    // than chunked.
                    contexto.Response.ContentLength64 = respuesta.Value.Length;
                    contexto.Response.OutputStream.Write(respuesta.Value, 0, respuesta.Value.Length);
                }
                else contexto.Response.StatusCode = 404;
                // Closing completes the response. Without it the client would keep waiting.
                contexto.Response.Close();
            }
        }

        public void Dispose()
        {
            _escucha.Close();
        }
    }
}
