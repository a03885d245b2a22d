using System.Collections.Generic;
using System.IO;

namespace brisaRex.Utilities
{
    /// <summary>
    /// Files and folders that installs and updates created, one path a line in Filename, so that
    /// uninstall can remove them.
    /// </summary>
    public class UninstallList
    {
        private static UninstallList instance;

        private readonly string fileName;
        private readonly List<string> items;

        public static string Filename { get; set; }

        /// <summary>
        /// The list kept in the current Filename; it is read again when Filename changes.
        /// </summary>
        public static UninstallList Instance
        {
            get
            {
                if (instance == null || instance.fileName != Filename)
                    instance = new UninstallList(Filename);
                return instance;
            }
        }

        private UninstallList(string fileName)
        {
            this.fileName = fileName;
            items = File.Exists(fileName) ? new List<string>(File.ReadAllLines(fileName)) : new List<string>();
        }

        public IEnumerable<string> Items
        {
            get { return items; }
        }

        public void AddItem(string path)
        {
            if (items.Contains(path))
                return;
            items.Add(path);
            File.WriteAllLines(fileName, items.ToArray());
        }
    }
}
