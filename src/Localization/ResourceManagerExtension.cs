/*
 * XAML markup extension that supplies a ResourceManager, loaded either from a type or from an
 * assembly name and base name, and reused after the first load.
 */
using System;
using System.Resources;
using System.Windows.Markup;

namespace Ralmelix.Localization
{
    [MarkupExtensionReturnType(typeof(ResourceManager))]
    public class ResourceManagerExtension : MarkupExtension
    {
        private ResourceManager _manager;

        public Type Type { get; set; }

        public string AssemblyName { get; set; }

        public string BaseName { get; set; }

        public ResourceManagerExtension()
        {
        }

        public ResourceManagerExtension(Type type)
            => Type = type;
     
        /// <summary>
        /// Type takes precedence over AssemblyName and BaseName. If either name is missing, null is
        /// returned without caching, so a later call can still load once both are set.
        /// </summary>
        public override object ProvideValue(IServiceProvider serviceProvider)
        {
            if (this._manager == null)
            {
                if (this.Type != null)
                {
                    this._manager = LocalizationManager.LoadResourceManager(this.Type);
                }
                else
                {
                    if (string.IsNullOrEmpty(this.AssemblyName) || string.IsNullOrEmpty(this.BaseName))
                    {
                        return null;
                    }

                    this._manager = LocalizationManager.LoadResourceManager(this.AssemblyName, this.BaseName);
                }
            }

            return this._manager;
        }
    }
}
