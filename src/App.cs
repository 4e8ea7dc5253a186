using QuabeLio.Data;
using QuabeLio.Views.Pages;
using Xamarin.Forms;

namespace QuabeLio
{
    public class App : Application
    {
        static Database database;

        // The local database, opened on first use.
        public static Database Database => database ?? (database = new Database());

        public App()
        {
            MainPage = new Uso_de_Localizacao();
        }
    }
}
