using System;
using System.IO;

namespace Ralmelix.Core
{
    /// <summary>
    /// Keeps each entry as a file of that name in the user's local app data folder. A missing
    /// file reads as null.
    /// </summary>
    public class FileApiStateStore : IApiStateStore
    {
        private readonly string folder =
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Ralmelix");

        public string Read(string name)
        {
            var path = Path.Combine(folder, name);
            return File.Exists(path) ? File.ReadAllText(path) : null!;
        }

        public void Write(string name, string contents)
        {
            Directory.CreateDirectory(folder);
            File.WriteAllText(Path.Combine(folder, name), contents);
        }
    }
}
