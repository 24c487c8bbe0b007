// Stand-in for Autodesk.Civil.Settings.SettingsRoot (the host's API), written for this project.
using System;
using System.Collections.Generic;

namespace Autodesk.Civil.Settings
{
    // A drawing's command settings, one object of each kind, holding the values given to it.
    public sealed class SettingsRoot
    {
        private readonly Dictionary<Type, SettingsBase> _settings = new Dictionary<Type, SettingsBase>();

        internal SettingsRoot() { }

        public T GetSettings<T>() where T : SettingsBase, new()
        {
            if (!_settings.TryGetValue(typeof(T), out var settings)) _settings[typeof(T)] = settings = new T();
            return (T)settings;
        }
    }
}
