/*
 * Lists documents from DocumentosService, reloading them each time the page appears and alerting
 * when the list is empty or loading fails; choosing a document with a non-empty Url pushes a
 * PdfPage for it, and the back button pops this page.
 */
using System;
using System.Linq;
using Xamarin.Forms;
using QuabeLio.Models;
using QuabeLio.Services;
using QuabeLio.Views.Pages;

namespace QuabeLio.Pages
{
    public partial class OutrosDocumentosPage : ContentPage
    {
        private readonly DocumentosService _service = new DocumentosService();

        public OutrosDocumentosPage()
        {
            InitializeComponent();
        }

        protected override async void OnAppearing()
        {
            base.OnAppearing();

            try
            {
                var docs = await _service.BuscarOutrosDocumentos();
                listaDocumentos.ItemsSource = docs;

                if (docs.Count == 0)
                    await DisplayAlert("Aviso", "Não existem documentos disponíveis", "OK");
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

        private async void OnDocumentoSelecionado(object sender, SelectionChangedEventArgs e)
        {
            var documento = e.CurrentSelection.FirstOrDefault() as DocumentoModel;

            // Selection is cleared first so the same document can be picked again; clearing raises
            // this handler again with an empty selection, which this null check skips.
            if (documento != null)
            {
                ((CollectionView)sender).SelectedItem = null;

                // A document without a Url is deselected but opens nothing.
                if (!string.IsNullOrEmpty(documento.Url))
                {
                    await Navigation.PushAsync(new PdfPage(documento.Url));
                }
            }
        }
    }
}
