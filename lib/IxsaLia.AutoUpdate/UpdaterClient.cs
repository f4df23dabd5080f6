// The maker's IxsaLia.AutoUpdate library, not served: the update client as the add-in calls it.
// The update JSON is an object keyed by track: { "<track>": { "version": "1.2.3.4", "url": "<installer>", "runParams": "<arguments>" } }.
// PerformUpdateAsync reads the caller's track; when its version is newer than the caller's assembly version it downloads the
// installer (url, absolute or relative to the JSON's URL) into the temp install path (the system temp folder when empty) and
// starts it with runParams. It answers true when it started an installer. The check is best-effort: a failure (server, JSON,
// download, start) is traced and answers false, so a missing update server never stops the caller.
using System;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Reflection;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;

namespace IxsaLia.AutoUpdate;

public sealed class UpdaterClient : IDisposable
{
    private readonly HttpClient _http = new();
    private readonly Version _currentVersion;
    private readonly Uri _updateUri;
    private readonly string _track;
    private readonly string _tempInstallPath;
    private readonly string _installerFileName;
    private readonly int _attempts;

    // assembly: whose version is current; updateToken: sent as a bearer token when not empty;
    // installerFileName: the downloaded file's name (empty: the url's file name); attempts: tries of the download (at least one).
    public UpdaterClient(Assembly assembly, string updatePathUri, string updateTrack, string updateToken, string tempInstallPath, string installerFileName, int attempts)
    {
        _currentVersion = assembly.GetName().Version;
        _updateUri = new Uri(updatePathUri);
        _track = updateTrack;
        _tempInstallPath = string.IsNullOrEmpty(tempInstallPath) ? Path.GetTempPath() : tempInstallPath;
        _installerFileName = installerFileName;
        _attempts = Math.Max(1, attempts);
        if (!string.IsNullOrEmpty(updateToken))
        {
            _http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", updateToken);
        }
    }

    public async Task<bool> PerformUpdateAsync()
    {
        try
        {
            var release = JObject.Parse(await _http.GetStringAsync(_updateUri))[_track];
            if (release is null || !Version.TryParse((string)release["version"], out Version remote) || remote <= _currentVersion)
            {
                return false;
            }

            var installerUri = new Uri(_updateUri, (string)release["url"]);
            string fileName = string.IsNullOrEmpty(_installerFileName) ? Path.GetFileName(installerUri.LocalPath) : _installerFileName;
            Directory.CreateDirectory(_tempInstallPath);
            string installer = Path.Combine(_tempInstallPath, string.IsNullOrEmpty(fileName) ? "setup.exe" : fileName);
            for (int attempt = 1; ; attempt++)
            {
                try
                {
                    File.WriteAllBytes(installer, await _http.GetByteArrayAsync(installerUri));
                    break;
                }
                catch (HttpRequestException) when (attempt < _attempts)
                {
                }
            }

            // An .exe is started directly (under Mono a .NET exe runs through mono); other installers through the shell.
            bool exe = string.Equals(Path.GetExtension(installer), ".exe", StringComparison.OrdinalIgnoreCase);
            Process.Start(new ProcessStartInfo(installer, (string)release["runParams"] ?? string.Empty) { UseShellExecute = !exe })?.Dispose();
            return true;
        }
        catch (Exception e)
        {
            Trace.TraceWarning($"Update check at {_updateUri} (track {_track}) failed: {e.Message}");
            return false;
        }
    }

    public void Dispose() => _http.Dispose();
}
