using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace BeastTuner
{
    // One mod, loader or add-on count found beside a game.
    public class ModInfo
    {
        public string Name { get; set; }
        public string Kind { get; set; }     // injector | upscaler | loader | addons | info
        public bool Injects { get; set; }    // hooks into the game's process / graphics API
    }

    // What Mods.Scan found for one game.
    public class ModScan
    {
        public ModScan()
        {
            Found = new List<ModInfo>();
            Warnings = new List<string>();
        }

        public string Game { get; set; }
        public string Folder { get; set; }   // null when the game's folder could not be found
        public List<ModInfo> Found { get; set; }
        public List<string> Warnings { get; set; }

        public bool Any { get { return Found.Count > 0; } }

        // The fingerprint kept on the profile and compared by Mods.Diff: the names in scan order, "; " between.
        public string Print { get { return string.Join("; ", Found.Select(m => m.Name).ToArray()); } }

        // The block in the session report; ends with a line break.
        public string Text()
        {
            var b = new StringBuilder();
            if (!Any) { b.AppendLine("Mods: none found" + (Folder == null ? " (game folder not found)" : "")); return b.ToString(); }
            b.AppendLine("Mods" + (Folder == null ? "" : " (" + Folder + ")") + ":");
            foreach (ModInfo m in Found) b.AppendLine("  - " + m.Name + " [" + m.Kind + (m.Injects ? ", injects" : "") + "]");
            foreach (string w in Warnings) b.AppendLine("  ! " + w);
            return b.ToString();
        }
    }
}
