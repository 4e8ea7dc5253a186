/*
 * Checks the consent screen shown at launch. One test drives the shared phone, taps the terms link
 * and accepts. The other starts the host as a separate process, refuses by typing into its
 * console, and expects a non-zero exit code.
 */
using System.Diagnostics;
using System.IO;
using Xunit;

namespace QuabeLio.Tests
{
    public class ConsentimentoTests
    {
        [Fact]
        public void TermosNoNavegadorESimAbreOLogin()
        {
            var telefone = Ambiente.Abrir();
            telefone.EsperarEcra("Uso de dados");
            var saida = Ambiente.Consola(() => telefone.TocarOk("Termos de Uso do Usuário"));
            Assert.Contains("[navegador] https://www.norsalia.example/Contrato.html", saida);
            telefone.TocarOk("<Sim>");
            telefone.EsperarEcra("===== Login");
        }

        [Fact]
        public void NaoAvisaEFechaOApp()
        {
            // No versions list answers, so the first screen has no update alert over it.
            Ambiente.Servidor?.Web.StopAsync().Wait();
            // Host.dll runs as its own process through the dotnet CLI, with the data folder set,
            // so refusing the terms can end it without ending the test process.
            var inicio = new ProcessStartInfo("dotnet", Path.Combine(System.AppContext.BaseDirectory, "Host.dll"))
            {
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
            };
            inicio.Environment["QUABELIO_DADOS"] = Ambiente.Dados;
            using var host = Process.Start(inicio);
            host.StandardInput.WriteLine("3");
            // The refusal's alert, answered.
            host.StandardInput.WriteLine("");
            host.StandardInput.Close();
            // Closing standard input and reading all output before waiting keeps the host from
            // blocking on a full pipe; the wait then bounds the run at 30 seconds.
            string saida = host.StandardOutput.ReadToEnd();
            Assert.True(host.WaitForExit(30000));
            Assert.Contains("É preciso aceitar os termos", saida);
            Assert.NotEqual(0, host.ExitCode);
        }
    }
}
