using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using Newtonsoft.Json;

namespace Ralmelix.Core
{
    /// <summary>
    /// Resolves the API host through a list of DNS-over-HTTPS providers instead of relying on the
    /// platform resolver alone.
    ///
    /// The providers are raced in order, each started a short stagger after the one before it; the
    /// first answer with addresses wins the whole race and answers are never merged. A provider that
    /// is unreachable, or has no record for a host, is cooled down and not asked again for a while.
    ///
    /// A background resolution proves its answer against the service (see Prove) before it replaces
    /// what is cached; an answer none of whose addresses pass is dropped. Settled answers are kept in
    /// a store so the next launch can start from them for a short time.
    /// </summary>
    public sealed class ApiDns
    {
        /// <summary>
        /// The longest a single request to a provider may take.
        /// </summary>
        public static readonly TimeSpan ResolverTimeout = TimeSpan.FromSeconds(3);

        public static ApiDns Shared
        {
            get { return shared.Value; }
        }

        const double EntryTtlSeconds = 300;
        const double MinTtlSeconds = 30;
        const double MaxTtlSeconds = 600;
        const double ProviderCooldownSeconds = 60;
        const double ProviderStaggerSeconds = 0.15;
        /// <summary>
        /// Stored answers older than this are ignored, so a stored address cannot sit for months and
        /// then be treated as current.
        /// </summary>
        const double PersistedMaxAgeSeconds = 24 * 60 * 60;
        /// <summary>
        /// An unchanged answer is written back only once the stored stamp is at least this old.
        /// </summary>
        const double StoredAtRefreshSeconds = 60 * 60;
        /// <summary>
        /// The life of an address taken over from the last launch. Deliberately short: see Seed.
        /// </summary>
        const double PersistedSeedTtlSeconds = 60;
        /// <summary>
        /// At most this many addresses of one candidate are proved before the candidate is given up.
        /// </summary>
        const int MaxProveAttempts = 3;
        /// <summary>
        /// Guards every per-host dictionary and set below, plus the persistence queue.
        /// </summary>
        readonly object gate = new object();
        readonly Dictionary<string, CacheEntry> cache = new Dictionary<string, CacheEntry>();
        /// <summary>
        /// Index into the cached entry's address list. Missing means 0.
        /// </summary>
        readonly Dictionary<string, int> cursor = new Dictionary<string, int>();
        readonly Dictionary<string, string> resolvedBy = new Dictionary<string, string>();
        /// <summary>
        /// Keys are either a provider name (blocked for all hosts) or Key(provider, host).
        /// </summary>
        readonly Dictionary<string, DateTime> blockedUntil = new Dictionary<string, DateTime>();
        readonly HashSet<string> inFlight = new HashSet<string>();
        /// <summary>
        /// Hosts whose last resolution was dropped. Distinct from in-flight so Invalidate still restarts
        /// the recovery for a host that has nothing cached.
        /// </summary>
        readonly HashSet<string> abandoned = new HashSet<string>();
        /// <summary>
        /// Which resolution is current, by host. A recovery writes into the cache, and an older one
        /// finishing late must not overwrite the answer of the one that replaced it.
        /// </summary>
        readonly Dictionary<string, int> recoveryGenerations = new Dictionary<string, int>();
        /// <summary>
        /// The URL each host was resolved for, so the proof asks the place the caller is about to ask
        /// - including its own path rather than a bare root the service need not answer at.
        /// </summary>
        readonly Dictionary<string, string> serviceUrls = new Dictionary<string, string>();
        /// <summary>
        /// Guards the one-time seeding from the store.
        /// </summary>
        readonly object seedGate = new object();
        /// <summary>
        /// Serializes store I/O, so queued persistence ops are applied in order.
        /// </summary>
        readonly object storeGate = new object();
        /// <summary>
        /// Persistence work queued under the gate, where mutations are already ordered, and written to
        /// the store by the caller after the gate is released.
        /// </summary>
        readonly List<PersistOp> pendingPersistOps = new List<PersistOp>();
        enum PersistOpKind
        {
            Write,
            Forget,
        }
        sealed class PersistOp
        {
            public PersistOpKind Kind;
            public string Hostname;
            public List<string> Addresses;
        }
        readonly object proveGate = new object();
        Func<string, string, Task<bool>> storedProve;
        bool seeded;

        /// <summary>
        /// Confirms a candidate address serves the application, as a request for the given service URL
        /// would. Without it a candidate is committed on the word of whoever resolved it.
        /// </summary>
        public Func<string, string, Task<bool>> Prove
        {
            // Locked so a Prove set on one thread is seen by recoveries on others.
            get { lock (proveGate) return storedProve; }
            set { lock (proveGate) storedProve = value; }
        }

        /// <summary>
        /// Where a settled answer is remembered, so a later launch can start on it. Null keeps the
        /// previous behaviour of remembering nothing between launches.
        /// </summary>
        readonly IApiStateStore store;
        readonly IList<IDnsProvider> providers;
        readonly double ttlSeconds;
        readonly double cooldownSeconds;
        readonly double staggerSeconds;
        readonly Func<DateTime> now;
        readonly Action<string> log;

