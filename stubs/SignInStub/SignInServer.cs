// Stand-in for the sign-in server that AlveRa's ApiService calls (register.php, login.php,
// status.php). It is not the real service: accounts and tokens live in memory only, and every
// account is on the free plan ("Gratis").
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Web;

namespace SignInStub
{
    public class SignInServer
    {
        private record Account(string Nombre, string Email, string Password);

        private readonly HttpListener _listener = new HttpListener();
        private readonly ConcurrentDictionary<string, Account> _accounts = new(StringComparer.OrdinalIgnoreCase);
        private readonly ConcurrentDictionary<string, Account> _tokens = new();

        public SignInServer(string prefix)
        {
            _listener.Prefixes.Add(prefix);
        }

        public static void Main(string[] args)
        {
            string prefix = args.Length > 0 ? args[0] : "http://127.0.0.1:8080/";
            var server = new SignInServer(prefix);
            server.Start();
            Console.WriteLine("Servidor de sesión de prueba en " + prefix + " (Ctrl+C para salir)");
            Thread.Sleep(Timeout.Infinite);
        }

        public void Start()
        {
            _listener.Start();
            _ = Task.Run(ServeAsync);
        }

        public void Stop()
        {
            _listener.Close();
        }

        private async Task ServeAsync()
        {
            while (_listener.IsListening)
            {
                HttpListenerContext context;
                try { context = await _listener.GetContextAsync(); }
                catch (Exception) { return; }

                using var reader = new StreamReader(context.Request.InputStream, Encoding.UTF8);
                var form = HttpUtility.ParseQueryString(await reader.ReadToEndAsync());
                object answer = context.Request.Url!.AbsolutePath switch
                {
                    "/register.php" => Register(form["nombre"], form["email"], form["password"]),
                    "/login.php" => Login(form["email"], form["password"]),
                    "/status.php" => Status(form["token"]),
                    _ => Error("Ruta desconocida.")
                };

                byte[] body = JsonSerializer.SerializeToUtf8Bytes(answer);
                context.Response.ContentType = "application/json; charset=utf-8";
                await context.Response.OutputStream.WriteAsync(body);
                context.Response.Close();
            }
        }

        private object Register(string? nombre, string? email, string? password)
        {
            if (string.IsNullOrEmpty(nombre) || string.IsNullOrEmpty(email) || string.IsNullOrEmpty(password))
                return Error("Faltan datos de registro.");
            if (!_accounts.TryAdd(email, new Account(nombre, email, password)))
                return Error("El correo ya está registrado.");
            return new { status = "success", message = "Cuenta creada. Ya puedes iniciar sesión." };
        }

        private object Login(string? email, string? password)
        {
            if (email == null || !_accounts.TryGetValue(email, out var account) || account.Password != password)
                return Error("Correo o contraseña incorrectos.");
            string token = Convert.ToHexString(RandomNumberGenerator.GetBytes(32));
            _tokens[token] = account;
            return new { status = "success", message = "Sesión iniciada.", token };
        }

        private object Status(string? token)
        {
            if (token == null || !_tokens.TryGetValue(token, out var account))
                return Error("Sesión no válida.");
            return new
            {
                status = "success",
                user_info = new { nombre = account.Nombre, email = account.Email, plan = "Gratis" }
            };
        }

        private static object Error(string message) => new { status = "error", message };
    }
}
