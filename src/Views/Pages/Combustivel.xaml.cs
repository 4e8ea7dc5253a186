/*
 * Records a refuelling: it reads kilometres and quantity from the form, takes the current GPS
 * position, and sends them with the vehicle from Global.Movel as a Trans.Combustivel job. Only an
 * answer whose Result is OK counts as success and goes back to Principal; any other answer leaves
 * the page open for another try.
 */
using QuabeLio.Models;
using System;
using System.Globalization;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace QuabeLio.Views.Pages
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class Combustivel : ContentPage
    {
        public Combustivel()
        {
            InitializeComponent();
        }

        private void VoltarClicked(object sender, EventArgs e)
        {
            Application.Current.MainPage = new Principal();
        }

        private static bool LerNumero(string texto, out decimal valor)
        {
            // Commas become points and the invariant culture is used, so "12,5" and "12.5" both
            // give 12.5. "1,234.5" becomes "1.234.5" and fails. Null text is treated as empty and
            // also fails.
            return decimal.TryParse((texto ?? "").Replace(",", "."), NumberStyles.Number, CultureInfo.InvariantCulture, out valor);
        }

        private async void EnviarDados(object sender, EventArgs e)
        {
            if (!LerNumero(kmEntry.Text, out decimal km) || !LerNumero(quantidadeEntry.Text, out decimal quantidade))
            {
                await DisplayAlert("Aviso", "Preencha os campos", "OK");
                return;
            }

            try
            {
                // Xamarin.Essentials can return null when no position is known; reading Latitude
                // then throws and the general catch shows the message.
                Location location = await Geolocation.GetLocationAsync();
                // A Utilizador that is not an integer leaves user at 0, and that 0 is still sent.
                int.TryParse(Global.Utilizador, out int user);
                var abastecimento = new CombustivelModel { KM = km, X = (decimal)location.Latitude, Y = (decimal)location.Longitude, Quantidade = quantidade, User = user };
                // FormattableString.Invariant prints the decimals with a point whatever the
                // phone's culture, e.g. 12.5 rather than 12,5.
                string resposta = await Sopa.EnviarAsync("Trans.Combustivel", FormattableString.Invariant(
                    $"<Movel>{Global.Movel}</Movel><KM>{abastecimento.KM}</KM><X>{abastecimento.X}</X><Y>{abastecimento.Y}</Y><Quantidade>{abastecimento.Quantidade}</Quantidade><User>{abastecimento.User}</User>"));
                if (Sopa.ExtrairValor(resposta, "<Result>(.*?)</Result>") != "OK")
                {
                    await DisplayAlert("Combustível", "O servidor não registrou o abastecimento.", "OK");
                    return;
                }

                await DisplayAlert("Aviso", "Dados registrados com sucesso", "OK");
                Application.Current.MainPage = new Principal();
            }
            catch (FeatureNotEnabledException)
            {
                // Essentials raises FeatureNotEnabledException when location services are off.
                // This clause has to come before the general Exception clause.
                await DisplayAlert("Localização", "O GPS está desligado. Ative a localização e tente novamente.", "OK");
            }
            catch (Exception ex)
            {
                await DisplayAlert("Erro Combustível", ex.Message, "OK");
            }
        }
    }
}
