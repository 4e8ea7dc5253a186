/*
 * Sends a free-text message for the vehicle in Global.Movel as a Trans.Mensagem job. The text is
 * escaped before it goes into the XML. Only a Result of OK goes back to Principal; otherwise the
 * text stays in the editor for another try.
 */
using System;
using System.Security;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace QuabeLio.Views.Pages
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class Mensagem : ContentPage
    {
        public Mensagem()
        {
            InitializeComponent();
        }

        private void VoltarClicked(object sender, EventArgs e)
        {
            Application.Current.MainPage = new Principal();
        }

        private async void EnviarClicked(object sender, EventArgs e)
        {
            string mensagem = mensagemEditor.Text;
            // Empty or whitespace-only text is refused before any request is made.
            if (string.IsNullOrWhiteSpace(mensagem))
            {
                await DisplayAlert("Aviso", "Escreva a mensagem.", "OK");
                return;
            }

            try
            {
                // Escape turns <, >, &, quotes and apostrophes into entities, so "a<b" goes into
                // the envelope as "a&lt;b" and LoadXml accepts it.
                string resposta = await Sopa.EnviarAsync("Trans.Mensagem", $"<Movel>{Global.Movel}</Movel><Mensagem>{SecurityElement.Escape(mensagem)}</Mensagem>");
                if (Sopa.ExtrairValor(resposta, "<Result>(.*?)</Result>") != "OK")
                {
                    await DisplayAlert("Mensagem", "Não foi possível enviar.", "OK");
                    return;
                }

                await DisplayAlert("Sucesso", "Mensagem enviada.", "OK");
                Application.Current.MainPage = new Principal();
            }
            catch (Exception ex)
            {
                await DisplayAlert("Erro Mensagem", ex.Message, "OK");
            }
        }
    }
}
