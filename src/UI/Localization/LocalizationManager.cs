using System;
using System.Globalization;
using System.IO;
using System.Windows;

namespace RalviLia.UI.Localization
{
    /// <summary>
    /// Gerenciador estático de idioma. Mantém o ResourceDictionary ativo no
    /// ResourceDictionary do Application; substitui o arquivo conforme
    /// o usuário troca o idioma em runtime.
    /// </summary>
    internal static class LocalizationManager
    {
        private static readonly string LangFile = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "RalviLia", "language.txt");

        private static ResourceDictionary? _activeDictionary;
        private static string _current = "pt-BR";
        /// <summary>
        /// Guards against registering the class handler more than once, which would run
        /// OnWindowLoaded twice per window.
        /// </summary>
        private static bool _hookRegistered = false;
        /// <summary>Windows the hook merged the dictionary into, so a language switch reaches them.</summary>
        private static readonly List<WeakReference<Window>> _hookedWindows = new();
        private static readonly string LogPath = Path.Combine(Path.GetTempPath(), "RalviLia_init.log");

        /// <summary>Idioma atualmente ativo: "pt-BR" ou "en".</summary>
        public static string CurrentLanguage => _current;

        /// <summary>
        /// Inicializa detectando o idioma salvo ou a culture do Windows.
        /// </summary>
        public static void Initialize()
        {
            // The saved preference wins; Apply must run before the hook so windows merge the new
            // dictionary rather than null.
            _current = DetectLanguage();
            Apply(_current);
            RegisterWindowHook();
        }

        /// <summary>
        /// Talvez o merge automático do ResourceDictionary em Application.Current.Resources
        /// não funcione sem app ativo. Como fallback, registra um handler de Window.Loaded
        /// que garante o merge em TODA janela aberta.
        /// </summary>
        private static void RegisterWindowHook()
        {
            if (_hookRegistered) return;
            _hookRegistered = true;

            try
            {
                // A class handler on Window.Loaded runs for every Window in the process, including
                // ones whose code never calls EnsureMerged.
                EventManager.RegisterClassHandler(
                    typeof(Window),
                    FrameworkElement.LoadedEvent,
                    new RoutedEventHandler(OnWindowLoaded));

                File.AppendAllText(LogPath, $"[{DateTime.Now:HH:mm:ss}] [L10n] Window hook registrado\n");
            }
            catch (Exception ex)
            {
                File.AppendAllText(LogPath, $"[{DateTime.Now:HH:mm:ss}] [L10n] Window hook FAIL: {ex.Message}\n");
            }
        }

        private static void OnWindowLoaded(object sender, RoutedEventArgs e)
        {
            // Por segurança, garante que o dicionário ativo está mergido na Window.
            // Idempotente: se já estiver, o Contains evita o merge duplicado.
            if (sender is Window w && _activeDictionary != null &&
                !w.Resources.MergedDictionaries.Contains(_activeDictionary))
            {
                // The dictionary is merged into the window's own resources; the window is
                // remembered so that Apply swaps it there on a language switch.
                w.Resources.MergedDictionaries.Add(_activeDictionary);
                _hookedWindows.RemoveAll(r => !r.TryGetTarget(out _));
                _hookedWindows.Add(new WeakReference<Window>(w));
            }
        }

        /// <summary>Troca o idioma em runtime. Substitui o dicionário ativo no Application.</summary>
        public static void SetLanguage(string lang)
        {
            // Comparison ignores case, so "EN" matches "en"; any other string is stored and saved
            // as given, and Apply loads Portuguese for everything except exactly "en".
            if (string.Equals(_current, lang, StringComparison.OrdinalIgnoreCase)) return;
            _current = lang;
            Apply(lang);
            SavePreference(lang);
        }

        /// <summary>Alterna entre pt-BR and en.</summary>
        public static void Toggle() => SetLanguage(_current == "pt-BR" ? "en" : "pt-BR");

        /// <summary>
        /// Lê uma string do dicionário ativo. Uso típico em code-behind:
        ///   StatusText.Text = LocalizationManager.Get("Tcl_Completo") + "...";
        /// </summary>
        public static string Get(string key)
        {
            try
            {
                // A missing key, a non-string value or a dictionary not yet loaded all return the
                // key itself, so the UI shows the key rather than failing.
                if (_activeDictionary != null && _activeDictionary.Contains(key))
                    return (_activeDictionary[key] as string) ?? key;
            }
            catch { }
            return key;
        }

