/*
 * Shows the twelve months of the year passed in, and opening a month pushes SalariosPage with that
 * year and the month's two-digit code. The XAML list raises OnMesSelecionado when a month is
 * picked, and a back action calls OnVoltarClicked to pop this page.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace QuabeLio.Views.Pages
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class SalariosMesesPage : ContentPage
    {
        /// <summary>
        /// Kept only to be forwarded with the chosen month to SalariosPage.
        /// </summary>
        private readonly string _ano;

        public SalariosMesesPage(string ano)
        {
            InitializeComponent();
            _ano = ano;

            // Codes are zero-padded strings, "01" to "12", and are passed on unchanged.
            var meses = new List<MesModel>
            {
                new MesModel("01", "Janeiro"),
                new MesModel("02", "Fevereiro"),
                new MesModel("03", "Março"),
                new MesModel("04", "Abril"),
                new MesModel("05", "Maio"),
                new MesModel("06", "Junho"),
                new MesModel("07", "Julho"),
                new MesModel("08", "Agosto"),
                new MesModel("09", "Setembro"),
                new MesModel("10", "Outubro"),
                new MesModel("11", "Novembro"),
                new MesModel("12", "Dezembro")
            };

            listaMeses.ItemsSource = meses;
        }

        private async void OnMesSelecionado(object sender, SelectionChangedEventArgs e)
        {
            var mes = e.CurrentSelection.FirstOrDefault() as MesModel;
            // Clearing the selection next fires this handler again with an empty selection, so the
            // null check ends that second call. Clearing lets the same month be tapped again.
            if (mes != null)
            {
                ((CollectionView)sender).SelectedItem = null;
                await Navigation.PushAsync(new SalariosPage(_ano, mes.Codigo));
            }
        }

        private async void OnVoltarClicked(object sender, EventArgs e)
        {
            await Navigation.PopAsync();
        }
    }

    /// <summary>
    /// Pairs the code sent on with the month name.
    /// </summary>
    public class MesModel
    {
        public string Codigo { get; set; }
        public string Nome { get; set; }

        public MesModel(string codigo, string nome)
        {
            Codigo = codigo;
            Nome = nome;
        }
    }
}
