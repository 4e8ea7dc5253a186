/*
 * Handles the consent page. Accepting records consent in the application properties and opens the
 * login page. Declining shows an alert and ends the process. Tapping the link opens the contract
 * page in the browser.
 */
using QuabeLio.Views.Pages;
using System;
using System.Diagnostics;
using Xamarin.Forms;
using Xamarin.Forms.Xaml; 
using Xamarin.Essentials;



namespace QuabeLio.Views.Pages
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class Uso_de_Localizacao : ContentPage
    {
        private Uri uri;
        public Uso_de_Localizacao()
        {
            InitializeComponent();
            


        }
        private void AcceptButton_Clicked(object sender, EventArgs e)
        {
            // The consent flag is set before the main page is replaced, so the login page and
            // later code can read it.
            Application.Current.Properties["DataCollectionConsent"] = true;

            Application.Current.MainPage = new Login();
        }

        private async void DeclineButton_Clicked(object sender, EventArgs e)
        {
            // Awaiting the alert lets the user see the message before the process is terminated.
            await DisplayAlert("Recusado", "É preciso aceitar os termos", "OK");
            // Simplesmente feche o aplicativo se o usuário recusar

            // Encerrar o processo atual para fechar o app
            Process.GetCurrentProcess().Kill();


        }
       

        private async void AbrirLinkTapped(object sender, EventArgs e)
        {
              try
                {
                    // The uri field is reassigned on each tap. A failure in Browser.OpenAsync is
                    // shown in an alert with the exception message, so it does not escape this
                    // async void handler.
                    uri = new Uri("https://www.norsalia.example/Contrato.html");


                await Browser.OpenAsync(uri, BrowserLaunchMode.SystemPreferred);
                }
                catch (Exception ex)
                {
                  await DisplayAlert("Erro  Contrato: ", ex.Message, "Ok");
                }
        }



    }
}
