namespace QuabeLio.Views.Pages
{
    // The end of the day sends Inicio's form with Accao F.
    public class Fim : Inicio
    {
        public Fim()
        {
            Global.Accao = "F";
            tituloLabel.Text = "Fim";
        }
    }
}