        public ApiDns(IList<IDnsProvider> providers, IApiStateStore store = null, double? ttlSeconds = null,
                      double? cooldownSeconds = null, double? staggerSeconds = null,
                      Func<DateTime> now = null, Action<string> log = null)
        {
            this.providers = providers;
            this.store = store;
            this.ttlSeconds = ttlSeconds ?? EntryTtlSeconds;
            this.cooldownSeconds = cooldownSeconds ?? ProviderCooldownSeconds;
            this.staggerSeconds = staggerSeconds ?? ProviderStaggerSeconds;
            this.now = now ?? (() => DateTime.UtcNow);
            // Every default log line is prefixed so it can be told apart.
            this.log = log ?? (message => Logger.Info("ApiDns: " + message));
        }

        /// <summary>
        /// The client used to ask a provider: the resolver timeout and a browser User-Agent.
        /// </summary>
        public static HttpClient CreateResolverClient()
        {
            return new HttpClient
            {
                Timeout = ResolverTimeout,
                DefaultRequestHeaders = { {"User-Agent", UserAgent.Browser()} }
            };
        }

        public static IList<IDnsProvider> DefaultProviders()
        {
            // One client is shared by every default provider.
            var client = CreateResolverClient();
            // List order is race order: earlier providers start first.
            return new List<IDnsProvider>
            {
                new DohDnsProvider("360-doh", "https://101.198.193.29/resolve", client, null),
                new DohDnsProvider("alidns-doh", "https://223.5.5.5/resolve", client, null),
                new DohDnsProvider("alidns-doh-2", "https://223.6.6.6/resolve", client, null),
                new DohDnsProvider("google-doh", "https://8.8.8.8/resolve", client, null),
                new DohDnsProvider("cloudflare-doh", "https://1.1.1.1/dns-query",
                    client, "application/dns-json"),
            };
        }

        /// <summary>
        /// Dotted IPv4 only: four decimal groups of at most three digits, no leading zeroes, each 0-255,
        /// nothing else. Not trusted or usable - see IsUsableApiAddress.
        /// </summary>
        public static string ParseIPv4Literal(string value)
        {
            if (value == null)
                return null;
            var text = value.Trim();
            var parts = text.Split('.');
            if (parts.Length != 4)
                return null;
            foreach (var part in parts)
            {
                if (part.Length == 0 || part.Length > 3)
                    return null;
                // char.IsDigit also accepts non-ASCII decimal digits, such as Arabic-Indic ones.
                // The c > '9' test rejects them, so only '0' to '9' pass.
                if (!part.All(char.IsDigit) || part.Any(c => c > '9'))
                    return null;
                // "010" is rejected, so each address has a single spelling. "0" itself is allowed.
                if (part.Length > 1 && part[0] == '0')
                    return null;
                // NumberStyles.None also refuses signs and inner whitespace. At most three digits
                // means the 0 bound is never hit, but 256 to 999 are.
                if (!int.TryParse(part, System.Globalization.NumberStyles.None,
                        System.Globalization.CultureInfo.InvariantCulture, out var number)
                    || number < 0 || number > 255)
                    return null;
            }
            // The trimmed text is returned, so callers compare and store it without surrounding
            // spaces.
            return text;
        }

        /// <summary>
        /// An address that could be the API. Not the same as a valid address: 0.0.0.0/8, loopback,
        /// RFC1918, link-local, CGNAT (RFC6598) and 224 and above are valid addresses that cannot be
        /// the service.
        /// </summary>
        public static bool IsUsableApiAddress(string literal)
        {
            if (ParseIPv4Literal(literal) == null)
                return false;
            // Safe to parse without checks: the literal has just been validated as four groups of
            // 0 to 255.
            var octets = literal.Trim().Split('.')
                .Select(p => int.Parse(p, System.Globalization.CultureInfo.InvariantCulture)).ToArray();
            if (octets[0] == 0)
                return false;
            if (octets[0] == 10)
                return false;
            if (octets[0] == 127)
                return false;
            if (octets[0] == 100 && octets[1] >= 64 && octets[1] <= 127)
                return false;
            if (octets[0] == 169 && octets[1] == 254)
                return false;
            if (octets[0] == 192 && octets[1] == 168)
                return false;
            if (octets[0] == 172 && octets[1] >= 16 && octets[1] <= 31)
                return false;
            // Covers multicast and everything above it, up to 255.255.255.255.
            if (octets[0] >= 224)
                return false;
            return true;
        }

        /// <summary>
        /// Rewrites a request for the API URL onto the resolved address, carrying the original host as
        /// the Host header. Never invents an address: with nothing usable the url is given back unchanged.
        /// </summary>
        public ResolvedRequest ApplyResolvedAddress(string url)
        {
            Uri uri;
            if (!Uri.TryCreate(url, UriKind.Absolute, out uri))
                return new ResolvedRequest { Url = url };
            // Stored before the literal check, so a URL given with an address still tells Prove
            // where to ask.
            lock (gate)
                serviceUrls[uri.Host] = url; // remembered even for a literal, so Prove knows the URL
            if (ParseIPv4Literal(uri.Host) != null)
                return new ResolvedRequest { Url = url };
            var address = Address(uri.Host);
            if (address != null)
            {
                // The cached address may be rejected by the static overload, in which case the
                // original URL is used.
                var resolved = ApplyResolvedAddress(url, address);
                if (resolved != null)
                {
                    log(uri.Host + uri.AbsolutePath + " goes to " + address);
                    return resolved;
                }
            }
            return new ResolvedRequest { Url = url };
        }

