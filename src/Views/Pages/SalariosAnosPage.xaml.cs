/*
 * Shows the years from 2026 to the current year as strings, newest first, and pushes a
 * SalariosMesesPage for the tapped year; the back handler pops this page.
 */
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using System.Collections.Generic;
using System.Linq;
using System;

namespace QuabeLio.Views.Pages
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class SalariosAnosPage : ContentPage
    {
        public SalariosAnosPage()
        {
            InitializeComponent();
            
            // Gerar anos de 2026 até o ano atual
            var listaAnos = new List<string>();
            int anoAtual = DateTime.Now.Year;
            int anoInicio = 2026;
            
            // Clamping keeps the list non-empty: a device clock before 2026 still shows the single
            // entry "2026".
            if (anoAtual < anoInicio) anoAtual = anoInicio;

            for (int ano = anoInicio; ano <= anoAtual; ano++)
            {
                listaAnos.Add(ano.ToString());
            }
            
            // Ordenar do mais recente para o mais antigo
            listaAnos.Reverse();
            
            // The local list shadows the XAML control of the same name, so "this." is needed to
            // reach the control.
            this.listaAnos.ItemsSource = listaAnos;
        }

        async void OnVoltarClicked(object sender, EventArgs e)
        {
            await Navigation.PopAsync();
        }

        async void OnAnoSelecionado(object sender, SelectionChangedEventArgs e)
        {
            var ano = e.CurrentSelection.FirstOrDefault() as string;
            if (ano != null)
            {
                ((CollectionView)sender).SelectedItem = null;
                await Navigation.PushAsync(new SalariosMesesPage(ano));
            }
        }
    }
}
