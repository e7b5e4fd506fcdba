using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using RalviLia.Licensing;

namespace RalviLia.Services
{
    /// <summary>
    /// Telemetria opt-in e anonimizada.
    /// Apenas envia contagem de uso de comandos — sem nome de arquivo, caminho,
    /// nome de usuário ou qualquer dado do projeto.
    /// Endpoint: log-telemetry (Supabase Edge Function).
    /// </summary>
    internal static class TelemetryService
    {
        private static readonly string PrefFile = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "RalviLia", "telemetry.txt");

        private const string SupabaseUrl = "https://backend.example";

        private static readonly HttpClient Http = new HttpClient();

        // ── Estado local ──────────────────────────────────────────────────
        private static bool? _enabled;     // null = ainda não lido do disco
        private static string? _anonId;
        private static string? _pluginVersion;

        // ── Fila de eventos anônimos (sem dados sensíveis) ────────────────
        private class TelemetryEvent
        {
            public string Command = "";
            public bool Success;
            public string ElementBucket = "n/a"; // bucket ao invés de número exato
            public string Timestamp = "";
            public string PluginVersion = "";
            public string AnonId = "";
        }

        private static readonly List<TelemetryEvent> _buffer = new List<TelemetryEvent>();
        private static readonly object _lock = new object();

        // ── API pública ───────────────────────────────────────────────────

        public static bool IsEnabled
        {
            // The preference is read from disk only once and then cached. SetEnabled updates the
            // same cache.
            get
            {
                if (_enabled.HasValue) return _enabled.Value;
                _enabled = ReadPref();
                return _enabled.Value;
            }
        }

        /// <summary>
        /// The user counts as having chosen once the file exists, whatever it contains. ReadPref
        /// treats a missing file as disabled.
        /// </summary>
        public static bool HasDecided => File.Exists(PrefFile);

        public static void SetEnabled(bool value)
        {
            _enabled = value;
            string? dir = Path.GetDirectoryName(PrefFile);
            if (dir != null && !Directory.Exists(dir))
                Directory.CreateDirectory(dir);
            // The preference is written as "on" or "off". ReadPref also accepts "true" and "1".
            // Exceptions from this method are not caught here.
            File.WriteAllText(PrefFile, value ? "on" : "off");
        }

        /// <summary>
        /// Registra uma execução de comando na fila local.
        /// Os dados são enviados na próxima chamada de FlushAsync().
        /// </summary>
        public static void TrackCommand(string command, bool success, int elementCount = 0)
        {
            // When telemetry is off, nothing is queued. Events already in the buffer stay there,
            // and FlushAsync will not send them while it is off.
            if (!IsEnabled) return;
            var evt = new TelemetryEvent
            {
                Command = command,
                Success = success,
                ElementBucket = BucketSize(elementCount),
                Timestamp = DateTime.UtcNow.ToString("yyyy-MM-dd"),
                PluginVersion = GetPluginVersion(),
                AnonId = GetAnonId(),
            };
            lock (_lock) { _buffer.Add(evt); }
        }