        /// <summary>
        /// The same rewrite with the address already in hand. Null when the url does not parse, its
        /// host is already an address, or the address is not one.
        /// </summary>
        public static ResolvedRequest ApplyResolvedAddress(string url, string address)
        {
            Uri uri;
            if (!Uri.TryCreate(url, UriKind.Absolute, out uri))
                return null;
            // Null here makes the instance overload fall back to the original URL.
            if (ParseIPv4Literal(uri.Host) != null || ParseIPv4Literal(address) == null)
                return null;
            var builder = new UriBuilder(uri) { Host = address };
            // A default port is left out of the rewritten URL.
            if (uri.IsDefaultPort)
                builder.Port = -1;
            // Up to the path, with no trailing slash, and the query are kept.
            return new ResolvedRequest
            {
                Url = builder.Uri.GetLeftPart(UriPartial.Path).TrimEnd('/') + uri.Query,
                HostHeader = uri.Host
            };
        }

        /// <summary>
        /// Who resolved this host ("seed" for an answer from the last launch). Null when it is a
        /// literal or was not resolved through us.
        /// </summary>
        public string Provenance(string hostname)
        {
            if (hostname == null || ParseIPv4Literal(hostname) != null)
                return null;
            lock (gate)
            {
                string who;
                return resolvedBy.TryGetValue(hostname, out who) ? who : null;
            }
        }

        /// <summary>
        /// The address currently in use; a host is tried one address at a time (see Advance). Null when
        /// nothing has been resolved.
        /// </summary>
        public string Address(string hostname)
        {
            var literal = ParseIPv4Literal(hostname);
            if (literal != null)
                return literal;
            // May seed from the store and start a background refresh as a side effect.
            var all = Addresses(hostname);
            if (all == null || all.Count == 0)
                return null;
            int index;
            lock (gate)
            {
                if (!cursor.TryGetValue(hostname, out index))
                    index = 0;
            }
            // Falls back to the first address if the cursor outlived a shorter list.
            return index >= all.Count ? all[0] : all[index];
        }

        /// <summary>
        /// Resolved addresses already in hand, without waiting on the network. Null when nothing is
        /// cached for the host.
        ///
        /// A stale answer is returned as-is, so staleness costs no latency; but an entry past its TTL is
        /// refreshed in the background at once.
        /// </summary>
        public IList<string> Addresses(string hostname)
        {
            var literal = ParseIPv4Literal(hostname);
            if (literal != null)
                return new List<string> { literal };
            // The answers saved by the last launch are loaded before the cache is read.
            SeedFromStoreIfNeeded();
            bool stale;
            List<string> addresses;
            lock (gate)
            {
                CacheEntry entry;
                if (!cache.TryGetValue(hostname, out entry))
                    return null;
                // Less-or-equal, so an entry NetworkChanged set to now is already stale on the
                // next read.
                stale = entry.ExpiresAt <= now();
                addresses = entry.Addresses;
            }
            if (stale)
                RefreshInBackground(hostname);
            return addresses;
        }

        void RefreshInBackground(string hostname)
        {
            int generation;
            lock (gate)
            {
                // One recovery per host: a second stale read while one runs only serves the old
                // answer.
                if (inFlight.Contains(hostname))
                    return;
                generation = NextGenerationLocked(hostname);
                inFlight.Add(hostname);
            }
            log(hostname + " is past its ttl - refreshing while serving the old address");
            RunRecovery(hostname, generation);
        }

        void RunRecovery(string hostname, int generation)
        {
            Task.Run(async () =>
            {
                try
                {
                    var candidate = await RaceAsync(hostname).ConfigureAwait(false);
                    // Checked before the result is used, since a newer run may now own the host.
                    if (!IsCurrentRecovery(hostname, generation))
                        return; // superseded - the newer run now owns the host
                    if (candidate == null)
                    {
                        // No answer: the host is marked abandoned if nothing is cached for it.
                        Abandon(hostname, generation);
                        FinishRecovery(hostname, generation);
                        return;
                    }
                    // ProveCandidateAsync finishes the recovery itself on every path except when
                    // superseded, where the in-flight mark belongs to the newer run and must not
                    // be cleared.
                    await ProveCandidateAsync(candidate, hostname, generation).ConfigureAwait(false);
                }
                catch (Exception error)
                {
                    // Clearing the mark here keeps a throwing run from blocking every later
                    // refresh of the host.
                    log("recovery for " + hostname + " failed: " + error.Message);
                    Abandon(hostname, generation);
                    FinishRecovery(hostname, generation);
                }
            });
        }

        /// <summary>
        /// Gives the address in hand, or races the providers and stores the first answer unless a
        /// recovery for the host is running or started meanwhile. Null when no provider answered.
        /// </summary>
        public async Task<string> ResolveAsync(string hostname)
        {
            if (string.IsNullOrEmpty(hostname))
                return null;
            var cached = Address(hostname);
            if (cached != null)
                return cached;
            // Read before the race, so an answer is not stored over a recovery started meanwhile.
            var generation = CurrentGeneration(hostname);
            var candidate = await RaceAsync(hostname).ConfigureAwait(false);
            if (candidate == null)
                return null;
            StoreIfUncontended(candidate, hostname, generation);
            // The first address is returned even when a recovery kept it out of the cache.
            return candidate.Addresses[0];
        }

