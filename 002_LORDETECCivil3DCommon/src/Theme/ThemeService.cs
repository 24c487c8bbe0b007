/*
 * Tracks the host's light or dark colour theme by reading the COLORTHEME system variable, and
 * raises ThemeChanged when it changes. The static constructor reads the first value and subscribes
 * to SystemVariableChanged the first time the class is used; the subscription is never removed.
 * The cached theme is shared between the CurrentTheme getter and the change handler under one
 * lock. The getter re-reads the system variable on every access and updates the cache.
 */
using System;
using Autodesk.AutoCAD.ApplicationServices.Core;

namespace LORDETEC.Civil3D.Common.Theme
{
    internal sealed class ThemeChangedEventArgs : EventArgs
    {
        public ThemeChangedEventArgs(CivilThemeVariant theme)
        {
            Theme = theme;
        }

        public CivilThemeVariant Theme { get; }
    }

    internal static class ThemeService
    {
        private static readonly object _syncRoot = new object();
        private const string ColorThemeVariable = "COLORTHEME";
        /// <summary>
        /// This is the baseline that the change handler compares against, so a ThemeChanged event
        /// is raised only on a real transition.
        /// </summary>
        private static CivilThemeVariant _currentTheme;

        static ThemeService()
        {
            _currentTheme = GetCurrentThemeInternal();
            Application.SystemVariableChanged += OnSystemVariableChanged;
        }

        public static event EventHandler<ThemeChangedEventArgs> ThemeChanged;

        public static CivilThemeVariant CurrentTheme
        {
            get
            {
                lock (_syncRoot)
                {
                    _currentTheme = GetCurrentThemeInternal();
                    return _currentTheme;
                }
            }
        }

        private static void OnSystemVariableChanged(object sender, Autodesk.AutoCAD.ApplicationServices.SystemVariableChangedEventArgs e)
        {
            // SystemVariableChanged fires for every system variable, so unrelated names are
            // filtered out here, ignoring case.
            if (!string.Equals(e.Name, ColorThemeVariable, StringComparison.OrdinalIgnoreCase))
            {
                return;
            }

            // The value is read outside the lock, but the comparison and update happen inside it.
            // The event is raised after the lock is released, so handlers that read CurrentTheme
            // do not nest the lock. The sender is null because the class is static.
            var newTheme = GetCurrentThemeInternal();
            lock (_syncRoot)
            {
                if (newTheme == _currentTheme)
                {
                    return;
                }

                _currentTheme = newTheme;
            }

            ThemeChanged?.Invoke(null, new ThemeChangedEventArgs(newTheme));
        }

        private static CivilThemeVariant GetCurrentThemeInternal()
        {
            try
            {
                var raw = Application.GetSystemVariable(ColorThemeVariable);
                if (raw is short shortValue)
                {
                    // A value of 0 means Dark, and any other value means Light. Both short and int
                    // boxes are accepted. Other types, or an exception, fall through to Dark.
                    return shortValue == 0 ? CivilThemeVariant.Dark : CivilThemeVariant.Light;
                }

                if (raw is int intValue)
                {
                    return intValue == 0 ? CivilThemeVariant.Dark : CivilThemeVariant.Light;
                }
            }
            catch
            {
                // ignore and fall back to default
            }

            return CivilThemeVariant.Dark;
        }
    }
}
