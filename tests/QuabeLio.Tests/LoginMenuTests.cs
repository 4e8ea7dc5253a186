/*
 * Checks login and the main menu: a good login fills Global and is remembered on the next launch,
 * bad input gives alerts, the menu enables buttons by the day's state, and the side menu opens the
 * terms.
 */
using Xunit;

namespace QuabeLio.Tests
{
    public class LoginMenuTests
    {
        [Fact]
        public void LoginAbreOMenuEGuardaOUtilizador()
        {
            var telefone = Ambiente.Entrar();
            var menu = telefone.EsperarEcra("Móvel: 91234");
            Assert.Contains("Matrícula: AA-12-BC", menu);
            // The user and taxpayer numbers come from the server's login reply and stay in Global.
            Assert.Equal("17", Global.Utilizador);
            Assert.Equal("501234567", Global.Contribuinte);

            // Relaunching on the same phone brings the login back with the Utilizador field
            // already holding joao.
            telefone.Abrir();
            telefone.TocarOk("<Sim>");
            telefone.EsperarEcra("Utilizador: joao_");
        }

        [Fact]
        public void LoginRecusaCamposVaziosESenhaErrada()
        {
            var telefone = Ambiente.Abrir();
            telefone.TocarOk("<Sim>");
            telefone.EsperarEcra("===== Login");
            telefone.TocarOk("<Entrar>");
            telefone.ResponderAlerta("Preencha os campos");

            telefone.TocarOk("Utilizador:", "joao");
            telefone.TocarOk("Senha:", "errada");
            telefone.TocarOk("<Entrar>");
            telefone.ResponderAlerta("Utilizador ou senha inválidos");
            telefone.EsperarEcra("===== Login");
        }

        [Fact]
        public void MenuSemDiaAbertoSoPermiteIniciar()
        {
            var menu = Ambiente.Entrar().EsperarEcra("<Início dia>");
            Assert.DoesNotContain("<Início dia> (desativado)", menu);
            Assert.Contains("<Frete> (desativado)", menu);
            Assert.Contains("<Câmera> (desativado)", menu);
            Assert.Contains("<Combustível> (desativado)", menu);
            Assert.Contains("<Fim dia> (desativado)", menu);
            Assert.DoesNotContain("<Histórico> (desativado)", menu);
        }

        [Fact]
        public void JornadaDeMaisDe16HorasBloqueiaTudoMenosOFim()
        {
            // maria's open day has run past 16 hours, so only Fim dia stays enabled.
            var menu = Ambiente.Entrar("maria", "abcd").EsperarEcra("A sua jornada ultrapassou 16 horas");
            Assert.Contains("<Início dia> (desativado)", menu);
            Assert.Contains("<Frete> (desativado)", menu);
            Assert.Contains("<Documentos> (desativado)", menu);
            Assert.DoesNotContain("<Fim dia> (desativado)", menu);
        }

        [Fact]
        public void MenuLateralAbreOsTermos()
        {
            var telefone = Ambiente.Entrar();
            telefone.Menu();
            telefone.EsperarEcra("<Termos de uso>");
            // Consola captures what the tap prints, so the opened browser address can be checked.
            var saida = Ambiente.Consola(() => telefone.TocarOk("<Termos de uso>"));
            Assert.Contains("[navegador] https://www.norsalia.com/Contrato.html", saida);
        }
    }
}