        /// <summary>
        /// Resolves the host in a URL. Null for a URL with no host to resolve.
        /// </summary>
        public async Task<string> ResolveUrlAsync(string url)
        {
            Uri uri;
            if (!Uri.TryCreate(url, UriKind.Absolute, out uri))
                return null;
            lock (gate)
                serviceUrls[uri.Host] = url;
            return await ResolveAsync(uri.Host).ConfigureAwait(false);
        }

        sealed class ResolutionCandidate
        {
            public IList<string> Addresses;
            /// <summary>
            /// Null when the provider gave none. EffectiveTtl then uses the default.
            /// </summary>
            public double? Ttl;
            public string Provider;
        }

        /// <summary>
        /// Whether a race has been settled, and how many providers are still out.
        /// </summary>
        sealed class RaceState
        {
            bool settled;
            int outstanding;
            readonly object gate = new object();

            public RaceState(int outstanding)
            {
                this.outstanding = outstanding;
            }

            public bool IsSettled
            {
                get { lock (gate) return settled; }
            }

            public bool Settle()
            {
                lock (gate)
                {
                    if (settled)
                        return false;
                    settled = true;
                    return true;
                }
            }

            public bool Retire()
            {
                lock (gate)
                {
                    outstanding--;
                    // Only the last provider to retire sees zero. Providers that settled never
                    // retire, so a won race never reports a fallback.
                    return !settled && outstanding <= 0;
                }
            }
        }

        /// <summary>
        /// Asks every provider that is not cooling down, each started a stagger after the one before
        /// it, and settles on the first answer with addresses. No answer is ranked against another, so
        /// the delay is the first answer, whoever it came from. Null when every provider was
        /// unreachable or had no record, which leaves the host to the platform resolver.
        /// </summary>
        Task<ResolutionCandidate> RaceAsync(string hostname)
        {
            // Only providers that are not cooling down are asked.
            var active = providers.Where(p => !IsCoolingDown(p.Name, hostname)).ToList();
            if (active.Count == 0)
            {
                log("every provider is cooling down for " + hostname);
                return Task.FromResult<ResolutionCandidate>(null);
            }
            var state = new RaceState(active.Count);
            var completion = new TaskCompletionSource<ResolutionCandidate>();
            for (var i = 0; i < active.Count; i++)
            {
                var provider = active[i];
                // With the default 0.15 s and five providers, starts are at 0, 0.15, 0.3, 0.45 and
                // 0.6 s.
                var delay = TimeSpan.FromSeconds(staggerSeconds * i);
                Task.Run(async () =>
                {
                    try
                    {
                        if (delay > TimeSpan.Zero)
                            await Task.Delay(delay).ConfigureAwait(false);
                        // A provider whose stagger ends after the race is settled is never asked
                        // at all.
                        if (state.IsSettled)
                        {
                            state.Retire();
                            return;
                        }
                        var answer = await provider.ResolveAsync(hostname).ConfigureAwait(false);
                        Consume(answer, provider, hostname, state, completion);
                    }
                    catch (Exception error)
                    {
                        log(provider.Name + " threw: " + error.Message);
                        // A throwing provider is treated as unreachable and cooled down for every
                        // host.
                        Consume(DnsAnswer.Unavailable, provider, hostname, state, completion);
                    }
                });
            }
            return completion.Task;
        }

        void Consume(DnsAnswer answer, IDnsProvider provider, string hostname,
                     RaceState state, TaskCompletionSource<ResolutionCandidate> completion)
        {
            switch (answer.Kind)
            {
                case DnsAnswerKind.Resolved:
                    // A resolved answer without addresses does not settle the race.
                    if (answer.Addresses.Count == 0)
                    {
                        SettleIfLast(hostname, state, completion);
                        return;
                    }
                    // Cleared even for a late answer: the provider did answer.
                    ClearCooldown(provider.Name, hostname);
                    if (!state.Settle())
                    {
                        log(provider.Name + " also answered for " + hostname + ", too late");
                        return;
                    }
                    log(provider.Name + " resolved " + hostname + " -> " + answer.Addresses[0]
                        + " (ttl " + ((int)EffectiveTtl(answer.TtlSeconds)) + "s)");
                    completion.TrySetResult(new ResolutionCandidate
                    {
                        Addresses = answer.Addresses,
                        Ttl = answer.TtlSeconds,
                        Provider = provider.Name
                    });
                    break;
                case DnsAnswerKind.Unavailable:
                    log(provider.Name + " was unreachable");
                    // Unreachable cools the provider down for every host, while no-record below
                    // cools it down only for this host.
                    Block(provider.Name);
                    SettleIfLast(hostname, state, completion);
                    break;
                default:
                    log(provider.Name + " had no record for " + hostname);
                    Block(Key(provider.Name, hostname));
                    SettleIfLast(hostname, state, completion);
                    break;
            }
        }

