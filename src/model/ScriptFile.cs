/*
 * JSON shape of a config file: output path, optional task to run after merging, and source folders
 * with their filters.
 */
namespace scriptmerger.model
{
    public class ScriptFile
    {
        public ItemFolder[] folder { get; set; }

        public string output { get; set; }

        public string task { get; set; }
    }
}

namespace scriptmerger
{
    public class ItemFolder
    {
        public string path { get; set; }

        public string filter { get; set; }

        public string options { get; set; }
    }
}
