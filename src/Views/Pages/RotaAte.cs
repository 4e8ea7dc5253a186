using System;
using System.Linq;
using Xamarin.Forms;
using Xamarin.Forms.Maps;

namespace QuabeLio.Views.Pages
{
    // The map of the route to the destination through the stops that Principal looks up, in the
    // route's order, before it opens; each stop gets its pin.
    public class RotaAte : Mapa
    {
        public RotaAte()
        {
            Device.StartTimer(TimeSpan.FromSeconds(1), () =>
            {
                foreach (var paragem in Global.locationwp2.Skip(Global.locationwp.Count).ToList())
                {
                    Global.locationwp.Add(paragem);
                    myMap.Pins.Add(new Pin { Label = "Paragem " + Global.locationwp.Count, Position = new Position(paragem.Latitude, paragem.Longitude) });
                }
                return Application.Current.MainPage == this;
            });
        }

        protected override void VoltarButton_Clicked(object sender, EventArgs e)
        {
            Application.Current.MainPage = new Principal();
        }
    }
}
