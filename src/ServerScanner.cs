/*
 * Scans the IPv4 subnets of this machine's active interfaces for hosts with a given TCP port open,
 * then asks each open host for its about JSON over HTTPS and keeps only devices whose vendor or
 * product field matches. ScanAsync builds an ordered, deduplicated target list capped at MaxHosts.
 * It then probes all targets concurrently under a semaphore through PortOpen, About and
 * ReverseName, and finally merges results that report the same certificate fingerprint. Cancelling
 * the caller's token ends the whole scan, while a timeout or network error on one host only drops
 * that host.
 */
using System.Text.Json;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;

namespace VelvaRex;

/// <summary>
/// Znajduje serwery Brirevan Industry w sieci lokalnej. Kazdy host z otwartym portem pytamy o /api/about,
/// a serwery widoczne pod kilkoma adresami laczymy po odcisku certyfikatu (tlsFingerprint).
/// Adresy tej maszyny oznaczamy jako lokalne.
/// </summary>
public static class ServerScanner
{
    public const int DefaultPort = 8443;
    const int ConnectTimeoutMs = 700;
    const int MaxParallel = 256;
    /// <summary>
    /// The cap covers all interfaces together, so once it is reached, later interfaces in sorted
    /// order are cut short or skipped.
    /// </summary>
    const int MaxHosts = 1024; // /22

    public sealed class Found
    {
        public string Url { get; set; }
        public string Ip { get; set; }
        public string? Host { get; set; }
        public string Product { get; set; }
        public string Version { get; set; }
        public bool Local { get; set; }
        /// <summary>
        /// Used only as the grouping key when results are merged; it is empty when the server sends
        /// none, and then the IP is used instead.
        /// </summary>
        internal string Fingerprint { get; set; }
    }

    /// <summary>Wszystkie kandydatury, a z nich jedno sondowanie na kazde: wiele adresow tego samego maszyny nie mnozy prob.</summary>
    public static async Task<(List<Found> Servers, int Probed, List<string> Networks)> ScanAsync(int port, CancellationToken ct)
    {
        // own marks results as Local, seen stops subnets shared by several interfaces from being
        // queued twice, and networks is reported back to the caller.
        var own = new HashSet<IPAddress>();
        var targets = new List<IPAddress>();
        var seen = new HashSet<uint>();
        var networks = new List<string>();
        // Najpierw sieci z brama, potem bez; w kazdej grupie fizyczne przed wirtualnymi. Zeby limit przycinal ogon, a nie serce.
        var ifaces = new List<(int klasa, IPAddress ip, int prefix)>();
        foreach (var ni in NetworkInterface.GetAllNetworkInterfaces())
        {
            if (ni.OperationalStatus != OperationalStatus.Up) continue;
            if (ni.NetworkInterfaceType == NetworkInterfaceType.Loopback) continue;
            if (ni.NetworkInterfaceType == NetworkInterfaceType.Tunnel) continue;
            IPInterfaceProperties p;
            try { p = ni.GetIPProperties(); } catch { continue; }
            var router = p.GatewayAddresses.Any(g => g.Address.AddressFamily == AddressFamily.InterNetwork
                                                     && !g.Address.Equals(IPAddress.Any));
            var n = (ni.Name + " " + ni.Description).ToLowerInvariant();
            bool wirtualny = n.Contains("vethernet") || n.Contains("hyper-v") || n.Contains("wsl")
                             || n.Contains("vmware") || n.Contains("virtualbox") || n.Contains("docker")
                             || n.Contains("virtual");
            // Gives 0 for physical with gateway, 1 for virtual with gateway, 2 for physical
            // without and 3 for virtual without; OrderBy is stable, so equal classes keep
            // enumeration order.
            int klasa = (router ? 0 : 2) + (wirtualny ? 1 : 0);
            foreach (var ua in p.UnicastAddresses)
            {
                if (ua.Address.AddressFamily != AddressFamily.InterNetwork) continue;
                var o = ua.Address.GetAddressBytes();
                if (o[0] == 169 && o[1] == 254) continue; // APIPA: sieci na siebie nie wyjdzie
                own.Add(ua.Address);
                int prefix = ua.PrefixLength;
                // A missing or out-of-range prefix falls back to /24.
                if (prefix <= 0 || prefix > 32) prefix = 24;
                // Siec szersza niz /22 przekroczylaby limit hostow, wiec skanujemy wtedy tylko wlasna /24.
                if (prefix < 22) prefix = 24;
                ifaces.Add((klasa, ua.Address, prefix));
            }
        }
        foreach (var (klasa, address, prefix) in ifaces.OrderBy(x => x.klasa))
        {
            if (targets.Count >= MaxHosts) break;
            uint bytes = ToUInt(address);
            uint mask = uint.MaxValue << (32 - prefix);
            uint network = bytes & mask;
            uint broadcast = network | ~mask;
            networks.Add($"{ToIp(network)}/{prefix}");
            // For /31 and /32 there are no network and broadcast addresses to skip, so every
            // address is probed; a /32 yields just the interface address.
            uint first = prefix >= 31 ? network : network + 1;
            uint last = prefix >= 31 ? broadcast : broadcast - 1;
            for (uint a = first; a <= last && targets.Count < MaxHosts; a++)
            {
                if (!seen.Add(a)) continue;
                targets.Add(ToIp(a));
            }
        }

        // The queue index of each target lets results be sorted the same way regardless of which
        // probe finishes first.
        var order = new Dictionary<IPAddress, int>();
        for (int i = 0; i < targets.Count; i++) order[targets[i]] = i;
        var found = new List<Found>();
        using var gate = new SemaphoreSlim(MaxParallel);
        using var http = AboutClient();
        await Task.WhenAll(targets.Select(async ip =>
        {
            // The wait sits outside the try, so a wait cancelled before the semaphore is acquired
            // never reaches the Release in finally.
            await gate.WaitAsync(ct);
            // A cancellation from the caller is rethrown so that WhenAll ends with it, while any
            // other failure on this host is swallowed and the host is skipped.
            try
            {
                if (!await PortOpen(ip, port, ct)) return;
                var f = await About(http, ip, port, ct);
                if (f is null) return;
                f.Local = own.Contains(ip);
                f.Host = await ReverseName(ip);
                // Lambdas run concurrently, so the shared list needs the lock.
                lock (found) found.Add(f);
            }
            catch (OperationCanceledException) { throw; }
            catch { }
            finally { gate.Release(); }
        }));

        // Tozsamosc to klucz: ten sam serwer widzialny z kilku IP to jeden wpis (sa nadmiarowe bramki z produktem na porcie)
        var list = found.OrderBy(x => order[IPAddress.Parse(x.Ip)])
            .GroupBy(x => string.IsNullOrEmpty(x.Fingerprint) ? x.Ip : x.Fingerprint, StringComparer.OrdinalIgnoreCase)
            .Select(g => { var best = g.First(); best.Host ??= g.Select(y => y.Host).FirstOrDefault(h => h != null); return best; })
            .ToList();
        // Within each fingerprint group, the entry queued first is kept and takes the first
        // non-null Host from the others; Probed counts queued addresses, not open ports.
        return (list, targets.Count, networks.Distinct().ToList());
    }

