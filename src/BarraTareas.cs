using System.Runtime.InteropServices;

namespace DrateVio
{
    internal static partial class BarraTareas
    {
        // La coclase TaskbarList del shell, que da el objeto ITaskbarList3.
        [ComImport, Guid("56FDF344-FD6D-11d0-958A-006097C9A090")]
        private class TaskbarList { }
    }
}
