using System;
using System.IO;

namespace AudioTest.Utils
{
    public static class Constants
    {
        /// <summary>
        /// The user's application-data folder; the program keeps its files in its "TorviLor"
        /// folder, which is made here.
        /// </summary>
        public static readonly string AppDataFolder = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);

        static Constants()
        {
            Directory.CreateDirectory(Path.Combine(AppDataFolder, "TorviLor"));
        }
    }
}
