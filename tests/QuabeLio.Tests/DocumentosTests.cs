/*
 * Walks the documents menu. One test opens a listed PDF, checks that the viewer page wraps the
 * file address in an embedded viewer link and that downloading prints the plain address. The other
 * picks a year and then months on the payslips screen, including a month with nothing to show.
 */
using System;
using Xunit;

namespace QuabeLio.Tests
{
    public class DocumentosTests
    {
        [Fact]
        public void OutrosDocumentosAbreOPdfEDescarrega()
        {
            var telefone = Ambiente.Entrar();
            telefone.TocarOk("<Documentos>");
            telefone.TocarOk("<Outros Documentos>");
            var lista = telefone.EsperarEcra("Seguro da viatura");
            telefone.TocarOk("(escolher)");
            var pdf = telefone.EsperarEcra("Baixar PDF");
            string endereco = Ambiente.Servidor.Endereco + "/documentos/regulamento.pdf";
            // The file address is escaped with Uri.EscapeDataString before going in as the url
            // query value, so the text matches only if the app escapes it the same way.
            Assert.Contains("(página web: https://docs.google.com/gview?embedded=true&url=" + Uri.EscapeDataString(endereco) + ")", pdf);

            var saida = Ambiente.Consola(() => telefone.TocarOk("Baixar PDF"));
            Assert.Contains("[abrir] " + endereco, saida);

            telefone.TocarOk("VOLTAR");
            telefone.EsperarEcra("Regulamento interno");
        }

        [Fact]
        public void SalariosPorAnoEMesComOsNomesDoMes()
        {
            var telefone = Ambiente.Entrar();
            telefone.TocarOk("<Documentos>");
            telefone.TocarOk("<Salários>");
            telefone.EsperarEcra("Selecionar Ano");
            telefone.TocarOk("(escolher)");
            telefone.EsperarEcra("Selecionar Mês");
            var meses = telefone.Ecra().Split('\n');
            int novembro = Array.FindIndex(meses, l => l.Contains("Novembro"));
            // Each month's tap target is the line just above its name, so the index found for
            // Novembro minus one selects that month.
            telefone.TocarOk(meses[novembro - 1].Trim());
            var recibos = telefone.EsperarEcra("Salários");
            Assert.Contains("NOV 2026", telefone.EsperarEcra("NOV 2026"));
            Assert.DoesNotContain("Recibo de vencimento", recibos);

            telefone.TocarOk("← Voltar");
            telefone.EsperarEcra("Selecionar Mês");
            meses = telefone.Ecra().Split('\n');
            telefone.TocarOk(meses[Array.FindIndex(meses, l => l.Contains("Dezembro")) - 1].Trim());
            telefone.EsperarEcra("MAR 12 recibo");

            telefone.TocarOk("← Voltar");
            telefone.EsperarEcra("Selecionar Mês");
            telefone.TocarOk("(escolher)");
            telefone.ResponderAlerta("Não existem documentos para este mês");
        }
    }
}
