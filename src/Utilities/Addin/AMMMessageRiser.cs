using System;

namespace Evritra.Voice.Utilities.Addin
{
    /// <summary>
    /// Passes on the add-in service's report that it is installed.
    /// </summary>
    public static class AMMMessageRiser
    {
        public static event Action AMMServiceInstalledEvent;

        /// <summary>
        /// Called by the code that hears the add-in service report its install.
        /// </summary>
        public static void RaiseAMMServiceInstalledEvent()
        {
            AMMServiceInstalledEvent?.Invoke();
        }
    }
}
