/*
 * Covers the start-of-day and end-of-day forms. Helpers fill the vehicle, odometer and checklist
 * fields and submit, and the tests check the alert text, which menu buttons are enabled
 * afterwards, and the records the server keeps. A last test calls the page's private reply parser
 * by reflection with hand-made XML documents, one per reply shape.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Xml.Linq;
using QuabeLio.Host;
using QuabeLio.Views.Pages;
using Xunit;

namespace QuabeLio.Tests
{
    public class DiaTests
    {
        static void PreencherDia(Telefone telefone)
        {
            telefone.TocarOk("Movel:", "91234");
            telefone.TocarOk("Km:", "120500");
            var ecra = telefone.Ecra().Split('\n');
            // The first check box of each line of the checklist: Sim.
            foreach (var item in new[] { "Água", "Gasóleo", "Bateria", "Pneu" })
            {
                // The box sits on the line after the item's name, and the number between the
                // leading '[' and the first ']' is what Agir takes; a line "[7] Sim" gives 7. If
                // the name were absent, FindIndex gives -1 and the screen's first line would be
                // read.
                var linha = ecra[Array.FindIndex(ecra, l => l.Trim() == item) + 1].Trim();
                Assert.Null(telefone.Agir(int.Parse(linha.Substring(1, linha.IndexOf(']') - 1)), null));
            }
        }

        static string Registar(Telefone telefone, string botao)
        {
            telefone.TocarOk(botao);
            telefone.EsperarEcra("Está tudo bem?");
            PreencherDia(telefone);
            telefone.TocarOk("<OK>");
            var alerta = telefone.EsperarAlerta();
            alerta.Responder(false);
            return alerta.Mensagem;
        }

        [Fact]
        public void InicioEFimDoDiaAbremEFechamODia()
        {
            var telefone = Ambiente.Entrar();
            // A phone in Portuguese, as the drivers' are: the position still goes with decimal points.
            CultureInfo.DefaultThreadCurrentCulture = new CultureInfo("pt-PT");
            try
            {
                Assert.Equal("Dados registrados com sucesso", Registar(telefone, "<Início dia>"));
            }
            finally
            {
                CultureInfo.DefaultThreadCurrentCulture = null;
            }
            var menu = telefone.EsperarEcra("<Fim dia>");
            Assert.Contains("<Início dia> (desativado)", menu);
            Assert.DoesNotContain("<Frete> (desativado)", menu);
            // The device id is the one that the phone's platform project gives (the host's: this machine's id).
            string id = System.IO.File.Exists("/etc/machine-id") ? Guid.Parse(System.IO.File.ReadAllText("/etc/machine-id").Trim()).ToString("D") : "";
            Assert.Contains(Ambiente.Servidor.Registos, r => r.StartsWith("Início KM 120500 em 41.15,-8.61 pelo " + id));

            Assert.Equal("Dados registrados com sucesso", Registar(telefone, "<Fim dia>"));
            menu = telefone.EsperarEcra("<Fim dia> (desativado)");
            Assert.DoesNotContain("<Início dia> (desativado)", menu);
        }

        [Fact]
        public void InicioRecusaFormularioIncompletoESemGps()
        {
            var telefone = Ambiente.Entrar();
            telefone.TocarOk("<Início dia>");
            telefone.EsperarEcra("Está tudo bem?");
            telefone.TocarOk("<OK>");
            var alerta = telefone.EsperarAlerta();
            Assert.StartsWith("Selecione Sim ou Não", alerta.Mensagem);
            alerta.Responder(false);

            PreencherDia(telefone);
            telefone.TocarOk("Km:", "");
            telefone.TocarOk("<OK>");
            telefone.ResponderAlerta("Preencha os campos");

            // With QUABELIO_GPS unset the app reports GPS off; Ambiente.Abrir sets it again for
            // the next test.
            Environment.SetEnvironmentVariable("QUABELIO_GPS", null);
            telefone.TocarOk("Km:", "120500");
            telefone.TocarOk("<OK>");
            alerta = telefone.EsperarAlerta();
            Assert.StartsWith("O GPS está desligado", alerta.Mensagem);
            alerta.Responder(false);
        }

        [Fact]
        public void FimSemDiaAbertoMostraARespostaDoServidor()
        {
            var telefone = Ambiente.Entrar();
            // Fim is made the main page on the app's queue, as the menu keeps Fim dia disabled
            // while no day is open; this reaches the server's refusal directly.
            telefone.Fila.Invocar(() => telefone.App.MainPage = new Fim());
            telefone.EsperarEcra("Está tudo bem?");
            PreencherDia(telefone);
            telefone.TocarOk("<OK>");
            telefone.ResponderAlerta("Não existe um dia iniciado.");
        }

        static bool Confirma(string resposta, out string mensagem)
        {
            // RespostaConfirmaSucesso is private and static with an out parameter; Invoke writes
            // the out value back into the argument array, so argumentos[1] holds the message after
            // the call.
            var metodo = typeof(Inicio).GetMethod("RespostaConfirmaSucesso", BindingFlags.NonPublic | BindingFlags.Static);
            var argumentos = new object[] { XDocument.Parse(resposta), null };
            bool confirmado = (bool)metodo.Invoke(null, argumentos);
            mensagem = (string)argumentos[1];
            return confirmado;
        }

        [Fact]
        public void RespostaConfirmaSucessoLeFalhasErrosEConfirmacoes()
        {
            // In order: a fault gives its faultstring; Erro with Mensagem gives the Mensagem; Erro
            // 0 with Sucesso true confirms; a negative Success gives a fixed message; Status gives
            // its text; an empty MobResult confirms; anything else gives the generic unconfirmed
            // message.
            Assert.False(Confirma("<Envelope><Body><Fault><faultstring>Sessão inválida</faultstring></Fault></Body></Envelope>", out var mensagem));
            Assert.Equal("Sessão inválida", mensagem);

            Assert.False(Confirma("<r><Erro>Sem viatura</Erro><Mensagem>Viatura desconhecida</Mensagem></r>", out mensagem));
            Assert.Equal("Viatura desconhecida", mensagem);

            Assert.True(Confirma("<r><Erro>0</Erro><Sucesso>true</Sucesso></r>", out _));

            Assert.False(Confirma("<r><Success>no</Success></r>", out mensagem));
            Assert.Equal("O servidor informou que o início do dia não foi registrado.", mensagem);

            Assert.False(Confirma("<r><Status>Falha ao gravar</Status></r>", out mensagem));
            Assert.Equal("Falha ao gravar", mensagem);

            Assert.True(Confirma("<MobResponse><MobResult></MobResult></MobResponse>", out _));

            Assert.False(Confirma("<r><Outra/></r>", out mensagem));
            Assert.Equal("O servidor respondeu, mas não confirmou o registro do início do dia.", mensagem);
        }
    }
}
