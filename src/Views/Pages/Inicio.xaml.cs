/*
 * Collects a start-of-day vehicle check (vehicle, odometer reading, four yes/no items and notes),
 * sends it with the device's GPS position as a SOAP request, and decides from the XML reply
 * whether the server accepted it. The checkbox handlers keep each item's two flags from both being
 * set. EnviarDados turns the flags into "1" or "0", validates, and calls SalvarDadosSOAP.
 * SalvarDadosSOAP builds and posts the envelope from Global session values, then passes the parsed
 * reply to RespostaConfirmaSucesso, a chain of case-insensitive element lookups and keyword tests.
 * On confirmed success the main page becomes Principal; every failure shows an alert and yields
 * false.
 */
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using System;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using System.Xml;
using System.Xml.Linq;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Security;

namespace QuabeLio.Views.Pages
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class Inicio : ContentPage
    {
        /// <summary>
        /// Each item has a Sim and a Nao flag. The handlers below keep at most one of each pair
        /// true, and both false means the item is unanswered.
        /// </summary>
        bool aguaSim = false;
        bool aguaNao = false;
        bool gasoleoSim = false;
        bool gasoleoNao = false;
        bool bateriaSim = false;
        bool bateriaNao = false;
        bool pneuSim = false;
        bool pneuNao = false;

        public Inicio()
        {
            InitializeComponent();

            VoltarButton.Clicked += VoltarButton_Clicked;

            // Accao is read back from Global when the envelope is built, so it is set here before
            // any send.
            Global.Accao = "I";
        }
        
        private void RadioTudoBem_CheckedChanged(object sender, CheckedChangedEventArgs e)
        {
            
        }

        private void VoltarButton_Clicked(object sender, EventArgs e)
        {
            // Replacing MainPage discards this page along with anything typed but not sent.
            Application.Current.MainPage = new Principal();
        }

        private async Task<bool> SalvarDadosSOAP(string movel, string km, string reboque, string agua, string gasoleo, string bateria, string pneu, string observacoes)
        {
            try
            {
                // A null location means no fix. Missing permission, disabled GPS and unsupported
                // hardware arrive instead as the Essentials exceptions caught below.
                var location = await Xamarin.Essentials.Geolocation.GetLocationAsync();
                if (location == null)
                {
                    await DisplayAlert("Localização", "Não foi possível obter a localização. Ative o GPS e tente novamente.", "OK");
                    return false;
                }

                // Invariant culture keeps a dot as the decimal separator on every device locale,
                // e.g. 38.7 and never "38,7".
                string latitude = location.Latitude.ToString(System.Globalization.CultureInfo.InvariantCulture);
                string longitude = location.Longitude.ToString(System.Globalization.CultureInfo.InvariantCulture);
                string celularId = await QuabeLio.Services.DeviceIdentityService.GetDeviceIdAsync();

                // Only these three free-text values are escaped (&, <, >, quotes become entities).
                // The check values are fixed "1"/"0" strings and reboque is empty.
                movel = SecurityElement.Escape(movel);
                km = SecurityElement.Escape(km);
                observacoes = SecurityElement.Escape(observacoes);

                // X is filled from latitude and Y from longitude. The session appears both in Mob
                // and inside the job xml.
                string envelope = Sopa.Envelope($@"<Mob xmlns='http://api.mobile-service.example/'><Session>{Global.Sessao}</Session><job><xml ComId='{Sopa.Guido()}'><Action>Trans.Begin</Action><Version>1.0</Version><Query>Debit</Query><Empresa>{Global.Empresa}</Empresa><Session>{Global.Sessao}</Session><VatNumber>{Global.Contribuinte}</VatNumber><KM>{km}</KM><X>{latitude}</X><Y>{longitude}</Y><Movel>{movel}</Movel><Reboque>{reboque}</Reboque><Agua>{agua}</Agua><Gasoleo>{gasoleo}</Gasoleo><Bateria>{bateria}</Bateria><Pneu>{pneu}</Pneu><Observacoes>{observacoes}</Observacoes><User>{Global.Utilizador}</User><Accao>{Global.Accao}</Accao><Contribuinte>{Global.Contribuinte}</Contribuinte><CelularId>{celularId}</CelularId></xml></job></Mob>");

                XmlDocument soapEnvelopeXml = Sopa.CreateSoapEnvelope(envelope);

                HttpWebRequest webRequest = Sopa.CreateWebRequestPOST(Global.url, "http://api.mobile-service.example/Mob");
                // The request body must be written and its stream closed before GetResponseAsync
                // is awaited.
                using (Stream stream = await webRequest.GetRequestStreamAsync())
                {
                    soapEnvelopeXml.Save(stream);
                }
                using (WebResponse resposta = await webRequest.GetResponseAsync())
                {
                    using (StreamReader rd = new StreamReader(resposta.GetResponseStream()))
                    {
                        string soapResult = await rd.ReadToEndAsync();

                        // A reply that is not XML makes Parse throw, which ends in the general
                        // catch below.
                        XDocument documento = XDocument.Parse(soapResult);
                        bool confirmado = RespostaConfirmaSucesso(documento, out string mensagemResposta);
                        var httpResponse = resposta as HttpWebResponse;
                        // Success needs both HTTP 200 and a confirming reply. If the response is
                        // not an HttpWebResponse, the null-conditional comparison is false.
                        if (httpResponse?.StatusCode == HttpStatusCode.OK && confirmado)
                        {
                            await DisplayAlert("Aviso", "Dados registrados com sucesso", "OK");
                            Application.Current.MainPage = new Principal();
                            return true;
                        }

                        await DisplayAlert("Início do dia", mensagemResposta, "OK");
                        return false;
                    }
                }
            }
            catch (Xamarin.Essentials.PermissionException)
            {
                await DisplayAlert("Localização", "A permissão de localização é necessária para iniciar o dia.", "OK");
                return false;
            }
            catch (Xamarin.Essentials.FeatureNotEnabledException)
            {
                await DisplayAlert("Localização", "O GPS está desligado. Ative a localização e tente novamente.", "OK");
                return false;
            }
            catch (Xamarin.Essentials.FeatureNotSupportedException)
            {
                await DisplayAlert("Localização", "A localização não está disponível neste dispositivo.", "OK");
                return false;
            }
            catch (WebException webEx)
            {
                // Error statuses such as a SOAP fault returned with HTTP 500 surface as
                // WebException with the body attached. Its faultstring or message is preferred
                // over the exception text, and the raw exception is logged only when no body could
                // be read.
                string respostaErro = await LerRespostaErroAsync(webEx.Response);
                string mensagem = ObterMensagemErro(respostaErro, webEx.Message);
                if (string.IsNullOrWhiteSpace(respostaErro))
                {
                    Debug.WriteLine(webEx);
                }
                await DisplayAlert("Erro Início", mensagem, "OK");
                return false;
            }
            catch (Exception ex)
            {
                Debug.WriteLine(ex);
                await DisplayAlert("Erro Início", ex.Message, "OK");
                return false;
            }
        }

        /// <summary>
        /// Rules are tried in fixed priority and the first decisive one wins: SOAP fault, explicit
        /// error elements, Success/Sucesso flags, status-like fields, the message text itself, then
        /// the mere presence of a Mob wrapper. Lookups match local names anywhere in the tree,
        /// ignoring case and namespace, and read only the first match of each name.
        /// </summary>
        private static bool RespostaConfirmaSucesso(XDocument documento, out string mensagem)
        {
            string faultString = ValorElemento(documento, "faultstring");
            if (!string.IsNullOrWhiteSpace(faultString) || ExisteElemento(documento, "Fault"))
            {
                mensagem = !string.IsNullOrWhiteSpace(faultString)
                    ? faultString
                    : "O servidor devolveu uma falha SOAP ao registrar o início do dia.";
                return false;
            }

            // The first non-blank of these names becomes the preferred text shown to the user in
            // most outcomes.
            string mensagemServidor = PrimeiroValor(documento, "Mensagem", "Message", "Descricao", "Description");

            foreach (string erro in new[] { "Erro", "Error", "Falha", "Failure" })
            {
                string valor = ValorElemento(documento, erro);
                // An error element counts unless its value is a "no error" token. So
                // <Erro>0</Erro> passes, while an empty <Erro/> is treated as an error because
                // empty is not in that token list.
                if (ExisteElemento(documento, erro) && !IndicaAusenciaDeErro(valor))
                {
                    mensagem = !string.IsNullOrWhiteSpace(mensagemServidor)
                        ? mensagemServidor
                        : !string.IsNullOrWhiteSpace(valor)
                            ? valor
                            : "O servidor informou uma falha ao registrar o início do dia.";
                    return false;
                }
            }

            // A success flag is decisive whenever it has text: a success token returns true and
            // any other text returns false. Absent or blank moves on, so a non-blank Success is
            // never followed by Sucesso.
            foreach (string confirmacao in new[] { "Success", "Sucesso" })
            {
                string valor = ValorElemento(documento, confirmacao);
                if (IndicaSucesso(valor))
                {
                    mensagem = mensagemServidor;
                    return true;
                }

                if (!string.IsNullOrWhiteSpace(valor))
                {
                    mensagem = !string.IsNullOrWhiteSpace(mensagemServidor)
                        ? mensagemServidor
                        : "O servidor informou que o início do dia não foi registrado.";
                    return false;
                }
            }

            string[] confirmacoesTexto =
            {
                "Status",
                "Resultado",
                "Result",
                "Retorno",
                "MobResult",
            };

            // Error is tested before success because some texts match both. For example, "Não foi
            // registrado" contains "registrado", but "não foi" marks it as an error first. Blank
            // fields match neither and the next field is tried.
            foreach (string campo in confirmacoesTexto)
            {
                string valor = ValorElemento(documento, campo);
                if (IndicaErro(valor))
                {
                    mensagem = !string.IsNullOrWhiteSpace(mensagemServidor) ? mensagemServidor : valor;
                    return false;
                }

                if (IndicaSucesso(valor))
                {
                    mensagem = mensagemServidor;
                    return true;
                }
            }

            // Same error-before-success order, applied to the free message text when no field
            // decided.
            if (IndicaErro(mensagemServidor))
            {
                mensagem = mensagemServidor;
                return false;
            }

            if (IndicaSucesso(mensagemServidor))
            {
                mensagem = mensagemServidor;
                return true;
            }

            // Reaching here means any MobResult text matched neither test, so the wrapper's
            // presence alone is taken as acceptance.
            if (ExisteElemento(documento, "MobResponse") || ExisteElemento(documento, "MobResult"))
            {
                mensagem = mensagemServidor;
                return true;
            }

            mensagem = !string.IsNullOrWhiteSpace(mensagemServidor)
                ? mensagemServidor
                : "O servidor respondeu, mas não confirmou o registro do início do dia.";
            return false;
        }

        /// <summary>
        /// The order of names sets priority, and blank values are skipped. The result is an empty
        /// string when none has text.
        /// </summary>
        private static string PrimeiroValor(XDocument documento, params string[] nomes)
        {
            foreach (string nome in nomes)
            {
                string valor = ValorElemento(documento, nome);
                if (!string.IsNullOrWhiteSpace(valor))
                {
                    return valor;
                }
            }

            return string.Empty;
        }

        /// <summary>
        /// Value joins all descendant text and is trimmed. An absent element and a blank one both
        /// give an empty string, which is why ExisteElemento is a separate check.
        /// </summary>
        private static string ValorElemento(XDocument documento, string nome)
        {
            XElement elemento = documento.Descendants()
                .FirstOrDefault(x => string.Equals(x.Name.LocalName, nome, StringComparison.OrdinalIgnoreCase));

            return elemento == null ? string.Empty : elemento.Value.Trim();
        }

        private static bool ExisteElemento(XDocument documento, string nome)
        {
            return documento.Descendants().Any(x => string.Equals(x.Name.LocalName, nome, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Exact matches after normalization only; a value such as "0 erros" is not accepted.
        /// </summary>
        private static bool IndicaAusenciaDeErro(string valor)
        {
            string normalizado = Normalizar(valor);
            return normalizado == "0" ||
                normalizado == "false" ||
                normalizado == "nao" ||
                normalizado == "no";
        }

        /// <summary>
        /// The short tokens must match exactly, while the words are substring matches. An empty
        /// value never matches.
        /// </summary>
        private static bool IndicaSucesso(string valor)
        {
            string normalizado = Normalizar(valor);
            return normalizado == "1" ||
                normalizado == "true" ||
                normalizado == "sim" ||
                normalizado == "yes" ||
                normalizado == "ok" ||
                normalizado.Contains("sucesso") ||
                normalizado.Contains("success") ||
                normalizado.Contains("registrado") ||
                normalizado.Contains("concluido");
        }

        /// <summary>
        /// Unlike the error-element check, "0" and "false" mean failure here, because this is
        /// applied to status and result fields. Both accented and unaccented "não foi" are listed
        /// since Normalizar does no accent folding.
        /// </summary>
        private static bool IndicaErro(string valor)
        {
            string normalizado = Normalizar(valor);
            return normalizado == "0" ||
                normalizado == "false" ||
                normalizado.Contains("erro") ||
                normalizado.Contains("error") ||
                normalizado.Contains("falha") ||
                normalizado.Contains("failed") ||
                normalizado.Contains("nao foi") ||
                normalizado.Contains("não foi");
        }

        private static string Normalizar(string valor)
        {
            // Turning null into empty lets callers use Contains and equality without null checks.
            return string.IsNullOrWhiteSpace(valor) ? string.Empty : valor.Trim().ToLowerInvariant();
        }

        /// <summary>
        /// Null when the failure produced no response at all, such as a connection error. Otherwise
        /// the response is disposed after its body is read.
        /// </summary>
        private static async Task<string> LerRespostaErroAsync(WebResponse resposta)
        {
            if (resposta == null)
            {
                return string.Empty;
            }

            using (resposta)
            using (StreamReader reader = new StreamReader(resposta.GetResponseStream()))
            {
                return await reader.ReadToEndAsync();
            }
        }

        private static string ObterMensagemErro(string resposta, string mensagemPadrao)
        {
            if (!string.IsNullOrWhiteSpace(resposta))
            {
                // Parse failures are swallowed so a non-XML body, such as an HTML error page,
                // falls back to the exception message.
                try
                {
                    XDocument documento = XDocument.Parse(resposta);
                    string mensagem = PrimeiroValor(documento, "faultstring", "Mensagem", "Message", "Erro", "Error");
                    if (!string.IsNullOrWhiteSpace(mensagem))
                    {
                        return mensagem;
                    }
                }
                catch (Exception)
                {
                }
            }

            // The generic text is used only when the exception message is blank as well.
            return string.IsNullOrWhiteSpace(mensagemPadrao)
                ? "Não foi possível registrar o início do dia."
                : mensagemPadrao;
        }

        private async void EnviarDados(object sender, EventArgs e)
        {
            string movel = movelEntry.Text;
            // Global.Movel is stored before validation or sending, so it changes even when this
            // submission is rejected or fails.
            Global.Movel = movel;
            string km = kmEntry.Text;
            string reboque = "";
            // Sim gives "1", Nao gives "0", and neither gives "", which the check below rejects.
            string agua = aguaSim ? "1" : aguaNao ? "0" : "";
            string gasoleo = gasoleoSim ? "1" : gasoleoNao ? "0" : "";
            string bateria = bateriaSim ? "1" : bateriaNao ? "0" : "";
            string pneu = pneuSim ? "1" : pneuNao ? "0" : "";
            string observacoes = observacoesEntry.Text;

            if (string.IsNullOrEmpty(agua) || string.IsNullOrEmpty(gasoleo) || 
                string.IsNullOrEmpty(bateria) || string.IsNullOrEmpty(pneu))
            {
                await DisplayAlert("Aviso", "Selecione Sim ou Não para todas as opções (Água, Gasóleo, Bateria e Pneu)", "OK");
                return;
            }

            // Only null or empty entries are rejected; km is sent as typed. The bool result is
            // ignored because alerts and navigation already happen inside SalvarDadosSOAP.
            if (!string.IsNullOrEmpty(movel) && !string.IsNullOrEmpty(km))
            {
                await SalvarDadosSOAP(movel, km, reboque, agua, gasoleo, bateria, pneu, observacoes);
            }
            else
            {
                await DisplayAlert("Aviso", "Preencha os campos", "OK");
            }
        }

        /// <summary>
        /// Checking a box clears its partner's flag and its UI state. Setting the partner's
        /// IsChecked to false raises the partner handler with e.Value false, which only clears that
        /// flag again. Unchecking clears just this box's own flag, so both can end up off.
        /// </summary>
        private void aguaSimCheckBox_CheckedChanged(object sender, CheckedChangedEventArgs e)
        {
            aguaSim = e.Value;
            if (e.Value)
            {
                aguaNao = false;
                aguaNaoCheckBox.IsChecked = false;
            }
        }

        /// <summary>
        /// Mirror of the handler above for the Nao box of the same item.
        /// </summary>
        private void aguaNaoCheckBox_CheckedChanged(object sender, CheckedChangedEventArgs e)
        {
            aguaNao = e.Value;
            if (e.Value)
            {
                aguaSim = false;
                aguaSimCheckBox.IsChecked = false;
            }
        }

        /// <summary>
        /// Same pairing rule as for água, applied to gasóleo.
        /// </summary>
        private void gasoleoSimCheckBox_CheckedChanged(object sender, CheckedChangedEventArgs e)
        {
            gasoleoSim = e.Value;
            if (e.Value)
            {
                gasoleoNao = false;
                gasoleoNaoCheckBox.IsChecked = false;
            }
        }

        private void gasoleoNaoCheckBox_CheckedChanged(object sender, CheckedChangedEventArgs e)
        {
            gasoleoNao = e.Value;
            if (e.Value)
            {
                gasoleoSim = false;
                gasoleoSimCheckBox.IsChecked = false;
            }
        }

        /// <summary>
        /// Same pairing rule, applied to the battery answer.
        /// </summary>
        private void bateriaSimCheckBox_CheckedChanged(object sender, CheckedChangedEventArgs e)
        {
            bateriaSim = e.Value;
            if (e.Value)
            {
                bateriaNao = false;
                bateriaNaoCheckBox.IsChecked = false;
            }
        }

        private void bateriaNaoCheckBox_CheckedChanged(object sender, CheckedChangedEventArgs e)
        {
            bateriaNao = e.Value;
            if (e.Value)
            {
                bateriaSim = false;
                bateriaSimCheckBox.IsChecked = false;
            }
        }

        /// <summary>
        /// Same pairing rule, applied to the tyre answer.
        /// </summary>
        private void pneuSimCheckBox_CheckedChanged(object sender, CheckedChangedEventArgs e)
        {
            pneuSim = e.Value;
            if (e.Value)
            {
                pneuNao = false;
                pneuNaoCheckBox.IsChecked = false;
            }
        }

        /// <summary>
        /// Mirror for the tyre Nao box. With this pair, all four items share the same "both false
        /// means unanswered" state.
        /// </summary>
        private void pneuNaoCheckBox_CheckedChanged(object sender, CheckedChangedEventArgs e)
        {
            pneuNao = e.Value;
            if (e.Value)
            {
                pneuSim = false;
                pneuSimCheckBox.IsChecked = false;
            }
        }
    }
}
