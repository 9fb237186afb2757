/*
 * Discovers each database folder under the data folder and keeps one DBSingleController per
 * database, keyed by the name in its config. LoadAsync skips a subfolder without a config.json, or
 * one whose folder name is already a key; Add puts a new controller in place of any controller of
 * the same name.
 */
using System.Collections.Concurrent;

namespace Dacryptero.DB
{
    /// <summary>
    /// Every database of the data folder by its name.
    /// </summary>
    public static class DBController
    {
        public static string DataFolder { get; set; } = "data";

        public static ConcurrentDictionary<string, DBSingleController> Controllers { get; } = new();

        public static async Task LoadAsync(string dataFolder)
        {
            DataFolder = dataFolder;
            Directory.CreateDirectory(dataFolder);
            foreach (var folder in Directory.GetDirectories(dataFolder).Where(x => System.IO.File.Exists(Path.Combine(x, "config.json")) && !Controllers.ContainsKey(Path.GetFileName(x))))
            {
                Add(new DBSingleController(await DBConfig.LoadAsync(folder).ConfigureAwait(false)));
            }
        }

        public static void Add(DBSingleController controller)
        {
            Controllers[controller.Config.Name] = controller;
        }
    }
}
