/*
 * Lets the user write a testimony note for one occurrence and send it to a SOAP service, returning
 * to the occurrence list on success. The occurrence id given to the constructor is kept in a field
 * and placed in the envelope that EnviarTestemunho builds, and the send handler awaits that call's
 * result to choose which alert to show.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Security;
using System.Threading.Tasks;
using System.Xml;
using System.Xml.Linq;
using Xamarin.Forms;

namespace QuabeLio.Views.Pages
{
    public partial class TestemunhosPage : ContentPage
    {
        private int ocorrenciaId;

        public TestemunhosPage(int ocorrencia)
        {
            InitializeComponent();
            ocorrenciaId = ocorrencia;
        }

        private void OnVoltarClicked(object sender, EventArgs e)
        {
            Application.Current.MainPage = new OcorrenciasListaPage();
        }

        private async void OnEnviarClicked(object sender, EventArgs e)
        {
            string nota = notaEditor.Text;

            // An empty or whitespace-only note stops here, before any request is built.
            if (string.IsNullOrWhiteSpace(nota))
            {
                await DisplayAlert("Erro", "Digite o testemunho.", "OK");
                return;
            }

            bool sucesso = await EnviarTestemunho(nota);

            if (sucesso)
            {
                await DisplayAlert("Sucesso", "Testemunho enviado.", "OK");
                // This replaces the whole MainPage rather than pushing a page, so no back stack is
                // kept.
                Application.Current.MainPage = new OcorrenciasListaPage();
            }
            else
            {
                await DisplayAlert("Erro", "Não foi possível enviar.", "OK");
            }
        }

        private async Task<bool> EnviarTestemunho(string nota)
        {
            try
            {
                // Only the note is escaped, so characters such as < or & in user text don't break
                // the XML; the session, company and user values go in unescaped.
                XmlDocument soapEnvelopeXml = Sopa.CreateSoapEnvelope(Sopa.Envelope($@"
        <Mob xmlns='http://api.service.example/'>
          <Session>{Global.Sessao}</Session>
          <job>
            <xml ComId='{Sopa.Guido()}'>
              <Action>Set.Occurence.User</Action>
              <Empresa>{Global.Empresa}</Empresa>
              <Sessao>{Global.Sessao}</Sessao>
              <Utilizador>{Global.Utilizador}</Utilizador>
              <Ocorrencia>{ocorrenciaId}</Ocorrencia>
              <Nota>{SecurityElement.Escape(nota)}</Nota>
            </xml>
          </job>
        </Mob>"));

                HttpWebRequest webRequest = Sopa.CreateWebRequestPOST(Global.url, "http://api.service.example/Mob");
                Sopa.InsertSoapEnvelopeIntoWebRequest(soapEnvelopeXml, webRequest);

                using (WebResponse serviceRes = await webRequest.GetResponseAsync())
                using (StreamReader rd = new StreamReader(serviceRes.GetResponseStream()))
                {
                    XDocument resposta = XDocument.Parse(await rd.ReadToEndAsync());
                    // The first Result element must read "OK"; a reply with no Result element also
                    // counts as success through the "OK" default, while <Result>ERR</Result> gives
                    // false.
                    return (resposta.Descendants("Result").FirstOrDefault()?.Value ?? "OK") == "OK";
                }
            }
            catch (Exception)
            {
                // Network errors, error statuses thrown by GetResponseAsync and unparsable replies
                // all end here as a plain failure.
                return false;
            }
        }
    }
}