        void SettleIfLast(string hostname, RaceState state, TaskCompletionSource<ResolutionCandidate> completion)
        {
            if (!state.Retire())
                return;
            log("falling back to the platform resolver for " + hostname);
            completion.TrySetResult(null);
        }

        /// <summary>
        /// Forgets what <paramref name="hostname"/> resolved to and starts a new resolution in the
        /// background.
        /// </summary>
        public void Invalidate(string hostname)
        {
            if (string.IsNullOrEmpty(hostname))
                return;
            int generation;
            lock (gate)
            {
                // A host with nothing cached is only restarted when it was abandoned and no
                // resolution is running for it.
                var wasCached = cache.Remove(hostname);
                if (!wasCached && !abandoned.Contains(hostname))
                    return;
                // For an abandoned host with nothing cached, a run already in flight is left to
                // finish rather than restarted.
                if (!wasCached)
                {
                    if (inFlight.Contains(hostname))
                        return;
                }
                abandoned.Remove(hostname);
                cursor.Remove(hostname);
                resolvedBy.Remove(hostname);
                generation = NextGenerationLocked(hostname);
                inFlight.Add(hostname);
                // Queued under the gate, so this Forget lands in the queue in the same order as
                // the cache change it mirrors. It is written only after the gate is released.
                ForgetPersistedLocked(hostname);
            }
            FlushPersistedOps();
            RunRecovery(hostname, generation);
        }

        /// <summary>
        /// Advance for the host of <paramref name="serviceUrl"/>, remembering the URL for the proof.
        /// False for a URL that does not parse.
        /// </summary>
        public bool AdvanceUrl(string serviceUrl)
        {
            Uri uri;
            if (!Uri.TryCreate(serviceUrl, UriKind.Absolute, out uri))
                return false;
            lock (gate)
                serviceUrls[uri.Host] = serviceUrl;
            return Advance(uri.Host);
        }

        /// <summary>
        /// Invalidate for the host of <paramref name="serviceUrl"/>, remembering the URL for the proof.
        /// </summary>
        public void InvalidateUrl(string serviceUrl)
        {
            Uri uri;
            if (!Uri.TryCreate(serviceUrl, UriKind.Absolute, out uri))
                return;
            lock (gate)
                serviceUrls[uri.Host] = serviceUrl;
            Invalidate(uri.Host);
        }

        /// <summary>
        /// Steps <paramref name="hostname"/> to its next address. Returns false when there is none left,
        /// and then invalidates the host.
        /// </summary>
        public bool Advance(string hostname)
        {
            if (StepAddress(hostname))
                return true;
            log(hostname + " has no addresses left");
            // Invalidate clears the cache entry and starts a new resolution in the background.
            Invalidate(hostname);
            return false;
        }

        bool StepAddress(string hostname)
        {
            if (string.IsNullOrEmpty(hostname) || ParseIPv4Literal(hostname) != null)
                return false;
            string next = null;
            lock (gate)
            {
                CacheEntry entry;
                if (!cache.TryGetValue(hostname, out entry))
                    return false;
                int current;
                // Missing cursor reads as 0. With 3 addresses and cursor 2, the next index is 3,
                // so nothing is left.
                cursor.TryGetValue(hostname, out current);
                var index = current + 1;
                if (index >= entry.Addresses.Count)
                    return false;
                cursor[hostname] = index;
                next = entry.Addresses[index];
            }
            log(hostname + " moving to its next address -> " + next);
            return true;
        }

        /// <summary>
        /// Forgets everything recorded for <paramref name="hostname"/> and marks it abandoned, unless a
        /// newer recovery owns the host.
        /// </summary>
        void Drop(string hostname, int generation)
        {
            lock (gate)
            {
                if (!IsCurrentRecoveryLocked(hostname, generation))
                    return; // superseded: do not remove the cache entry the current resolution is about to write
                cache.Remove(hostname);
                cursor.Remove(hostname);
                resolvedBy.Remove(hostname);
                abandoned.Add(hostname);
                ForgetPersistedLocked(hostname);
            }
            FlushPersistedOps();
        }

        void Abandon(string hostname, int generation)
        {
            lock (gate)
            {
                // Only marked when nothing is cached, so a stale answer keeps being served after a
                // failed refresh.
                if (IsCurrentRecoveryLocked(hostname, generation) && !cache.ContainsKey(hostname))
                    abandoned.Add(hostname);
            }
        }

        /// <summary>
        /// Promotes the working address to the front of the list, so a later launch tries it first.
        /// </summary>
        public void Confirm(string hostname)
        {
            if (string.IsNullOrEmpty(hostname) || ParseIPv4Literal(hostname) != null)
                return;
            string working = null;
            lock (gate)
            {
                CacheEntry entry;
                int index;
                if (!cache.TryGetValue(hostname, out entry) || !cursor.TryGetValue(hostname, out index)
                    || index <= 0 || index >= entry.Addresses.Count)
                    return;
                // A new list is built rather than reordering in place, because Addresses hands out
                // the entry's list itself, and a caller still holding it must not see it change.
                var promoted = new List<string>(entry.Addresses);
                working = promoted[index];
                promoted.RemoveAt(index);
                promoted.Insert(0, working);
                entry.Addresses = promoted;
                // The promoted address is now at index 0, so the cursor follows it.
                cursor[hostname] = 0;
                PersistLocked(hostname, promoted);
            }
            FlushPersistedOps();
            log(hostname + " confirmed " + working + " - promoted for the next launch");
        }

