/*
 * Shows a PDF from a URL in a WebView through the Google Docs embedded viewer, with buttons to go
 * back or open the raw URL externally. The constructor sets the viewer source and hides the
 * loading indicator once the WebView navigates.
 */
using System;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace QuabeLio.Views.Pages
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class PdfPage : ContentPage
    {
        private readonly string _url;

        public PdfPage(string url)
        {
            InitializeComponent();
            _url = url;

            // 🔒 Proteção: se a URL não for válida, exibe aviso
            if (string.IsNullOrEmpty(url))
            {
                // Returning here skips setting the source and attaching the Navigated handler.
                DisplayAlert("Erro", "URL inválida", "OK");
                return;
            }

            // Google Docs viewer para PDFs
            try
            {
                // Escaping keeps the PDF URL as one query value, so an "&" inside it does not
                // split the viewer's query.
                webView.Source = "https://docs.google.com/gview?embedded=true&url=" + Uri.EscapeDataString(url);
            }
            catch (Exception)
            {
                // Caso o WebView não abra, abre no navegador externo
                Device.BeginInvokeOnMainThread(async () =>
                {
                    await Launcher.OpenAsync(url);
                });
            }

            // Esconde loading quando carregar
            webView.Navigated += (s, e) =>
            {
                loading.IsVisible = false;
                loading.IsRunning = false;
            };
        }

        private async void OnVoltarClicked(object sender, EventArgs e)
        {
            await Navigation.PopAsync();
        }

        private async void OnDownloadClicked(object sender, EventArgs e)
        {
            try
            {
                // Opens the original PDF URL, not the viewer URL, so the device chooses the
                // handling app.
                await Launcher.OpenAsync(_url);
            }
            catch
            {
                await DisplayAlert("Erro", "Não foi possível abrir o PDF", "OK");
            }
        }
    }
}
