/*
 * Loads one freight for the vehicle and binds it to the form, with the action name given at
 * construction deciding which freight. Only the current freight (Trans.GetFrete) copies its agenda
 * and coordinates into Global and enables the map button, which opens Mapa on those values. A
 * subclass that passes another action shows the freight without touching Global.
 */
using System;
using System.Linq;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace QuabeLio.Views.Pages
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class Frete : ContentPage
    {
        private readonly string accao;

        // The vehicle's current freight: it becomes the one that Câmera and Mapa use.
        public Frete() : this("Trans.GetFrete")
        {
        }

        /// <summary>
        /// Protected so that a subclass can pass its own action, as Proximo does with
        /// Trans.GetProximoFrete.
        /// </summary>
        protected Frete(string accao)
        {
            InitializeComponent();
            this.accao = accao;
        }

        private bool EAtual => accao == "Trans.GetFrete";

        protected override async void OnAppearing()
        {
            base.OnAppearing();
            try
            {
                string resposta = await Sopa.EnviarAsync(accao, $"<Chave>{Global.ChaveFrete}</Chave><Movel>{Global.Movel}</Movel>");
                // Only the first Empresa row is used; an answer with no rows gives null and the
                // alert.
                Models.Frete frete = Sopa.Linhas<Models.Frete>(resposta).FirstOrDefault();
                if (frete == null)
                {
                    await DisplayAlert("Aviso", "Não existe frete para este veículo", "OK");
                    return;
                }

                dadosFrete.BindingContext = frete;
                if (EAtual)
                {
                    Global.Agenda = frete.Agenda;
                    // X, Y, X_ and Y_ are read from the raw answer as text, and a missing tag
                    // stores NaoEncontrado in Global rather than null.
                    Global.x = Sopa.ExtrairValor(resposta, "<X>(.*?)</X>");
                    Global.y = Sopa.ExtrairValor(resposta, "<Y>(.*?)</Y>");
                    Global.x_ = Sopa.ExtrairValor(resposta, "<X_>(.*?)</X_>");
                    Global.y_ = Sopa.ExtrairValor(resposta, "<Y_>(.*?)</Y_>");
                    // The button is enabled only after the four coordinates are in Global, so Mapa
                    // opens with the values from this call.
                    mapaButton.IsEnabled = true;
                }
            }
            catch (Exception ex)
            {
                await DisplayAlert("Erro Frete", ex.Message, "OK");
            }
        }

        private void VoltarClicked(object sender, EventArgs e)
        {
            Application.Current.MainPage = new Principal();
        }

        private void MapaClicked(object sender, EventArgs e)
        {
            Application.Current.MainPage = new Mapa();
        }
    }
}
