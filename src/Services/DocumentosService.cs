/*
 * Fetches document lists from a SOAP endpoint and turns the reply into DocumentoModel items. Both
 * public methods build a doc_mot request from the shared Global session values, post it through
 * the Sopa helpers to Global.url, read the whole reply as text and pass it to ConverterXml.
 * BuscarOutrosDocumentos asks for Tipo O with an empty year and month, while BuscarSalarios asks
 * for Tipo S with the given year and month. A WebException from the request reaches callers only
 * as a generic Exception with a fixed message.
 */
using QuabeLio.Models;
using System;
using System.Collections.Generic;
using System.Net;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Xml;
using System.IO;

namespace QuabeLio.Services
{
    public class DocumentosService
    {
        public async Task<List<DocumentoModel>> BuscarOutrosDocumentos()
        {
            // ComId takes the value of Sopa.Guido(), which is evaluated again on each call.
            XmlDocument xmlDoc = Sopa.CreateSoapEnvelope(Sopa.Envelope($@"<Mob xmlns='http://api.soapservice.example/'>
                <Session>{Global.Sessao}</Session>
                <job>
                    <xml ComId='{Sopa.Guido()}'>
                        <Action>doc_mot</Action>
                        <Version>1.0</Version>
                        <Empresa>{Global.Empresa}</Empresa>
                        <Sessao>{Global.Sessao}</Sessao>
                        <Entidade>{Global.Entidade}</Entidade>
                        <Tipo>O</Tipo>
                        <Ano></Ano>
                        <Mes></Mes>
                        <Utilizador>{Global.Utilizador}</Utilizador>
                    </xml>
                </job>
            </Mob>"));
            HttpWebRequest webRequest = Sopa.CreateWebRequestPOST(Global.url, "http://api.soapservice.example/Mob");
            Sopa.InsertSoapEnvelopeIntoWebRequest(xmlDoc, webRequest);
            WebResponse response;
            try
            {
                // Only WebException is translated here; any other exception propagates unchanged.
                response = await webRequest.GetResponseAsync();
            }
            catch (WebException)
            {
                // Callers receive only this message, because the WebException is not attached as
                // the inner exception.
                throw new Exception("Erro ao carregar documentos");
            }
            string result;
            // The body is read synchronously after the async request completes, and disposing the
            // reader also closes the response stream.
            using (StreamReader reader = new StreamReader(response.GetResponseStream()))
            {
                result = reader.ReadToEnd();
            }
            return ConverterXml(result);
        }

        public async Task<List<DocumentoModel>> BuscarSalarios(string ano, string mes)
        {
            // Same request as BuscarOutrosDocumentos, except that Tipo is S and the caller's ano
            // and mes are inserted exactly as given.
            XmlDocument xmlDoc = Sopa.CreateSoapEnvelope(Sopa.Envelope($@"<Mob xmlns='http://api.soapservice.example/'>
                <Session>{Global.Sessao}</Session>
                <job>
                    <xml ComId='{Sopa.Guido()}'>
                        <Action>doc_mot</Action>
                        <Version>1.0</Version>
                        <Empresa>{Global.Empresa}</Empresa>
                        <Sessao>{Global.Sessao}</Sessao>
                        <Entidade>{Global.Entidade}</Entidade>
                        <Tipo>S</Tipo>
                        <Ano>{ano}</Ano>
                        <Mes>{mes}</Mes>
                        <Utilizador>{Global.Utilizador}</Utilizador>
                    </xml>
                </job>
            </Mob>"));
            HttpWebRequest webRequest = Sopa.CreateWebRequestPOST(Global.url, "http://api.soapservice.example/Mob");
            Sopa.InsertSoapEnvelopeIntoWebRequest(xmlDoc, webRequest);
            WebResponse response;
            try
            {
                response = await webRequest.GetResponseAsync();
            }
            catch (WebException)
            {
                throw new Exception("Erro ao carregar documentos");
            }
            string result;
            using (StreamReader reader = new StreamReader(response.GetResponseStream()))
            {
                result = reader.ReadToEnd();
            }
            return ConverterXml(result);
        }

        /// <summary>
        /// Builds one DocumentoModel for each Empresa element that has a non-empty HL child. The
        /// name comes from the Arquivo child, is normalised below, and falls back to the last path
        /// segment of the URL.
        /// </summary>
        private List<DocumentoModel> ConverterXml(string xml)
        {
            List<DocumentoModel> docs = new List<DocumentoModel>();
            XmlDocument xmlDoc = new XmlDocument();
            // LoadXml throws XmlException on malformed reply text, and nothing in this class
            // catches it.
            xmlDoc.LoadXml(xml);
            // GetElementsByTagName searches the whole tree, so Empresa elements at any depth are
            // included.
            var empresaNodes = xmlDoc.GetElementsByTagName("Empresa");
            foreach (XmlNode node in empresaNodes)
            {
                XmlElement arquivoElem = node["Arquivo"];
                XmlElement urlElem = node["HL"];
                if (urlElem != null && !string.IsNullOrEmpty(urlElem.InnerText))
                {
                    var url = urlElem.InnerText;

                    string nome = arquivoElem != null ? arquivoElem.InnerText : null;
                    // Se o nome do arquivo começa com "AR " ou "Ar " ou "ar ", transformar para "MAR "
                    // Se o nome do ficheiro contém um mês do ano (como palavra), descartar o que vem antes do primeiro
                    if (!string.IsNullOrEmpty(nome))
                    {
                        var nomeUpper = nome.ToUpper();
                        // The test runs on the upper-cased copy, so "ar Recibo" also becomes "MAR
                        // Recibo", with the rest keeping its original case. nomeUpper is refreshed
                        // so the month search sees the new prefix.
                        if (nomeUpper.StartsWith("AR "))
                        {
                            nome = "MAR " + nome.Substring(3);
                            nomeUpper = nome.ToUpper();
                        }

                        var meses = new List<string> { "JAN", "FEV", "MAR", "ABR", "MAI", "JUN", "JUL", "AGO", "SET", "OUT", "NOV", "DEZ" };
                        int idx = -1;
                        foreach (var mes in meses)
                        {
                            // The lookarounds reject a month that touches another letter. For
                            // example "MARCO" gives no match, but "03-MAR-" matches.
                            Match encontrado = Regex.Match(nomeUpper, $@"(?<!\p{{L}}){mes}(?!\p{{L}})");
                            // The earliest position across all twelve months wins, not the first
                            // month in list order. For "Recibo SET 5 MAR", SET at index 7 beats
                            // MAR, so the name becomes "SET 5 MAR".
                            if (encontrado.Success && (idx < 0 || encontrado.Index < idx))
                            {
                                idx = encontrado.Index;
                            }
                        }
                        if (idx >= 0)
                        {
                            // ToUpper keeps the string length, so the index found in nomeUpper
                            // lines up with the same place in nome.
                            nome = nome.Substring(idx);
                        }
                    }

                    // Covers a missing Arquivo element or one holding only blanks, since a month
                    // cut always leaves at least three letters.
                    if (string.IsNullOrWhiteSpace(nome))
                        nome = Path.GetFileName(url);
                    docs.Add(new DocumentoModel { Nome = nome, Url = url, Data = "", Observacoes = "" });
                }
            }
            // The list is empty when no Empresa element has a usable HL value.
            return docs;
        }
    }
}
