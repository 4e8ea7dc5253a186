/*
 * Drives a simulated phone through the incident screens. Each test signs in with Ambiente.Entrar,
 * taps controls by their visible text, waits for screen text or alerts, and then checks both the
 * screen and the lines the test server logged in Ambiente.Servidor.Registos.
 */
using QuabeLio.Views.Pages;
using Xunit;

namespace QuabeLio.Tests
{
    public class OcorrenciasTests
    {
        [Fact]
        public void TestemunhoDeUmaOcorrenciaDaLista()
        {
            var telefone = Ambiente.Entrar();
            telefone.TocarOk("<Ocorrências>");
            var lista = telefone.EsperarEcra("Nr: 301");
            Assert.Contains("Tipo: Avaria", lista);
            telefone.TocarOk("<Adicionar Testemunho>");
            telefone.EsperarEcra("Testemunho da Ocorrência");

            // With the box still empty, sending must raise the prompt alert rather than the
            // confirmation.
            telefone.TocarOk("<Enviar Testemunho>");
            telefone.ResponderAlerta("Digite o testemunho.");

            // The ampersand must reach the service intact, since the logged line below repeats the
            // text as typed.
            telefone.TocarOk("Escreva aqui o testemunho", "Vi o camião parado & sinalizado");
            telefone.TocarOk("<Enviar Testemunho>");
            telefone.ResponderAlerta("Testemunho enviado.");
            telefone.EsperarEcra("Nr: 301");
            Assert.Contains("Testemunho da ocorrência 301: Vi o camião parado & sinalizado", Ambiente.Servidor.Registos);

            // An incident that the service doesn't have: it refuses the note, and the driver is told.
            telefone.Fila.Invocar(() => telefone.App.MainPage = new TestemunhosPage(999));
            telefone.TocarOk("Escreva aqui o testemunho", "Outra nota");
            telefone.TocarOk("<Enviar Testemunho>");
            telefone.ResponderAlerta("Não foi possível enviar.");
        }

        [Fact]
        public void ListaNaoPrendeOEcraEAvisaSeORedeFalhar()
        {
            var telefone = Ambiente.Entrar();
            // The mute server takes the request on its port without answering, so the tap must
            // return while the list request is still pending, with the list page's own button
            // already shown.
            Ambiente.ServidorMudo(0, porta =>
            {
                Global.url = $"http://127.0.0.1:{porta}/Mob.asmx";
                Assert.Contains("<Nova Ocorrência>", telefone.TocarSemBloquear("<Ocorrências>"));
            });
            // The error alert is awaited only after the mute server's callback has ended.
            var alerta = telefone.EsperarAlerta();
            Assert.Equal("Erro Ocorrências", alerta.Titulo);
            alerta.Responder(false);
        }

        [Fact]
        public void NovaOcorrenciaEntraNaLista()
        {
            var telefone = Ambiente.Entrar();
            telefone.TocarOk("<Ocorrências>");
            telefone.EsperarEcra("Nr: 301");
            telefone.TocarOk("<Nova Ocorrência>");
            // Options are shown as index=label, and seeing one confirms that the pickers have been
            // filled.
            var ecra = telefone.EsperarEcra("1=Espanha");
            Assert.Contains("1=Avaria", ecra);
            Assert.Contains("1=GNR", ecra);
            Assert.Contains("1=Falha mecânica", ecra);

            // Each picker is found by the text of its current choice, and the second argument
            // selects the new label.
            telefone.TocarOk("0=Acidente", "Avaria");
            telefone.TocarOk("0=Nenhuma", "GNR");
            telefone.TocarOk("0=Mau tempo", "Falha mecânica");
            telefone.TocarOk("(texto)", "Travões sem pressão");
            telefone.TocarOk("<Salvar>");
            telefone.ResponderAlerta("Ocorrência salva com sucesso!");
            telefone.ResponderAlerta("Deseja adicionar uma foto para esta ocorrência?");

            // Once the photo question is answered, the list must show the new incident.
            var lista = telefone.EsperarEcra("Nr: 302");
            Assert.Contains("Observações: Travões sem pressão", lista);
            Assert.Contains("Ocorrência 302: AV, PT, GNR, MC", Ambiente.Servidor.Registos);
        }
    }
}
