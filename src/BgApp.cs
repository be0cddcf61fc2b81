using System.Security;
using System.Windows.Forms;

namespace BeastTuner
{
    // Background-app catalogue entry.
    public class BgApp
    {
        public string Name;     // process name
        public string Title;    // display name
        /// <summary>
        /// Shown values come from outside; this type keeps no rule for them.
        /// </summary>
        public bool Safe;
        public bool Running;
    }
}
