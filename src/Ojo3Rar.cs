/*
 * Declares an empty Ojo3Rar class in the rentaNia namespace, with only a parameterless constructor
 * and no state or behaviour.
 */
using System.IO.Compression;

using ojo3Utility;
using ojo3Utility.Global;
using ojo3Utility.Common;
using ojo3Utility.Common.IO;
using ojo3Utility.Common.Win32;
using ojo3Utility.Common.Win32.Kernel32;

using static ojo3Utility.Global.ProgressInvoker;

namespace rentaNia
{
    public class Ojo3Rar
    {
        public Ojo3Rar() { }
    }
}
