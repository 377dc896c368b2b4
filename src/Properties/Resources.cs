using System.Drawing;

namespace NHistPoj.Properties
{
    /// <summary>
    /// The program's resources, read from the assembly's embedded files.
    /// </summary>
    internal static class Resources
    {
        internal static Icon carhist
        {
            get
            {
                using (var stream = typeof(Resources).Assembly.GetManifestResourceStream("NHistPoj.Resources.carhist.ico"))
                {
                    return new Icon(stream);
                }
            }
        }
    }
}