        /// <summary>
        /// On a network change every cached answer is expired, so the next access refreshes it, and
        /// provider cooldowns are cleared: which provider was unreachable says nothing about the
        /// network we are on now. Resolutions still running are superseded.
        /// </summary>
        public void NetworkChanged()
        {
            int count;
            lock (gate)
            {
                blockedUntil.Clear();
                var expired = now();
                foreach (var host in cache.Keys.ToList())
                {
                    // Not removed - a host should keep something to serve while the refresh runs.
                    cache[host].ExpiresAt = expired;
                    if (inFlight.Contains(host))
                    {
                        // Bumping the generation and dropping the in-flight mark makes a running
                        // resolution stop at its next check, and lets the next stale read start a
                        // fresh one.
                        NextGenerationLocked(host);
                        inFlight.Remove(host);
                    }
                }
                count = cache.Count;
            }
            log("network changed - " + count + " host(s) expired, provider cooldowns cleared");
        }

        static string Key(string provider, string hostname)
        {
            // The NUL separator keeps a per-host key distinct from a bare provider name in the
            // same dictionary.
            return provider + "\0" + hostname;
        }

        bool IsCoolingDown(string provider, string hostname)
        {
            lock (gate)
            {
                var now = this.now();
                DateTime until;
                if (blockedUntil.TryGetValue(provider, out until) && until > now)
                    return true;
                if (blockedUntil.TryGetValue(Key(provider, hostname), out until) && until > now)
                    return true;
                return false;
            }
        }

        void Block(string key)
        {
            lock (gate)
                blockedUntil[key] = now().AddSeconds(cooldownSeconds);
        }

        /// <summary>
        /// The provider answered for this host, so both its own cooldown and the one for this host
        /// are lifted.
        /// </summary>
        void ClearCooldown(string provider, string hostname)
        {
            lock (gate)
            {
                blockedUntil.Remove(provider);
                blockedUntil.Remove(Key(provider, hostname));
            }
        }

        /// <summary>
        /// How long an answer is worth before it is asked again: its own ttl, kept between
        /// MinTtlSeconds and MaxTtlSeconds, or the default ttl when it has none.
        /// </summary>
        public double EffectiveTtl(double? supplied)
        {
            if (supplied == null || supplied.Value <= 0)
                return ttlSeconds;
            // For example, 5 s becomes 30, 3600 s becomes 600, and null or 0 falls back to the
            // configured default (300 unless overridden).
            return Math.Min(Math.Max(supplied.Value, MinTtlSeconds), MaxTtlSeconds);
        }

        /// <summary>
        /// Stores the answer unless a recovery for the host is running or started since
        /// <paramref name="generation"/> was read (see ResolveAsync). Returns whether it was stored.
        /// </summary>
        bool StoreIfUncontended(ResolutionCandidate candidate, string hostname, int generation)
        {
            bool contended;
            lock (gate)
            {
                int current;
                recoveryGenerations.TryGetValue(hostname, out current);
                // A recovery while we raced: the resolution that started it owns the host.
                contended = inFlight.Contains(hostname) || current != generation;
                if (!contended)
                {
                    // Copied, so the cache does not share a list with the provider's answer.
                    var addresses = new List<string>(candidate.Addresses);
                    cache[hostname] = new CacheEntry
                    {
                        Addresses = addresses,
                        ExpiresAt = now().AddSeconds(EffectiveTtl(candidate.Ttl))
                    };
                    cursor[hostname] = 0;
                    resolvedBy[hostname] = candidate.Provider;
                    abandoned.Remove(hostname);
                    PersistLocked(hostname, addresses);
                }
            }
            FlushPersistedOps();
            if (contended)
                log(hostname + " is being recovered - not adopting the unproven answer");
            return !contended;
        }

        /// <summary>
        /// Stores the candidate's addresses from <paramref name="addressIndex"/> on, if this recovery
        /// is still current. Reached once the address at that index has passed Prove, or when there
        /// is no Prove at all.
        /// </summary>
        bool Commit(ResolutionCandidate candidate, string hostname, int generation, int addressIndex)
        {
            bool committed;
            lock (gate)
            {
                committed = IsCurrentRecoveryLocked(hostname, generation)
                    && addressIndex >= 0 && addressIndex < candidate.Addresses.Count;
                if (committed)
                {
                    // Addresses before the proven one are dropped. For example, with a, b, c where
                    // b passed, the entry becomes b, c. Addresses past the proof budget are kept
                    // unproven.
                    var addresses = candidate.Addresses.Skip(addressIndex).ToList();
                    cache[hostname] = new CacheEntry
                    {
                        Addresses = addresses,
                        ExpiresAt = now().AddSeconds(EffectiveTtl(candidate.Ttl))
                    };
                    cursor[hostname] = 0;
                    resolvedBy[hostname] = candidate.Provider;
                    abandoned.Remove(hostname);
                    PersistLocked(hostname, addresses);
                }
            }
            FlushPersistedOps();
            return committed;
        }

