using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Newtonsoft.Json;

namespace Ralmelix.Core
{
    /// <summary>
    /// Finds the API: walks its domain sources in order and makes the first list with a serving domain the API URLs.
    /// The sources default to the carrier lists of APIDetection, preceded by the list that served last time (kept in
    /// the store, by default a FileApiStateStore). When RALMELIX_API_URL is set, that URL is the only source.
    /// </summary>
    public class ApiDomainDiscovery
    {
        public enum ProbeOutcome
        {
            Failed,
            Served
        }

        const string StoreName = "api-domains.json";

        readonly IList<Func<Task<IList<string>?>>> sources;
        readonly IApiStateStore? store;

        public ApiDomainDiscovery(IList<Func<Task<IList<string>?>>>? sources, IApiStateStore? store)
        {
            var url = Environment.GetEnvironmentVariable("RALMELIX_API_URL");
            if (!string.IsNullOrEmpty(url))
            {
                this.sources = new List<Func<Task<IList<string>?>>> { () => Task.FromResult<IList<string>?>(new List<string> { url }) };
                return;
            }
            this.store = store ?? new FileApiStateStore();
            this.sources = new List<Func<Task<IList<string>?>>> { () => Task.FromResult(LoadStored()) };
            foreach (var source in sources ?? new List<Func<Task<IList<string>?>>>
                     {
                         APIDetection.loadDomains1, APIDetection.loadDomains2, APIDetection.loadDomains3,
                         APIDetection.loadDomains5, APIDetection.loadDomains6
                     })
                this.sources.Add(source);
        }

        /// <summary>
        /// All domains of a source are checked at once with <paramref name="probe"/>; the first of them in list order
        /// that served is asked again with <paramref name="probeAndApply"/>, so only the chosen domain's answer is
        /// applied. The source's list, starting at that domain, goes to <paramref name="setUrls"/>. A source that
        /// fails or has no serving domain is passed over.
        /// </summary>
        public async Task<bool> DetectAsync(Func<string, Task<ProbeOutcome>> probeAndApply,
                                            Func<string, Task<ProbeOutcome>> probe, Action<IList<string>> setUrls)
        {
            foreach (var source in sources)
            {
                IList<string>? domains;
                try
                {
                    domains = await source();
                }
                catch (Exception ex)
                {
                    Logger.Warn("API domain source failed: " + ex.Message);
                    continue;
                }
                if (domains == null || domains.Count == 0)
                    continue;

                var outcomes = await Task.WhenAll(domains.Select(domain => Run(probe, domain)));
                for (var i = 0; i < domains.Count; i++)
                {
                    if (outcomes[i] != ProbeOutcome.Served || await Run(probeAndApply, domains[i]) != ProbeOutcome.Served)
                        continue;
                    var urls = domains.Skip(i).Concat(domains.Take(i)).ToList();
                    Logger.Info("API served at " + domains[i]);
                    setUrls(urls);
                    Save(urls);
                    return true;
                }
            }
            return false;
        }

        static async Task<ProbeOutcome> Run(Func<string, Task<ProbeOutcome>> probe, string domain)
        {
            try
            {
                return await probe(domain);
            }
            catch (Exception)
            {
                return ProbeOutcome.Failed;
            }
        }

        IList<string>? LoadStored()
        {
            try
            {
                var text = store?.Read(StoreName);
                return string.IsNullOrEmpty(text) ? null : JsonConvert.DeserializeObject<List<string>>(text);
            }
            catch (Exception)
            {
                return null;
            }
        }

        void Save(IList<string> urls)
        {
            try
            {
                store?.Write(StoreName, JsonConvert.SerializeObject(urls));
            }
            catch (Exception ex)
            {
                Logger.Warn("Storing the API domains failed: " + ex.Message);
            }
        }
    }
}
