// The phone stand-in's console: shows the current screen as text and takes the user's taps and
// typing from standard input. Commands:
//   N            tap view N (a button, a tappable label, a check box, a list row)
//   N text       type text into entry N, choose item text (or its index) in picker N, date N
//   menu         open or close the side menu
//   gps LAT,LNG  the device's position (gps alone turns the GPS off)
//   foto PATH    the image that the camera and the gallery hand over (foto alone: the user cancels)
//   sair         close the app
// While an alert is shown, s answers its first button and n (or Enter) its other one.
using System;
using System.Threading;
using QuabeLio.Host;

var telefone = new Telefone();
var alertaAberto = (Alerta)null;
telefone.Fila.Erro += e => Console.WriteLine($"*** Erro não tratado: {e.Message}");
telefone.AlertaRecebido += a => Console.WriteLine($"*** ALERTA {a}");

string ultimo = null;
while (true)
{
    if (alertaAberto == null && telefone.Alertas.TryTake(out var proximo))
        alertaAberto = proximo;
    if (alertaAberto == null)
    {
        var ecra = telefone.EcraEstavel();
        if (ecra != ultimo)
            Console.Write(Environment.NewLine + ecra);
        ultimo = ecra;
        if (telefone.Alertas.TryTake(out proximo))
        {
            alertaAberto = proximo;
        }
    }
    Console.Write(alertaAberto != null ? $"alerta {alertaAberto.Titulo} (s/n)> " : "> ");
    var linha = Console.ReadLine();
    if (linha == null)
        break;
    linha = linha.Trim();
    // An alert that arrived while the console waited for this line: the line answers it.
    if (alertaAberto == null && telefone.Alertas.TryTake(out proximo))
        alertaAberto = proximo;
    if (alertaAberto != null)
    {
        var aceitar = alertaAberto.Aceitar != null && (linha == "s" || linha == "sim");
        alertaAberto.Responder(aceitar);
        alertaAberto = null;
        ultimo = null;
        continue;
    }
    var partes = linha.Split(' ', 2);
    var valor = partes.Length > 1 ? partes[1] : "";
    string resposta = null;
    switch (partes[0])
    {
        case "":
            ultimo = null;
            break;
        case "sair":
            return;
        case "menu":
            telefone.Menu();
            break;
        case "gps":
            Environment.SetEnvironmentVariable("QUABELIO_GPS", valor == "" ? null : valor);
            break;
        case "foto":
            Environment.SetEnvironmentVariable("QUABELIO_FOTO", valor == "" ? null : valor);
            break;
        default:
            try
            {
                resposta = int.TryParse(partes[0], out int n) ? telefone.Agir(n, valor) : "Comando desconhecido: " + partes[0];
            }
            catch (Exception e)
            {
                resposta = "*** Erro não tratado: " + e.Message;
            }
            break;
    }
    if (resposta != null)
        Console.WriteLine(resposta);
}
// Standard input has ended: let what is under way finish.
Thread.Sleep(1000);
