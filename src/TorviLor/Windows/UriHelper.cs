/*
 * Maps a product to its update-screen icon in this assembly's Resources/UI/Update folder, with
 * done selecting the yellow variant and otherwise the dark one.
 */
using System;
using TorviLor.Bluetooth;

namespace TorviLor.Windows
{
    public class UriHelper
    {
        public static Uri GetUri(Product product, bool done)
        {
            // Stays null for any name outside the six branches below, and a null product throws
            // when Name is read.
            Uri uri = null;
            // Names are matched with exact, case-sensitive string equality.
            if (product.Name == "Tactal")
            {
                uri = new Uri("pack://application:,,,/TorviLor;component/Resources/UI/Update/tal_" + (done ? "yellow" : "dark") + ".png");

            }
            else if (product.Name == "Tactosy")
            {
                // Example: Tactosy with done true gives tosy_yellow.png, and with done false gives
                // tosy_dark.png.
                uri = new Uri("pack://application:,,,/TorviLor;component/Resources/UI/Update/tosy_" + (done ? "yellow" : "dark") + ".png");
            }
            else if (product.Name == "Tactot")
            {
                uri = new Uri("pack://application:,,,/TorviLor;component/Resources/UI/Update/tot_" + (done ? "yellow" : "dark") + ".png");
            }
            else if (product.Name == "Tactosy10")
            {
                // Tactosy10 uses the bat_ file prefix.
                uri = new Uri("pack://application:,,,/TorviLor;component/Resources/UI/Update/bat_" + (done ? "yellow" : "dark") + ".png");
            }
            else if (product.Name == "TactosyH")
            {
                uri = new Uri("pack://application:,,,/TorviLor;component/Resources/UI/Update/tosyh_" + (done ? "yellow" : "dark") + ".png");
            }
            else if (product.Name == "TactosyF")
            {
                uri = new Uri("pack://application:,,,/TorviLor;component/Resources/UI/Update/tosyf_" + (done ? "yellow" : "dark") + ".png");
            }

            return uri;
        }
    }
}
