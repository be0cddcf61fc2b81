using System.IO.Compression;
using System.Windows.Forms;
using System.Management;
using Microsoft.Win32;
using System.Web.Script.Serialization;

namespace BeastTuner
{
}
