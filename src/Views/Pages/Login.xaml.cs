/*
 * Signs the user in: it sends the typed name and password as a Login job and, on success, stores
 * the session, user, company, entity and taxpayer values in Global, where every later job reads
 * them. Only the user name is kept in the local database, under Id 1, and it is filled in again
 * when the page next appears.
 */
using QuabeLio.Models;
using System;
using System.Security;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace QuabeLio.Views.Pages
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class Login : ContentPage
    {
        public Login()
        {
            InitializeComponent();
        }

        protected override async void OnAppearing()
        {
            base.OnAppearing();
            LoginModel guardado = await App.Database.GetUserAsync();
            // Only an empty field is filled in, so a name the user typed before the page
            // reappeared is kept.
            if (guardado != null && string.IsNullOrEmpty(utilizadorEntry.Text))
            {
                utilizadorEntry.Text = guardado.UserName;
            }
        }

        private async void EntrarClicked(object sender, EventArgs e)
        {
            string utilizador = utilizadorEntry.Text;
            string senha = senhaEntry.Text;
            // The name needs a non-blank character, but the password only needs to be non-empty,
            // so a password made of spaces passes.
            if (string.IsNullOrWhiteSpace(utilizador) || string.IsNullOrEmpty(senha))
            {
                await DisplayAlert("Aviso", "Preencha os campos", "OK");
                return;
            }

            try
            {
                // The login job also goes through EnviarAsync, so it carries whatever session
                // Global holds at that moment; a null one is written as empty text.
                string resposta = await Sopa.EnviarAsync("Login", $"<Login>{SecurityElement.Escape(utilizador)}</Login><Senha>{SecurityElement.Escape(senha)}</Senha>");
                string sessao = Sopa.ExtrairValor(resposta, "<Sessao>(.*?)</Sessao>");
                // A missing Sessao tag is the only sign of failure that is checked. Any other tag
                // that is missing just stores NaoEncontrado in Global.
                if (sessao == Sopa.NaoEncontrado)
                {
                    await DisplayAlert("Login", "Utilizador ou senha inválidos", "OK");
                    return;
                }

                Global.Sessao = sessao;
                Global.Utilizador = Sopa.ExtrairValor(resposta, "<Utilizador>(.*?)</Utilizador>");
                Global.Empresa = Sopa.ExtrairValor(resposta, "<Empresa>(.*?)</Empresa>");
                Global.Entidade = Sopa.ExtrairValor(resposta, "<Entidade>(.*?)</Entidade>");
                Global.Contribuinte = Sopa.ExtrairValor(resposta, "<Contribuinte>(.*?)</Contribuinte>");
                await App.Database.SaveUserAsync(new LoginModel { Id = 1, Action = "Login", UserName = utilizador });
                Application.Current.MainPage = new Principal();
            }
            catch (Exception ex)
            {
                await DisplayAlert("Erro Login", ex.Message, "OK");
            }
        }
    }
}
