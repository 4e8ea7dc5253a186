/*
 * Loads the salary documents for the year and month passed to the constructor, shows them in a
 * list, and opens a tapped document's URL in a PDF page. Loading runs each time the page appears,
 * with an alert when the list is empty or the fetch throws.
 */
using System;
using System.Linq;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using QuabeLio.Models;
using QuabeLio.Services;
using QuabeLio.Views.Pages;

namespace QuabeLio.Views.Pages
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class SalariosPage : ContentPage
    {
        private readonly string _ano;
        private readonly string _mes;
        private readonly DocumentosService _service = new DocumentosService();

        public SalariosPage(string ano, string mes)
        {
            InitializeComponent();
            _ano = ano;
            _mes = mes;
        }

        protected override async void OnAppearing()
        {
            base.OnAppearing();

            try
            {
                // This runs on every appearance, including the return from the PDF page, so the
                // list is fetched again each time.
                var documentos = await _service.BuscarSalarios(_ano, _mes);
                listaSalarios.ItemsSource = documentos;

                if (documentos.Count == 0)
                {
                    await DisplayAlert("Aviso", "Não existem documentos para este mês", "OK");
                }
            }
            catch (Exception)
            {
                await DisplayAlert("Erro", "Não foi possível carregar os documentos", "OK");
            }
        }

        private async void OnVoltarClicked(object sender, EventArgs e)
        {
            await Navigation.PopAsync();
        }

        private async void OnSalarioSelecionado(object sender, SelectionChangedEventArgs e)
        {
            var documento = e.CurrentSelection.FirstOrDefault() as DocumentoModel;
            if (documento != null)
            {
                // Desseleciona o item
                ((CollectionView)sender).SelectedItem = null;

                // A document with no URL is still deselected but opens nothing.
                if (!string.IsNullOrEmpty(documento.Url))
                {
                    await Navigation.PushAsync(new PdfPage(documento.Url));
                }
            }
        }
    }
}
