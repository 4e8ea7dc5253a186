/*
 * Document entry with a name and a URL, where Data and Observacoes default to empty strings.
 */
namespace QuabeLio.Models
{
    public class DocumentoModel
    {
        public string Nome { get; set; }
        public string Url { get; set; }
        public string Data { get; set; } = "";
        public string Observacoes { get; set; } = "";
    }
}
