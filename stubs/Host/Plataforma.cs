// The phone's part of Xamarin.Forms, as a platform project would supply it: platform services on
// one main thread with its queue and timers, system resources, and the device's identity.
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Net.Http;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using QuabeLio.Services;
using Xamarin.Forms;
using Xamarin.Forms.Internals;

namespace QuabeLio.Host
{
    // The main thread: runs what is posted to it, in order; awaits on it come back to it.
    public sealed class FilaPrincipal : SynchronizationContext
    {
        readonly BlockingCollection<Action> fila = new BlockingCollection<Action>();
        public Thread Thread { get; private set; }
        public event Action<Exception> Erro;

        public FilaPrincipal()
        {
            Thread = new Thread(Executar) { IsBackground = true, Name = "principal" };
            Thread.Start();
        }

        void Executar()
        {
            SetSynchronizationContext(this);
            foreach (var acao in fila.GetConsumingEnumerable())
            {
                try
                {
                    acao();
                }
                catch (Exception e)
                {
                    Erro?.Invoke(e);
                }
            }
        }

        public bool Ocupada => fila.Count > 0;

        public override void Post(SendOrPostCallback d, object state) => fila.Add(() => d(state));

        public override void Send(SendOrPostCallback d, object state) => Invocar(() => d(state));

        // Runs the function on the main thread and waits for its result.
        public T Invocar<T>(Func<T> funcao)
        {
            if (Thread.CurrentThread == Thread)
                return funcao();
            var resultado = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
            fila.Add(() =>
            {
                try
                {
                    resultado.SetResult(funcao());
                }
                catch (Exception e)
                {
                    resultado.SetException(e);
                }
            });
            return resultado.Task.GetAwaiter().GetResult();
        }

        public void Invocar(Action acao) => Invocar(() => { acao(); return true; });
    }

    sealed class ServicosPlataforma : IPlatformServices
    {
        readonly FilaPrincipal fila;

        public ServicosPlataforma(FilaPrincipal fila)
        {
            this.fila = fila;
        }

        public bool IsInvokeRequired => Thread.CurrentThread != fila.Thread;
        /// <summary>
        /// Android is returned here whatever the host is, so checks on Device.RuntimePlatform take
        /// the Android path.
        /// </summary>
        public string RuntimePlatform => Device.Android;
        public OSAppTheme RequestedTheme => OSAppTheme.Light;

        public void BeginInvokeOnMainThread(Action action) => fila.Post(_ => action(), null);

        public Ticker CreateTicker() => new Relogio(fila);

        public Assembly[] GetAssemblies() => AppDomain.CurrentDomain.GetAssemblies();

        public string GetHash(string input) => GetMD5Hash(input);

        public string GetMD5Hash(string input) => Convert.ToHexString(MD5.HashData(Encoding.UTF8.GetBytes(input))).ToLowerInvariant();

        public double GetNamedSize(NamedSize size, Type targetElementType, bool useOldSizes)
        {
            switch (size)
            {
                case NamedSize.Micro: return 10;
                case NamedSize.Small: return 14;
                case NamedSize.Medium: return 17;
                case NamedSize.Large: return 22;
                case NamedSize.Title: return 24;
                case NamedSize.Header: return 96;
                default: return 15;
            }
        }

        public Color GetNamedColor(string name) => Color.Default;

        public async Task<Stream> GetStreamAsync(Uri uri, CancellationToken cancellationToken) => await new HttpClient().GetStreamAsync(uri, cancellationToken);

        /// <summary>
        /// This throws here, whereas on a phone Xamarin.Forms gives the app its isolated storage.
        /// </summary>
        public IIsolatedStorageFile GetUserStoreForApplication() => throw new NotSupportedException();

        /// <summary>
        /// The URI is only printed here, where Android hands it to another app.
        /// </summary>
        public void OpenUriAction(Uri uri) => Console.WriteLine($"[abrir] {uri}");

        public void StartTimer(TimeSpan interval, Func<bool> callback)
        {
            Timer timer = null;
            timer = new Timer(_ => fila.Post(__ =>
            {
                if (!callback())
                    timer.Dispose();
                else
                    timer.Change(interval, Timeout.InfiniteTimeSpan);
            }, null), null, interval, Timeout.InfiniteTimeSpan);
        }

        public void QuitApplication() => Environment.Exit(0);

        /// <summary>
        /// Every view measures 100 by 20 here, whereas a platform measures the native control.
        /// </summary>
        public SizeRequest GetNativeSize(VisualElement view, double widthConstraint, double heightConstraint) => new SizeRequest(new Size(100, 20));
    }

    sealed class Relogio : Ticker
    {
        readonly FilaPrincipal fila;
        Timer timer;

        public Relogio(FilaPrincipal fila)
        {
            this.fila = fila;
        }

        protected override void EnableTimer() => timer = new Timer(_ => fila.Post(__ => SendSignals(), null), null, 16, 16);

        protected override void DisableTimer() => timer?.Dispose();
    }

    sealed class InfoDispositivo : DeviceInfo
    {
        public override Size PixelScreenSize => new Size(1080, 2340);
        public override Size ScaledScreenSize => new Size(360, 780);
        public override double ScalingFactor => 3;
    }

    sealed class RecursosSistema : ISystemResourcesProvider
    {
        public IResourceDictionary GetSystemResources() => new ResourceDictionary();
    }

    // The device's own id, as the phone's platform project gives it: here, this machine's id.
    sealed class IdentidadeDispositivo : IDeviceIdentityProvider
    {
        public Task<string> GetDeviceIdAsync()
        {
            const string caminho = "/etc/machine-id";
            string id = File.Exists(caminho) ? File.ReadAllText(caminho).Trim() : null;
            return Task.FromResult(Guid.TryParse(id, out var guid) ? guid.ToString("D") : null);
        }
    }
}
