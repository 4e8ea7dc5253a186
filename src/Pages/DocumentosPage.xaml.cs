/*
 * Menu page whose buttons lead elsewhere: two handlers push a new page onto the current navigation
 * stack, and the back handler replaces the app's root page instead.
 */
using QuabeLio.Views;
using QuabeLio.Views.Pages;
using System;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace QuabeLio.Pages
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class DocumentosPage : ContentPage
    {
        public DocumentosPage()
        {
            InitializeComponent();
        }

        private async void OnOutrosClicked(object sender, EventArgs e)
        {
            await Navigation.PushAsync(new OutrosDocumentosPage());
        }

        private async void OnSalariosClicked(object sender, EventArgs e)
        {
            // VAI PARA A LISTA DE ANOS
            await Navigation.PushAsync(new SalariosAnosPage());
        }

        private void OnVoltarClicked(object sender, EventArgs e)
        {
            // Replacing MainPage drops the whole navigation stack instead of popping it, so pages
            // pushed from here are no longer reachable.
            Application.Current.MainPage = new Principal();
        }
    }
}
