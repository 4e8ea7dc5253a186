/*
 * Lists the user's past freights: on each appearance it sends Trans.GetHistorico with
 * Global.Utilizador and binds the Empresa rows of the answer, as Historico2 objects, to the list.
 */
using QuabeLio.Models;
using System;
using System.Collections.Generic;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace QuabeLio.Views.Pages
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class Historico : ContentPage
    {
        public Historico()
        {
            InitializeComponent();
        }

        protected override async void OnAppearing()
        {
            base.OnAppearing();
            try
            {
                string resposta = await Sopa.EnviarAsync("Trans.GetHistorico", $"<UserID>{Global.Utilizador}</UserID>");
                List<Historico2> fretes = Sopa.Linhas<Historico2>(resposta);
                // The list is bound even when it is empty, so the alert shows over an empty list
                // instead of over rows from an earlier load.
                listaHistorico.ItemsSource = fretes;
                if (fretes.Count == 0)
                {
                    await DisplayAlert("Aviso", "Não existem fretes no histórico", "OK");
                }
            }
            catch (Exception ex)
            {
                await DisplayAlert("Erro Histórico", ex.Message, "OK");
            }
        }

        private void VoltarClicked(object sender, EventArgs e)
        {
            Application.Current.MainPage = new Principal();
        }
    }
}
