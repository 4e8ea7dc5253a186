using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using QuabeLio.Host;
using QuabeLio.Server;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace QuabeLio.Tests
{
    // One phone for the whole run (Xamarin.Forms keeps its state in statics), with its data in a
    // folder of its own.
    public static class Ambiente
    {
        public static readonly string Dados = Directory.CreateTempSubdirectory("quabelio-testes").FullName;
        static readonly Lazy<Telefone> telefone = new Lazy<Telefone>(() =>
        {
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", Dados);
            Environment.SetEnvironmentVariable("QUABELIO_DADOS", Dados);
            return new Telefone();
        });

        static Servidor servidor;
        static Process ftp;

        // The folder that the photos' FTP stand-in stores into.
        public static readonly string Ftp = Directory.CreateTempSubdirectory("quabelio-ftp").FullName;

        // Starts the photos' FTP stand-in (stubs/ftp.py) on port 21, if it is not running.
        public static void IniciarFtp()
        {
            if (ftp != null && !ftp.HasExited)
                return;
            var pasta = new DirectoryInfo(AppContext.BaseDirectory);
            while (!File.Exists(Path.Combine(pasta.FullName, "stubs", "ftp.py")))
                pasta = pasta.Parent;
            ftp = Process.Start(new ProcessStartInfo("/usr/bin/python3") { ArgumentList = { Path.Combine(pasta.FullName, "stubs", "ftp.py"), Ftp }, RedirectStandardError = true });
            ftp.BeginErrorReadLine();
            AppDomain.CurrentDomain.ProcessExit += (s, e) => PararFtp();
            for (int i = 0; i < 50; i++)
            {
                try
                {
                    new TcpClient("127.0.0.1", 21).Dispose();
                    return;
                }
                catch (SocketException)
                {
                    Thread.Sleep(100);
                }
            }
        }

        public static void PararFtp()
        {
            if (ftp != null && !ftp.HasExited)
            {
                ftp.Kill();
                ftp.WaitForExit();
            }
        }

        // The company's service stand-in that the app talks to, started anew with its seed data.
        public static Servidor Servidor => servidor;

        // The app as it is launched, against a new service stand-in, with no alert left over
        // from another test.
        public static Telefone Abrir(bool novoServidor = true)
        {
            var t = telefone.Value;
            if (novoServidor || servidor == null)
            {
                servidor?.Web.StopAsync().Wait();
                servidor = Servidor.Iniciar("http://127.0.0.1:0", "https://127.0.0.1:443");
            }
            Environment.SetEnvironmentVariable("QUABELIO_GPS", "41.15,-8.61");
            Environment.SetEnvironmentVariable("QUABELIO_FOTO", null);
            Global.url = servidor.Endereco + "/Mob.asmx";
            while (t.Alertas.TryTake(out var antigo))
                antigo.Responder(false);
            t.Abrir();
            // On start the app offers the newer version that the versions list has.
            var atualizacao = t.EsperarAlerta();
            Assert.Equal("Atualização", atualizacao.Titulo);
            atualizacao.Responder(false);
            return t;
        }

        // Logs in from the consent screen and waits for the main menu.
        public static Telefone Entrar(string login = "joao", string senha = "1234", bool novoServidor = true)
        {
            var t = Abrir(novoServidor);
            t.TocarOk("<Sim>");
            t.EsperarEcra("===== Login");
            t.TocarOk("Utilizador:", login);
            t.TocarOk("Senha:", senha);
            t.TocarOk("<Entrar>");
            t.EsperarEcra("Matrícula:");
            return t;
        }

        // Logged in as joao with the day started, so the day's buttons are enabled.
        public static Telefone EntrarComDiaAberto()
        {
            Abrir();
            servidor.AbrirDia("joao");
            return Entrar(novoServidor: false);
        }

        public static string EsperarEcra(this Telefone t, string texto)
        {
            string ecra = null;
            for (int i = 0; i < 100; i++)
            {
                ecra = t.EcraEstavel();
                if (ecra.Contains(texto))
                    return ecra;
            }
            throw new Xunit.Sdk.XunitException($"O ecrã não mostrou «{texto}»:\n{ecra}");
        }

        public static Alerta EsperarAlerta(this Telefone t)
        {
            Assert.True(t.Alertas.TryTake(out var alerta, TimeSpan.FromSeconds(15)), "Nenhum alerta apareceu");
            return alerta;
        }

        // What the action printed, as the stand-ins print the addresses a phone would open.
        public static string Consola(Action accao)
        {
            var antes = Console.Out;
            var escrito = new StringWriter();
            Console.SetOut(escrito);
            try
            {
                accao();
                telefone.Value.EcraEstavel();
            }
            finally
            {
                Console.SetOut(antes);
            }
            return escrito.ToString();
        }

        // Waits for the alert, checks its message and answers it.
        public static void ResponderAlerta(this Telefone t, string mensagem, bool aceitar = false)
        {
            var alerta = t.EsperarAlerta();
            Assert.Equal(mensagem, alerta.Mensagem);
            alerta.Responder(aceitar);
        }

        public static void TocarOk(this Telefone t, string texto, string valor = null) => Assert.Null(t.Tocar(texto, valor));

        // A server on this port (0: any) that takes connections and never answers, as over a slow
        // network, while the steps run; then it goes, and the connections it took are reset.
        public static void ServidorMudo(int porta, Action<int> passos)
        {
            var mudo = new TcpListener(IPAddress.Loopback, porta);
            mudo.Start();
            try
            {
                passos(((IPEndPoint)mudo.LocalEndpoint).Port);
            }
            finally
            {
                mudo.Stop();
            }
        }

        // Taps while the app waits on the network: the screen still answers.
        public static string TocarSemBloquear(this Telefone t, string texto)
        {
            var ecra = Task.Run(() =>
            {
                t.TocarOk(texto);
                return t.EcraEstavel();
            });
            Assert.True(ecra.Wait(TimeSpan.FromSeconds(10)), "O ecrã ficou preso à espera da rede");
            return ecra.Result;
        }

        // Runs the steps and checks that nothing the app did meanwhile went unhandled, which
        // would close the app on a phone.
        public static void SemErros(this Telefone t, Action passos)
        {
            var erros = new List<Exception>();
            t.Fila.Erro += erros.Add;
            try
            {
                passos();
                t.EcraEstavel();
            }
            finally
            {
                t.Fila.Erro -= erros.Add;
            }
            Assert.Empty(erros);
        }
    }
}
