/*
 * Builds SOAP envelopes around a job element, posts them over HTTP to Global.url and reads values
 * back from the answer, either one regex capture at a time or as a list of objects filled by
 * reflection. EnviarAsync ties the steps together: Envelope wraps the body, CreateSoapEnvelope
 * parses it into an XmlDocument, CreateWebRequestPOST sets the SOAPAction and XML headers, and
 * InsertSoapEnvelopeIntoWebRequest writes the document before the response is awaited. Every job
 * carries the session, company and user from Global, so the login has to fill those before the
 * other calls can send them.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Xml;
using System.Xml.Linq;

namespace QuabeLio
{
    // Helpers for the SOAP calls to the company's service.
    public static class Sopa
    {
        /// <summary>
        /// ExtrairValor returns this when the pattern finds nothing, and callers compare against
        /// it, so a real value equal to this text would be read as missing.
        /// </summary>
        public const string NaoEncontrado = "Valor não encontrado";

        public static string Envelope(string corpo)
        {
            return "<soap:Envelope xmlns:soap='http://schemas.xmlsoap.org/soap/envelope/'><soap:Body>" + corpo + "</soap:Body></soap:Envelope>";
        }

        public static XmlDocument CreateSoapEnvelope(string envelope)
        {
            XmlDocument soapEnvelopeXml = new XmlDocument();
            // LoadXml throws XmlException on text that is not well-formed XML, which is why Login
            // and Mensagem pass the user's text through SecurityElement.Escape before it reaches
            // here.
            soapEnvelopeXml.LoadXml(envelope);
            return soapEnvelopeXml;
        }

        public static HttpWebRequest CreateWebRequestPOST(string url, string action)
        {
            HttpWebRequest webRequest = (HttpWebRequest)WebRequest.Create(url);
            webRequest.Headers.Add("SOAPAction", action);
            webRequest.ContentType = "text/xml;charset=\"utf-8\"";
            webRequest.Accept = "text/xml";
            webRequest.Method = "POST";
            return webRequest;
        }

        public static void InsertSoapEnvelopeIntoWebRequest(XmlDocument soapEnvelopeXml, HttpWebRequest webRequest)
        {
            using (Stream stream = webRequest.GetRequestStream())
            {
                soapEnvelopeXml.Save(stream);
            }
        }

        // The first group of the first match, or NaoEncontrado.
        public static string ExtrairValor(string xml, string pattern)
        {
            // A null answer is matched as empty and gives NaoEncontrado instead of throwing. With
            // "<Result>(.*?)</Result>" and "<Result>OK</Result>", group 1 is "OK". The lazy .*?
            // stops at the first closing tag, and . does not match a line break, so a value that
            // spans lines is not found.
            Match match = Regex.Match(xml ?? "", pattern);
            return match.Success ? match.Groups[1].Value : NaoEncontrado;
        }

        public static void FecharSoap(HttpWebRequest webRequest)
        {
            webRequest.Abort();
        }

        // Sends one job with the session's fields and the given ones, and gives back the answer.
        public static async Task<string> EnviarAsync(string accao, string campos)
        {
            // The session goes both outside the job and inside it, and ComId is a fresh GUID on
            // each call. campos is inserted as raw XML, so each caller escapes its own text.
            XmlDocument soapEnvelopeXml = CreateSoapEnvelope(Envelope($@"<Mob xmlns='http://api.seltetix.net/'><Session>{Global.Sessao}</Session><job><xml ComId='{Guido()}'><Action>{accao}</Action><Empresa>{Global.Empresa}</Empresa><Sessao>{Global.Sessao}</Sessao><Utilizador>{Global.Utilizador}</Utilizador>{campos}</xml></job></Mob>"));
            HttpWebRequest webRequest = CreateWebRequestPOST(Global.url, "http://api.seltetix.net/Mob");
            InsertSoapEnvelopeIntoWebRequest(soapEnvelopeXml, webRequest);
            // HttpWebRequest throws WebException for an HTTP error status, so a server fault
            // reaches the caller's catch instead of coming back as text.
            using (WebResponse resposta = await webRequest.GetResponseAsync())
            using (StreamReader reader = new StreamReader(resposta.GetResponseStream()))
            {
                return await reader.ReadToEndAsync();
            }
        }

        // Each <Empresa> row of the answer, its child elements copied into the properties of the same name.
        public static List<T> Linhas<T>(string xml) where T : new()
        {
            // Descendants finds every Empresa element at any depth, each one a row. Each public
            // property of T that has a child element of the same name gets that element's text,
            // and properties with no such child keep their defaults. SetValue throws
            // ArgumentException when the property is not a string.
            return XDocument.Parse(xml).Descendants("Empresa").Select(linha =>
            {
                T item = new T();
                foreach (var propriedade in typeof(T).GetProperties())
                {
                    XElement valor = linha.Element(propriedade.Name);
                    if (valor != null)
                        propriedade.SetValue(item, valor.Value);
                }
                return item;
            }).ToList();
        }

        public static string Guido()
        {
            return Guid.NewGuid().ToString();
        }
    }
}