        private ApiDns.PersistedAddresses LoadPersisted()
        {
            if (store == null)
                return null;
            var text = store.Read("api-dns.json");
            if (string.IsNullOrEmpty(text))
                return null;
            // A bad file means no seed, not a dead API.
            try
            {
                var loaded = JsonConvert.DeserializeObject<PersistedAddresses>(text);
                // Normalised so callers can use Hosts without a null check.
                if (loaded != null && loaded.Hosts == null)
                    loaded.Hosts = new Dictionary<string, List<string>>();
                return loaded;
            }
            catch (Exception)
            {
                return null;
            }
        }

        void WritePersisted(PersistedAddresses snapshot)
        {
            if (store == null)
                return;
            try { store.Write("api-dns.json", JsonConvert.SerializeObject(snapshot)); }
            catch (Exception error) { log("persisting addresses failed: " + error.Message); }
        }

        void PersistLocked(string hostname, List<string> addresses)
        {
            if (store == null)
                return;
            pendingPersistOps.Add(new PersistOp
            {
                Kind = PersistOpKind.Write,
                Hostname = hostname,
                Addresses = new List<string>(addresses)
            });
        }

        /// <summary>
        /// Queues removal of the host from the store.
        /// </summary>
        void ForgetPersistedLocked(string hostname)
        {
            if (store == null)
                return;
            pendingPersistOps.Add(new PersistOp { Kind = PersistOpKind.Forget, Hostname = hostname });
        }

        /// <summary>
        /// Writes pending persistence ops in FIFO order under the store lock, holding the gate only
        /// while taking the next op off the queue.
        /// </summary>
        void FlushPersistedOps()
        {
            if (store == null)
                return;
            // storeGate is held for the whole drain, so two flushing threads never interleave
            // their read-modify-write of the file. The gate is taken only to dequeue, never during
            // I/O. The lock order is therefore seedGate, then storeGate, then gate, and nothing
            // may flush while holding the gate. Whichever thread flushes also writes ops queued by
            // others.
            lock (storeGate)
            {
                while (true)
                {
                    PersistOp op;
                    lock (gate)
                    {
                        if (pendingPersistOps.Count == 0)
                            return;
                        op = pendingPersistOps[0];
                        pendingPersistOps.RemoveAt(0);
                    }
                    try
                    {
                        if (op.Kind == PersistOpKind.Write)
                            ApplyPersistWrite(op.Hostname, op.Addresses);
                        else
                            ApplyPersistForget(op.Hostname);
                    }
                    catch (Exception error) { log("persisting " + op.Hostname + " failed: " + error.Message); }
                }
            }
        }

        // An unchanged answer is written again only to refresh a stamp that is at least
        // StoredAtRefreshSeconds old; a changed answer is written at once with a new stamp.
        void ApplyPersistWrite(string hostname, List<string> addresses)
        {
            // No file or an unreadable one starts fresh, replacing whatever was there.
            var contents = LoadPersisted() ?? new PersistedAddresses { StoredAt = now(), Hosts = new Dictionary<string, List<string>>() };
            List<string> current;
            if (contents.Hosts.TryGetValue(hostname, out current) && current != null && current.SequenceEqual(addresses))
            {
                // StoredAt is one stamp for the whole file, so any write refreshes the age of
                // every host. An unchanged answer stamped 20 minutes ago is skipped, and one
                // stamped 2 hours ago is rewritten.
                if ((now() - contents.StoredAt).TotalSeconds < StoredAtRefreshSeconds)
                    return;
                contents.StoredAt = now();
                WritePersisted(contents);
                return;
            }
            contents.Hosts[hostname] = addresses;
            contents.StoredAt = now();
            WritePersisted(contents);
        }

        void ApplyPersistForget(string hostname)
        {
            var contents = LoadPersisted();
            // Nothing is written when the host is not stored.
            if (contents == null || !contents.Hosts.ContainsKey(hostname))
                return;
            contents.Hosts.Remove(hostname);
            WritePersisted(contents);
        }

        /// <summary>
        /// Uses the last run's answers as this run's starting point, once. Answers stored more than a
        /// day ago are ignored, only usable addresses are taken, and each seeded entry lives for
        /// PersistedSeedTtlSeconds rather than its resolved ttl, so it is refreshed soon after launch.
        /// Hosts already in the cache are left alone.
        /// </summary>
        void SeedFromStoreIfNeeded()
        {
            string line = null;
            lock (seedGate)
            {
                if (seeded)
                    return;
                // Set before loading, so a missing or bad file is not read again this run.
                seeded = true;
                // Queued writes go out before the store is read.
                FlushPersistedOps();
                var persisted = LoadPersisted();
                if (persisted == null)
                    return;
                var age = (now() - persisted.StoredAt).TotalSeconds;
                // A negative age means a stamp in the future, after a clock change, and is ignored
                // too.
                if (age < 0 || age > PersistedMaxAgeSeconds)
                {
                    line = "persisted addresses are out of date - ignored";
                }
                else
                {
                    var expiresAt = now().AddSeconds(PersistedSeedTtlSeconds);
                    lock (gate)
                    {
                        foreach (var entry in persisted.Hosts)
                        {
                            if (entry.Value == null || cache.ContainsKey(entry.Key))
                                continue;
                            // Re-parsed, so stored text is trimmed and anything that could not be
                            // the API is skipped.
                            var kept = entry.Value.Select(ParseIPv4Literal)
                                .Where(a => a != null && IsUsableApiAddress(a)).ToList();
                            if (kept.Count == 0)
                                continue;
                            // No cursor is set, so the seeded entry starts at its first address.
                            cache[entry.Key] = new CacheEntry { Addresses = kept, ExpiresAt = expiresAt };
                            resolvedBy[entry.Key] = "seed";
                        }
                    }
                    line = "seeded " + persisted.Hosts.Count + " host(s) from the last launch";
                }
            }
            if (line != null)
                log(line);
        }

