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
            Application.Current.Properties["DataCollectionConsent"] = true;

            Application.Current.MainPage = new Login();
        }

        private async void DeclineButton_Clicked(object sender, EventArgs e)
        {
            await DisplayAlert("Recusado", "É preciso aceitar os termos", "OK");
            // Simplesmente feche o aplicativo se o usuário recusar

            Process currentProcess = Process.GetCurrentProcess();

            // Encerrar o processo atual para fechar o app
            currentProcess.Kill();


        }
       

        private async void AbrirLinkTapped(object sender, EventArgs e)
        {
              try
                {
                    uri = new Uri("https://www.norsalia.example/Contrato.html");


                await Browser.OpenAsync(uri, BrowserLaunchMode.SystemPreferred);
                }
                catch (Exception v)
                {
                  await DisplayAlert("Erro  Contrato: ", v.Message, "Ok");
                }
        }



    }
}
