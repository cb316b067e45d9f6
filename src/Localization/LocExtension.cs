using System;
using System.Collections.Generic;
using System.Globalization;
using System.Resources;
using System.Windows;
using System.Windows.Markup;

namespace Ralmelix.Localization
{
    /// <summary>
    /// A localized text in XAML: <c>{loc:Loc KeyName}</c>. The resources come from the inherited
    /// attached property <c>loc:Loc.ResourceManager</c> that each view root sets. After a culture
    /// switch LocalizationManager.UpdateValues sets the text again in the new language.
    /// </summary>
    public class LocExtension : MarkupExtension
    {
        public static readonly DependencyProperty ResourceManagerProperty = DependencyProperty.RegisterAttached(
            "ResourceManager", typeof(ResourceManager), typeof(LocExtension),
            new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.Inherits));

        public static ResourceManager? GetResourceManager(DependencyObject obj) => (ResourceManager?)obj.GetValue(ResourceManagerProperty);

        public static void SetResourceManager(DependencyObject obj, ResourceManager? value) => obj.SetValue(ResourceManagerProperty, value);

        // Every target property set so far, held weakly; dead ones drop out now and then.
        private static readonly List<(WeakReference<DependencyObject> Target, DependencyProperty Property, LocExtension Extension)> targets = new();

        public LocExtension()
        {
        }

        public LocExtension(string key)
        {
            Key = key;
        }

        public string? Key { get; set; }

        /// <summary>
        /// Computes the text instead of the resource lookup; it gets CallbackParameter.
        /// </summary>
        public LocalizationCallback? Callback { get; set; }

        public object? CallbackParameter { get; set; }

        public override object? ProvideValue(IServiceProvider serviceProvider)
        {
            var service = serviceProvider.GetService(typeof(IProvideValueTarget)) as IProvideValueTarget;
            if (service?.TargetObject is not DependencyObject target)
            {
                // In a shared template there is no element yet: the template provides this
                // extension again for each element it creates. Elsewhere (a Setter) the text is
                // fixed.
                return service?.TargetObject?.GetType().Name == "SharedDp" ? this : GetValue(null);
            }

            if (service.TargetProperty is DependencyProperty property)
            {
                if (targets.Count % 256 == 255)
                    targets.RemoveAll(t => !t.Target.TryGetTarget(out _));
                targets.Add((new WeakReference<DependencyObject>(target), property, this));

                // An element gets its properties before it joins the tree, so the manager that it
                // inherits from the view root is known only once the element is loaded.
                if (GetResourceManager(target) == null)
                {
                    if (target is FrameworkElement fe)
                        fe.Loaded += (s, e) => fe.SetValue(property, GetValue(fe));
                    else if (target is FrameworkContentElement fce)
                        fce.Loaded += (s, e) => fce.SetValue(property, GetValue(fce));
                }
            }
            return GetValue(target);
        }

        private object? GetValue(DependencyObject? target)
        {
            var uiCulture = LocalizationManager.ResourceCulture(CultureInfo.CurrentUICulture);
            if (Callback != null)
                return Callback(CultureInfo.CurrentCulture, uiCulture, CallbackParameter!);

            // Until the target's manager is known (and in popups, which inherit nothing from the
            // view, or without a target) the program's own strings stand in.
            var manager = (target != null ? GetResourceManager(target) : null) ?? Resources.Strings.ResourceManager;
            return manager.GetString(Key!, uiCulture) ?? Key;
        }

        internal static void UpdateTargets()
        {
            targets.RemoveAll(t => !t.Target.TryGetTarget(out _));
            // A copy, as setting a value can create elements that add targets.
            foreach (var (target, property, extension) in targets.ToArray())
            {
                if (target.TryGetTarget(out var obj))
                    obj.SetValue(property, extension.GetValue(obj));
            }
        }
    }
}