        /// <summary>
        /// Lazy's default mode is thread-safe, so the shared instance and its providers are built
        /// once, on first access.
        /// </summary>
        static readonly Lazy<ApiDns> shared = new Lazy<ApiDns>(
            () => new ApiDns(DefaultProviders(), new FileApiStateStore()));

        /// <summary>
        /// Proves the candidate's addresses in turn, at most MaxProveAttempts of them, and commits from
        /// the first that passes. When none passes the host is dropped. Without a Prove the candidate
        /// is committed as it is.
        /// </summary>
        async Task ProveCandidateAsync(ResolutionCandidate candidate, string hostname, int generation)
        {
            // Read once, so a Prove swapped in mid-loop does not apply to this candidate.
            var prove = Prove;
            if (prove == null)
            {
                // Without a Prove the first address is committed, so the whole list is kept.
                Commit(candidate, hostname, generation, 0);
                FinishRecovery(hostname, generation);
                return;
            }

            // For example, 5 addresses prove at most 3, and 1 address proves 1. The candidate
            // always has at least one address, since an empty answer never settles the race.
            var budget = Math.Min(MaxProveAttempts, candidate.Addresses.Count);
            var attempt = 0;
            while (attempt < budget)
            {
                // Checked before each proof, so a superseded run stops spending network time.
                if (!IsCurrentRecovery(hostname, generation))
                    return;
                var address = candidate.Addresses[attempt];
                bool ok;
                try
                {
                    // A proof that throws is a proof that failed - the next address is still offered.
                    string proofUrl;
                    lock (gate) serviceUrls.TryGetValue(hostname, out proofUrl);
                    // Without a remembered URL the proof goes to the bare host over HTTPS.
                    ok = await prove(proofUrl ?? ("https://" + hostname), address).ConfigureAwait(false);
                }
                catch (Exception error)
                {
                    log("proving " + hostname + " at " + address + " threw: " + error.Message);
                    ok = false;
                }
                // The proof awaited the network, so ownership is checked again before anything is
                // written.
                if (!IsCurrentRecovery(hostname, generation))
                    return; // superseded during the proof - this run must not write

                if (ok)
                {
                    log(hostname + " validated against /config at " + address);
                    Commit(candidate, hostname, generation, attempt);
                    FinishRecovery(hostname, generation);
                    return;
                }

                log(hostname + " resolved to an address that does not serve the API: " + address);
                attempt++;
            }

            log(hostname + " ran out of addresses to validate");
            // Unlike Abandon, a stale cached answer is removed too, since its replacement was
            // shown not to serve the API.
            Drop(hostname, generation);
            FinishRecovery(hostname, generation);
        }

        int CurrentGeneration(string hostname)
        {
            lock (gate)
            {
                int current;
                // 0 when absent, so the first recovery for a host gets 1.
                return recoveryGenerations.TryGetValue(hostname, out current) ? current : 0;
            }
        }

        int NextGenerationLocked(string hostname)
        {
            int current;
            recoveryGenerations.TryGetValue(hostname, out current);
            current = current + 1;
            recoveryGenerations[hostname] = current;
            return current;
        }

        bool IsCurrentRecovery(string hostname, int generation)
        {
            lock (gate) return IsCurrentRecoveryLocked(hostname, generation);
        }

        bool IsCurrentRecoveryLocked(string hostname, int generation)
        {
            int current;
            // Both marks must agree: NetworkChanged removes the in-flight mark without starting a
            // run, and that alone makes every older run stop writing, even though the generation
            // it holds still matches.
            return inFlight.Contains(hostname)
                   && recoveryGenerations.TryGetValue(hostname, out current) && current == generation;
        }

        /// <summary>
        /// The in-flight mark is this recovery's, not a host's: only clear it if it still is, or a run
        /// already superseded would clear the mark of the one that replaced it.
        /// </summary>
        void FinishRecovery(string hostname, int generation)
        {
            lock (gate)
            {
                int current;
                // Generation alone decides here. A run superseded by NetworkChanged has no mark
                // left to clear.
                if (recoveryGenerations.TryGetValue(hostname, out current) && current == generation)
                    inFlight.Remove(hostname);
            }
        }

        sealed class CacheEntry
        {
            public List<string> Addresses;
            /// <summary>
            /// Compared against now(), and setting it to now() forces a refresh on the next read.
            /// </summary>
            public DateTime ExpiresAt;
        }

        sealed class PersistedAddresses
        {
            [JsonProperty("storedAt")] public DateTime StoredAt { get; set; }
            [JsonProperty("hosts")] public Dictionary<string, List<string>> Hosts { get; set; }
        }
    }
}
