namespace QuabeLio.Views.Pages
{
    // The vehicle's next freight, shown as Frete shows the current one.
    public class Proximo : Frete
    {
        public Proximo() : base("Trans.GetProximoFrete")
        {
            tituloLabel.Text = "Próximo Frete";
            mapaButton.IsVisible = false;
        }
    }
}