        /// <summary>
        /// Envia eventos pendentes para o endpoint de telemetria.
        /// Falha silenciosamente — nunca bloqueia o uso do plugin.
        /// </summary>
        public static async Task FlushAsync()
        {
            if (!IsEnabled) return;

            List<TelemetryEvent> snapshot;
            // Takes a copy of the buffer and clears it under the lock, so events tracked during
            // the send go to the new buffer and are not lost.
            lock (_lock)
            {
                // An empty buffer returns without making any network call.
                if (_buffer.Count == 0) return;
                snapshot = new List<TelemetryEvent>(_buffer);
                _buffer.Clear();
            }

            try
            {
                // Monta JSON manualmente (sem dependência de serializador genérico)
                var sb = new StringBuilder();
                sb.Append('[');
                for (int i = 0; i < snapshot.Count; i++)
                {
                    if (i > 0) sb.Append(',');
                    var e = snapshot[i];
                    sb.Append('{');
                    sb.Append($"\"cmd\":\"{Esc(e.Command)}\",");
                    sb.Append($"\"ok\":{(e.Success ? "true" : "false")},");
                    sb.Append($"\"bucket\":\"{Esc(e.ElementBucket)}\",");
                    sb.Append($"\"day\":\"{Esc(e.Timestamp)}\",");
                    sb.Append($"\"ver\":\"{Esc(e.PluginVersion)}\",");
                    sb.Append($"\"aid\":\"{Esc(e.AnonId)}\"");
                    sb.Append('}');
                }
                sb.Append(']');

                // Precisa da chave anon do plugin (reusa a do LicenseService).
                string anonKey = await LicenseService.GetAnonKeyAsync().ConfigureAwait(false);

                using var req = new HttpRequestMessage(HttpMethod.Post,
                    $"{SupabaseUrl}/functions/v1/log-telemetry");
                req.Headers.Add("apikey", anonKey);
                req.Headers.Add("Authorization", "Bearer " + anonKey);
                req.Content = new StringContent(sb.ToString(), Encoding.UTF8, "application/json");

                using var cts = new System.Threading.CancellationTokenSource(TimeSpan.FromSeconds(10));
                // A timeout, a cancellation, a network error or an HTTP error status moves to the
                // catch block, which puts the events back in the queue.
                using var resp = await Http.SendAsync(req, cts.Token).ConfigureAwait(false);
                resp.EnsureSuccessStatusCode();
            }
            catch
            {
                // Silêncio — nunca interrompe o plugin por falha de telemetria.
                // Os eventos serão reenviados em próxima tentativa se IsEnabled.
                lock (_lock) { _buffer.InsertRange(0, snapshot); } // devolve à fila
            }
        }

        // ── Helpers privados ──────────────────────────────────────────────

        private static bool ReadPref()
        {
            try
            {
                if (!File.Exists(PrefFile)) return false;
                string v = File.ReadAllText(PrefFile).Trim().ToLowerInvariant();
                return v == "on" || v == "true" || v == "1";
            }
            catch { return false; }
        }

        /// <summary>
        /// ID anônimo derivado do MachineId — nunca expõe hardware real.
        /// SHA-256 do MachineId + salt fixo do plugin.
        /// </summary>
        private static string GetAnonId()
        {
            // The ID is computed once per process. It is the first 12 hex characters of the
            // SHA-256 hash of "telemetry-" plus the machine ID, which is 48 bits of the hash.
            if (_anonId != null) return _anonId;
            string machineId = LicenseService.GetMachineId();
            using var sha = SHA256.Create();
            _anonId = BitConverter.ToString(
                sha.ComputeHash(Encoding.UTF8.GetBytes("telemetry-" + machineId)))
                .Replace("-", "").Substring(0, 12).ToLowerInvariant();
            return _anonId;
        }

        private static string GetPluginVersion()
        {
            if (_pluginVersion != null) return _pluginVersion;
            var v = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version;
            _pluginVersion = v != null ? $"{v.Major}.{v.Minor}.{v.Build}" : "0.0.0";
            return _pluginVersion;
        }

        /// <summary>Agrupa contagem de elementos em faixas para não expor dados exatos.</summary>
        private static string BucketSize(int count)
        {
            // The ranges are half-open. For example, 100 gives "100-500" and 500 gives "500-2k".
            // Zero and negative counts give "n/a".
            if (count <= 0)    return "n/a";
            if (count < 100)   return "<100";
            if (count < 500)   return "100-500";
            if (count < 2000)  return "500-2k";
            return ">2k";
        }

        /// <summary>
        /// Only backslash and double quote are escaped. The values sent are the command name, the
        /// bucket, the day, the version and the hex ID.
        /// </summary>
        private static string Esc(string s) =>
            (s ?? "").Replace("\\", "\\\\").Replace("\"", "\\\"");
    }
}