        /// <summary>
        /// Aplica o idioma: carrega o dicionário do resource pack e adiciona
        /// (substituindo o anterior) em Application.Current.Resources.MergedDictionaries
        /// com o log de fallback oferecido caso Application.Current seja null.
        /// </summary>
        private static void Apply(string lang)
        {
            try
            {
                var packUri = new Uri(
                    lang == "en"
                        ? "pack://application:,,,/RalviLia;component/UI/Localization/Strings.en.xaml"
                        : "pack://application:,,,/RalviLia;component/UI/Localization/Strings.pt-BR.xaml",
                    UriKind.Absolute);

                var dict = new ResourceDictionary { Source = packUri };
                // Reading Count forces the dictionary to load from the pack URI here, so a missing
                // resource throws inside this try and is logged.
                int dictCount = dict.Count;

                var prev = _activeDictionary;
                // _activeDictionary is replaced even when there is no Application, so Get and
                // later EnsureMerged calls use the new language.
                _activeDictionary = dict;
                // Open windows that merged the previous dictionary take the new one in its place,
                // or theirs would shadow the application's.
                foreach (var r in _hookedWindows)
                    if (prev != null && r.TryGetTarget(out var w) && w.Resources.MergedDictionaries.Remove(prev))
                        w.Resources.MergedDictionaries.Add(dict);

                var app = Application.Current;
                if (app != null)
                {
                    // The previous dictionary is removed before the new one is added, so only one
                    // language dictionary stays merged at the application level.
                    if (prev != null)
                        app.Resources.MergedDictionaries.Remove(prev);
                    app.Resources.MergedDictionaries.Add(dict);

                    File.AppendAllText(LogPath,
                        $"[{DateTime.Now:HH:mm:ss}] [L10n] Apply OK: lang={lang} keys={dictCount} merged=true\n");
                }
                else
                {
                    File.AppendAllText(LogPath,
                        $"[{DateTime.Now:HH:mm:ss}] [L10n] Apply OK: lang={lang} keys={dictCount} merged=false (app=null)\n");
                }
            }
            catch (Exception ex)
            {
                File.AppendAllText(LogPath,
                    $"[{DateTime.Now:HH:mm:ss}] [L10n] Apply EXCEPTION: {ex.GetType().Name}: {ex.Message}\n");
            }
        }

        /// <summary>
        /// Garante que o dicionário ativo está mergido em Application.Current.Resources.
        /// Chamar logo antes de InitializeComponent() de cada janela para evitar problema
        /// de ordem (XAML resolvendo {DynamicResource} antes do merge existir).
        /// </summary>
        public static void EnsureMerged()
        {
            try
            {
                var app = Application.Current;
                if (app == null)
                {
                    File.AppendAllText(LogPath, $"[{DateTime.Now:HH:mm:ss}] [L10n] EnsureMerged: app=null\n");
                    return;
                }
                if (_activeDictionary == null)
                {
                    File.AppendAllText(LogPath, $"[{DateTime.Now:HH:mm:ss}] [L10n] EnsureMerged: dict=null\n");
                    return;
                }
                if (!app.Resources.MergedDictionaries.Contains(_activeDictionary))
                {
                    app.Resources.MergedDictionaries.Add(_activeDictionary);
                    File.AppendAllText(LogPath,
                        $"[{DateTime.Now:HH:mm:ss}] [L10n] EnsureMerged: ADDED (total={app.Resources.MergedDictionaries.Count})\n");
                }
                else
                {
                    File.AppendAllText(LogPath,
                        $"[{DateTime.Now:HH:mm:ss}] [L10n] EnsureMerged: already present\n");
                }
            }
            catch (Exception ex)
            {
                File.AppendAllText(LogPath,
                    $"[{DateTime.Now:HH:mm:ss}] [L10n] EnsureMerged EXCEPTION: {ex.GetType().Name}: {ex.Message}\n");
            }
        }

        private static string DetectLanguage()
        {
            try
            {
                // Only exactly "en" or "pt-BR" after trimming is accepted from the file; any other
                // content or a read error falls back to the Windows UI culture.
                if (File.Exists(LangFile))
                {
                    var saved = File.ReadAllText(LangFile).Trim();
                    if (saved == "en" || saved == "pt-BR") return saved;
                }
            }
            catch { }
            var cultura = CultureInfo.CurrentUICulture.Name;
            // Any culture starting with "pt", such as "pt-PT", maps to "pt-BR"; everything else
            // maps to English.
            return cultura.StartsWith("pt", StringComparison.OrdinalIgnoreCase) ? "pt-BR" : "en";
        }

        private static void SavePreference(string lang)
        {
            try
            {
                // Creates the RalviLia folder under the roaming AppData path on first save; a write
                // failure is ignored, so the choice is lost only on the next start.
                Directory.CreateDirectory(Path.GetDirectoryName(LangFile)!);
                File.WriteAllText(LangFile, lang);
            }
            catch { }
        }
    }
}
