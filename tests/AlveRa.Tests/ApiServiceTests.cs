/*
 * Drives ApiService end to end against the in-memory sign-in server held by the shared fixture,
 * covering registration, login, session status and failure handling. Each test registers a fresh
 * GUID-based email, so no test depends on another test's accounts or on accounts surviving a
 * server restart. The last test stops the shared server and puts its own listener on the same URL.
 * It then builds a new server in finally, so later tests in the collection still find one running.
 */
using System;
using System.Net;
using System.Text;
using System.Threading.Tasks;
using SignInStub;
using Xunit;

namespace AlveRa.Tests
{
    /// <summary>
    /// Tests in one xUnit collection share the fixture and do not run in parallel, which lets the
    /// last test stop the server without disturbing the others.
    /// </summary>
    [Collection("SignInServer")]
    public class ApiServiceTests
    {
        private readonly SignInServerFixture _fixture;

        public ApiServiceTests(SignInServerFixture fixture)
        {
            _fixture = fixture;
        }

        private static async Task<string> RegisterNewEmailAsync(string nombre, string password)
        {
            string email = $"{Guid.NewGuid():N}@correo.test";
            var registered = await new ApiService().RegisterAsync(nombre, email, password);
            Assert.Equal("success", registered.Status);
            return email;
        }

        [Fact]
        public async Task SignIn_RightPasswordGivesToken_WrongPasswordGivesServerMessage()
        {
            string email = await RegisterNewEmailAsync("Ana", "clave secreta");

            var ok = await new ApiService().LoginAsync(email, "clave secreta");
            Assert.Equal("success", ok.Status);
            Assert.False(string.IsNullOrEmpty(ok.Token));

            var wrong = await new ApiService().LoginAsync(email, "otra clave");
            Assert.Equal("error", wrong.Status);
            Assert.False(string.IsNullOrEmpty(wrong.Message));
            // A failed login leaves Token at its empty default because the error answer carries no
            // token key.
            Assert.True(string.IsNullOrEmpty(wrong.Token));
        }

        [Fact]
        public async Task Session_TokenGivesUserInfo_UnknownTokenGivesError()
        {
            string email = await RegisterNewEmailAsync("Luis Pérez", "1234");
            var login = await new ApiService().LoginAsync(email, "1234");

            var status = await new ApiService().CheckStatusAsync(login.Token);
            Assert.Equal("success", status.Status);
            Assert.NotNull(status.UserInfo);
            Assert.Equal("Luis Pérez", status.UserInfo!.Nombre);
            Assert.Equal(email, status.UserInfo.Email);
            Assert.Equal("Gratis", status.UserInfo.Plan);

            var unknown = await new ApiService().CheckStatusAsync("token-inventado");
            Assert.Equal("error", unknown.Status);
            Assert.Null(unknown.UserInfo);
        }

        [Fact]
        public async Task CreateAccount_SameEmailTwiceGivesError()
        {
            string email = await RegisterNewEmailAsync("Eva", "abc");

            var again = await new ApiService().RegisterAsync("Eva", email, "abc");
            Assert.Equal("error", again.Status);
            Assert.False(string.IsNullOrEmpty(again.Message));
        }

        [Fact]
        public async Task AnswerThatIsNotJson_OrNoServer_GivesConnectionError()
        {
            _fixture.Server.Stop();
            try
            {
                using (var page = new HttpListener())
                {
                    page.Prefixes.Add(_fixture.BaseUrl);
                    page.Start();
                    // Answers exactly one request with status 500 and an HTML body, so ApiService
                    // gets a reply it cannot read as JSON.
                    var served = Task.Run(async () =>
                    {
                        var context = await page.GetContextAsync();
                        context.Response.StatusCode = 500;
                        byte[] html = Encoding.UTF8.GetBytes("<html><body>Error interno</body></html>");
                        await context.Response.OutputStream.WriteAsync(html);
                        context.Response.Close();
                    });

                    var notJson = await new ApiService().LoginAsync("a@correo.test", "x");
                    // Awaiting the handler makes any exception thrown inside it fail the test.
                    await served;
                    Assert.Equal("error", notJson.Status);
                    Assert.StartsWith("Error de conexión", notJson.Message);
                }

                // By now the page listener is disposed and the shared server is stopped, so
                // nothing listens at BaseUrl.
                var noServer = await new ApiService().CheckStatusAsync("cualquiera");
                Assert.Equal("error", noServer.Status);
                Assert.StartsWith("Error de conexión", noServer.Message);
            }
            finally
            {
                // A new server is built because the stopped one closed its HttpListener; its
                // accounts and tokens start empty.
                _fixture.Server = new SignInServer(_fixture.BaseUrl);
                _fixture.Server.Start();
            }
        }
    }
}