    static async Task<bool> PortOpen(IPAddress ip, int port, CancellationToken ct)
    {
        using var s = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
        using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        // The linked token fires either on caller cancellation or after 700 ms, and the when
        // filter below tells the two apart.
        cts.CancelAfter(ConnectTimeoutMs);
        try { await s.ConnectAsync(new IPEndPoint(ip, port), cts.Token); return true; }
        // Przekroczony czas polaczenia traktujemy jak zamkniety port.
        catch (OperationCanceledException) when (!ct.IsCancellationRequested) { return false; }
        catch (SocketException) { return false; }
    }

    // Serwery wystawiaja certyfikaty self-signed, wiec przy wykrywaniu nie sprawdzamy lancucha; serwery rozrozniamy po odcisku z /api/about.
    static HttpClient AboutClient() => new(new SocketsHttpHandler
    {
        AllowAutoRedirect = false,
        UseCookies = false,
        ConnectTimeout = TimeSpan.FromSeconds(3),
        SslOptions = { RemoteCertificateValidationCallback = (_, _, _, _) => true }
    }) { Timeout = TimeSpan.FromSeconds(4) };

    static async Task<Found?> About(HttpClient http, IPAddress ip, int port, CancellationToken ct)
    {
        // The base URL without a path is what Found.Url keeps.
        var url = $"https://{ip}:{port}";
        string s;
        try
        {
            using var resp = await http.GetAsync(url + "/api/about", ct);
            // Redirects are not followed, so a 3xx also counts as no server.
            if (!resp.IsSuccessStatusCode) return null;
            s = await resp.Content.ReadAsStringAsync(ct);
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested) { return null; }
        catch (HttpRequestException) { return null; }
        try
        {
            using var doc = JsonDocument.Parse(s);
            var root = doc.RootElement;
            // A key that is missing or not a string becomes an empty string, so the comparisons
            // below simply fail instead of throwing.
            string S(string k) => root.TryGetProperty(k, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString()! : "";
            var product = S("product");
            // Przyjmujemy tylko urzadzenia z naszego ekosystemu: po marce albo po nazwie produktu.
            bool ours = S("vendor").Equals("brirevan", StringComparison.OrdinalIgnoreCase)
                || product.Equals("INDUSTRY", StringComparison.OrdinalIgnoreCase)
                || product.Equals("LUPEDA", StringComparison.OrdinalIgnoreCase);
            if (!ours) return null;
            return new Found { Url = url, Ip = ip.ToString(), Product = product, Version = S("version"),
                               Fingerprint = S("tlsFingerprint") };
        }
        catch (JsonException) { return null; }
    }

    // Nazwa z reverse DNS, o ile przyjdzie w 1,5 s; nazwa rowna samemu adresowi to brak nazwy.
    static async Task<string?> ReverseName(IPAddress ip)
    {
        try
        {
            var task = Dns.GetHostEntryAsync(ip);
            // The caller's token is not used here; on timeout the lookup keeps running and its
            // result is discarded.
            if (await Task.WhenAny(task, Task.Delay(1500)) != task) return null;
            // The task has completed by now, so Result does not block; a failed lookup throws and
            // ends in the catch.
            var h = task.Result.HostName;
            return string.IsNullOrEmpty(h) || h == ip.ToString() ? null : h;
        }
        catch { return null; }
    }

    static uint ToUInt(IPAddress a) { var b = a.GetAddressBytes(); return (uint)b[0] << 24 | (uint)b[1] << 16 | (uint)b[2] << 8 | b[3]; }
    /// <summary>
    /// The inverse of ToUInt.
    /// </summary>
    static IPAddress ToIp(uint v) => new(new[] { (byte)(v >> 24), (byte)(v >> 16), (byte)(v >> 8), (byte)v });
}
