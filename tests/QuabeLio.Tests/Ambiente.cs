using System;
using System.IO;
using System.Linq;
using System.Threading;
using QuabeLio.Host;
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

        // The app as it is launched, with no alert left over from another test.
        public static Telefone Abrir()
        {
            var t = telefone.Value;
            t.Abrir();
            t.EcraEstavel();
            while (t.Alertas.TryTake(out var antigo))
                antigo.Responder(false);
            return t;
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

        public static void TocarOk(this Telefone t, string texto, string valor = null) => Assert.Null(t.Tocar(texto, valor));
    }
}
