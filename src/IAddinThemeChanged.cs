/*
 * Contract for addins that react to theme changes, keyed by ThemeKey.
 */
using Evritra.Voice.AddinMessage;
using System;

namespace Evritra.Voice.Addin
{
    public interface IAddinThemeChanged
    {
        string ThemeKey { get; }

        void OnThemeChanged(String theme);
    }
}
