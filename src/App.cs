using QuabeLio.Data;
using QuabeLio.Services;
using QuabeLio.Views.Pages;
using Xamarin.Essentials;
using Xamarin.Forms;

namespace QuabeLio
{
    public class App : Application
    {
        // The version of this build, which the update check compares with the versions list.
        public const string Versao = "4.1.13";

        static Database database;

        // The local database, opened on first use.
        public static Database Database => database ?? (database = new Database());

        public App()
        {
            MainPage = new Uso_de_Localizacao();
        }

        // Offers a newer version of the app, if the versions list has one.
        protected override async void OnStart()
        {
            AppVersionUpdate atualizacao = await AppVersionService.GetAvailableUpdateAsync(Versao);
            if (atualizacao != null &&
                await MainPage.DisplayAlert("Atualização", $"A versão {atualizacao.Version} está disponível. Deseja baixar?", "Sim", "Não"))
            {
                await Launcher.OpenAsync(atualizacao.Download);
            }
        }
    }
}
