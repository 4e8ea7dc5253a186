/*
 * Checks the freight, next freight, history, fuel and message screens against the server's seed
 * data, including what the freight screen leaves in Global and the records the server keeps for
 * fuel and messages.
 */
using System;
using Xunit;

namespace QuabeLio.Tests
{
    public class FreteTests
    {
        [Fact]
        public void FreteMostraOFreteAtualEGuardaOsDadosDoMapa()
        {
            var telefone = Ambiente.EntrarComDiaAberto();
            telefone.TocarOk("<Frete>");
            var ecra = telefone.EsperarEcra("OS 40512");
            Assert.Contains("Cerâmicas do Norte", ecra);
            Assert.Contains("Guia de transporte: GT 2026/881", ecra);
            // Opening the freight stores its order number and the origin and destination
            // coordinates in Global, as strings.
            Assert.Equal("40512", Global.Agenda);
            Assert.Equal(("41.14961", "-8.61099", "38.72225", "-9.13934"), (Global.x, Global.y, Global.x_, Global.y_));

            telefone.TocarOk("<Voltar>");
            telefone.EsperarEcra("Matrícula:");
        }

        [Fact]
        public void ProximoFreteMostraOSeguinteSemTrocarOAtual()
        {
            var telefone = Ambiente.Entrar();
            // Agenda is cleared first, so the final check proves the next-freight screen left it
            // untouched, whatever an earlier test stored.
            Global.Agenda = "";
            telefone.TocarOk("<Próximo Frete>");
            var ecra = telefone.EsperarEcra("OS 40527");
            Assert.Contains("Próximo Frete", ecra);
            Assert.Contains("Metalúrgica de Braga", ecra);
            Assert.DoesNotContain("<Mapa>", ecra);
            Assert.Equal("", Global.Agenda);
        }

        [Fact]
        public void SemFreteAvisa()
        {
            var telefone = Ambiente.Entrar("maria", "abcd");
            // The page is set directly on the app's queue because the menu keeps Frete disabled
            // for maria.
            telefone.Fila.Invocar(() => telefone.App.MainPage = new Views.Pages.Frete());
            telefone.ResponderAlerta("Não existe frete para este veículo");
        }

        [Fact]
        public void HistoricoListaOsFretesDoMotorista()
        {
            var telefone = Ambiente.Entrar();
            telefone.TocarOk("<Histórico>");
            var ecra = telefone.EsperarEcra("OS 40401");
            Assert.Contains("Destino: Fábrica Braga", ecra);
            Assert.Contains("OS 40388", ecra);
        }

        [Fact]
        public void CombustivelEnviaKmQuantidadeEPosicao()
        {
            var telefone = Ambiente.EntrarComDiaAberto();
            telefone.TocarOk("<Combustível>");
            telefone.EsperarEcra("Litros*");
            // Submitting with nothing filled must give the empty-fields alert first.
            telefone.TocarOk("<OK>");
            telefone.ResponderAlerta("Preencha os campos");

            telefone.TocarOk("Km:", "120600");
            // The comma decimal reaches the server as 85.5, as the record below shows.
            telefone.TocarOk("Quantidade:", "85,5");
            telefone.TocarOk("<OK>");
            telefone.ResponderAlerta("Dados registrados com sucesso");
            telefone.EsperarEcra("Matrícula:");
            Assert.Contains("Combustível 85.5 l, KM 120600, em 41.15,-8.61", Ambiente.Servidor.Registos);
        }

        [Fact]
        public void MensagemChegaAoEscritorio()
        {
            var telefone = Ambiente.Entrar();
            telefone.TocarOk("<Mensagem>");
            telefone.EsperarEcra("Escreva a mensagem");
            telefone.TocarOk("<Enviar>");
            telefone.ResponderAlerta("Escreva a mensagem.");

            // The angle brackets check that markup characters arrive unchanged in the record.
            telefone.TocarOk("Escreva a mensagem", "Atraso de 30 minutos <A1>");
            telefone.TocarOk("<Enviar>");
            telefone.ResponderAlerta("Mensagem enviada.");
            telefone.EsperarEcra("Matrícula:");
            Assert.Contains("Mensagem: Atraso de 30 minutos <A1>", Ambiente.Servidor.Registos);
        }
    }
}
