/*
 * Keeps the user's server list in SettingsManager, with each password stored separately under the
 * server's ID. Every change takes the list from All, edits it and assigns it back to
 * settings.CustomServers, then raises Changed. Save and Delete always raise Changed, and Import
 * raises it only when it stored something. Existing and Import both match a stored server by ID
 * first and by endpoint second.
 */
namespace Ralmelix.Core
{
    // Owns persistence of the user's own proxy servers and their passwords.
    using System;
    using System.Collections.Generic;
    using System.Linq;

    public class CustomServerStore
    {
        private readonly SettingsManager settings;

        public event EventHandler Changed;

        public CustomServerStore(SettingsManager settings)
        {
            this.settings = settings;
        }

        public List<CustomServer> All => settings.CustomServers;

        public CustomServer Find(string idName)
        {
            // An idName with no extractable ID returns null without scanning the list.
            string id = CustomServer.IDFromIDName(idName);
            return id == null ? null : All.FirstOrDefault(s => s.ID == id);
        }

        public string Password(CustomServer server) =>
            settings.GetCustomServerPassword(server.ID);

        // Copy with the password attached.
        public CustomServerEntry Entry(CustomServer server) =>
            new CustomServerEntry(server, Password(server));

        public void Save(CustomServer server, string password)
        {
            // The server is written before its password, and listeners hear Changed only after
            // both are stored.
            Upsert(All, server);
            settings.SetCustomServerPassword(server.ID, password);
            Changed?.Invoke(this, EventArgs.Empty);
        }

        public void Delete(CustomServer server)
        {
            var list = All;
            // Every stored server with this ID is removed; the password is then cleared by storing
            // null.
            list.RemoveAll(s => s.ID == server.ID);
            settings.CustomServers = list;
            settings.SetCustomServerPassword(server.ID, null);
            // ToggleFavoriteNode is called only when the IDName is already a favorite, so the
            // toggle removes it.
            if (settings.FavoriteNodeIDNames.Contains(server.IDName))
                settings.ToggleFavoriteNode(server.IDName);
            Changed?.Invoke(this, EventArgs.Empty);
        }

        // The stored copy this candidate would update or duplicate: same id,
        // else same endpoint (shared links carry no id).
        public CustomServer Existing(CustomServer candidate)
        {
            return All.FirstOrDefault(s => s.ID == candidate.ID)
                ?? All.FirstOrDefault(s => s.SameEndpoint(candidate));
        }

        // Entries keep their own ids when free; on an id or endpoint clash the
        // imported version replaces the existing server.
        public int Import(IEnumerable<CustomServerEntry> entries)
        {
            var servers = All;
            int imported = 0;
            foreach (var entry in entries.Where(e => e.Server.IsValid))
            {
                var server = entry.Server.Clone();
                // Taking the matched server's ID makes Upsert overwrite that server in place. With
                // no match the entry keeps its own ID and is appended. The returned count includes
                // replacements as well as new servers.
                var match = servers.FirstOrDefault(s => s.ID == server.ID)
                    ?? servers.FirstOrDefault(s => s.SameEndpoint(server));
                if (match != null) server.ID = match.ID;
                Upsert(servers, server);
                settings.SetCustomServerPassword(server.ID, entry.Password);
                imported++;
            }
            // Changed fires once per import, and not at all for an empty or all-invalid batch.
            if (imported > 0) Changed?.Invoke(this, EventArgs.Empty);
            return imported;
        }

        private void Upsert(List<CustomServer> servers, CustomServer server)
        {
            int index = servers.FindIndex(s => s.ID == server.ID);
            if (index >= 0) servers[index] = server; else servers.Add(server);
            // This runs after every upsert, so Import writes the list back once per entry.
            settings.CustomServers = servers;
        }
    }
}
